/*
 * Probes the local machine and reports what it finds as tagged text lines: found items go to
 * standard output and missing items go to standard error, so a calling process can tell them
 * apart. If the second argument is "helper", Main instead launches the file named by the first
 * argument with a /D= target directory and exits. Otherwise Main prints display geometry and
 * scale, a hashed machine identifier and composition status. It then works through localapps.cfg,
 * a line-indexed cache kept in the directory given as the first argument. Each cached executable
 * path that still exists is reused, and the rest are looked up through the registry or COM
 * automation. The cache is rewritten at the end only when a stored path has gone stale or a new
 * one has been detected, and the lookup helpers signal absence with "-".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace dallator
{
    class Program
    {
        /// <summary>
        /// Prefixes written to standard output ahead of the found value; for example, the first one
        /// is followed by bits, version and path joined with "-", giving "&lt;X64-16-" plus the
        /// executable path.
        /// </summary>
        private const string SUCCESS_PPT_FOUND = "<X";
        private const string SUCCESS_READER_FOUND = "<RPDF-";
        private const string SUCCESS_ACROBAT_FOUND = "<APDF-";
        private const string SUCCESS_WORD_FOUND = "<WRD-";
        private const string SUCCESS_EXCEL_FOUND = "<EXC-";
        private const string SUCCESS_DWM_ENABLED = "<DWM-Enabled";

        /// <summary>
        /// Tokens written alone to standard error when the matching item is not found, so a reader
        /// of the output never sees a half-formed success line.
        /// </summary>
        private const string FAILURE_PPT_FOUND = "PPT-MISSING";
        private const string FAILURE_READER_FOUND = "NO-READER";
        private const string FAILURE_ACROBAT_FOUND = "NO-ACROBAT";
        private const string FAILURE_WORD_FOUND = "WORD";
        private const string FAILURE_EXCEL_FOUND = "EXCEL";
        private const string FAILURE_DWM_ENABLED = "DWM-Disabled";

        /// <summary>
        /// The returned HRESULT is ignored, and the caller wraps the call in a try block because
        /// the export may be absent on older systems.
        /// </summary>
        [DllImport("Shcore.dll", SetLastError = false)]
        private static extern int SetProcessDpiAwareness([In] _Process_DPI_Awareness value);

        /// <summary>
        /// The second parameter takes a MONITOR_DEFAULTTO* flag, and GetDpi passes 2, the
        /// nearest-monitor flag noted at the call.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern IntPtr MonitorFromPoint([In]System.Drawing.Point pt, [In]uint dwFlags);

        /// <summary>
        /// Declared as returning IntPtr, although the native function returns an HRESULT; callers
        /// never inspect the return value and rely only on the out values.
        /// </summary>
        [DllImport("Shcore.dll")]
        private static extern IntPtr GetDpiForMonitor([In]IntPtr hmonitor, [In]DpiType dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// The out flag is left false when the call throws, which printDWMAvailable treats as
        /// disabled.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled(out bool enabled);

        /// <summary>
        /// No CharSet is given, so the path is marshalled as ANSI and the ANSI entry point is
        /// bound; the result is read only as the out BinaryType.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool GetBinaryType(string lpApplicationName, out BinaryType lpBinaryType);

        /// <summary>
        /// Main expects at least two arguments; the first is a file path in helper mode and a
        /// directory path otherwise.
        /// </summary>
        static void Main(string[] args)
        {
            if(args.Length < 2)
            {
                // With fewer than two arguments, Main exits with code -1 before any output is
                // written.
                Environment.Exit(-1);
            }
            string configPath = args[0];

            if(args[1] == "helper")
            {
                FileInfo helperFile = new FileInfo(configPath);
                if (!helperFile.Exists)
                {
                    Environment.Exit(-1);
                }
                // Walks three levels up from the helper's own folder; for C:\a\b\c\d\helper.exe
                // the directory is C:\a\b\c\d, and three parents later the target is C:\a.
                string targetDir = helperFile.Directory.Parent.Parent.Parent.FullName;
                // The process is started through the shell and never awaited, so this program
                // exits at once with code 0 while the helper keeps running.
                Process p = new Process();
                p.StartInfo.FileName = helperFile.FullName;
                p.StartInfo.UseShellExecute = true;
                // The target directory is appended unquoted right after "/D=", with no separator
                // between them.
                p.StartInfo.Arguments = "/D=" + targetDir;
                p.Start();

                Environment.Exit(0);
            }

            // "-" marks an unknown value, both in the cache file and in the arrays returned by the
            // lookup helpers.
            string powerPointPath = "-";
            string version = "-";
            string bits = "-";
            string powerPointAddInPath = "-";
            string powerPointAddInPathX64 = "-";
            string adobeReaderPath = "-";
            string adobeAcrobatPath = "-";
            string wordPath = "-";
            string excelPath = "-";
            string windowsPitch = "-";
            bool rewriteConfig = false;

            // get and print screen details
            printScreenDetails();

            // get and print machine id
            printMachineId();

            // get and print dwm status
            printDWMAvailable();

            if (File.Exists(configPath + "\\localapps.cfg"))
            {
                // A first line other than "1" resets the whole cache to placeholders, so every
                // field below is then detected afresh.
                string firstLine = File.ReadLines(configPath + "\\localapps.cfg").Skip(0).Take(1).First();
                if (!firstLine.Equals("1"))
                {
                    string[] newConfig = { "1", powerPointPath, version, bits, powerPointAddInPath, adobeReaderPath, adobeAcrobatPath, powerPointAddInPathX64, wordPath, excelPath, windowsPitch };
                    CreateLocalConfig(configPath + "\\localapps.cfg", newConfig);
                }
            }
            else
            {
                string[] newConfig = { "1", powerPointPath, version, bits, powerPointAddInPath, adobeReaderPath, adobeAcrobatPath, powerPointAddInPathX64, wordPath, excelPath, windowsPitch };
                CreateLocalConfig(configPath + "\\localapps.cfg", newConfig);
            }

            // Each field is read by reopening the file and taking the zero-based line n; the file
            // therefore must hold at least ten lines, because First throws on a missing line.
            powerPointPath = File.ReadLines(configPath + "\\localapps.cfg").Skip(1).Take(1).First();
            // A cached path is trusted only if the file still exists; in that case version and
            // bits also come from the cache, so GetPowerPointInfo is not called at all.
            if (!powerPointPath.Equals("-") && File.Exists(powerPointPath))
            {
                version = File.ReadLines(configPath + "\\localapps.cfg").Skip(2).Take(1).First();
                bits = File.ReadLines(configPath + "\\localapps.cfg").Skip(3).Take(1).First();
                Console.WriteLine(SUCCESS_PPT_FOUND + bits + "-" + version + "-" + powerPointPath);
            }
            else
            {
                // A stale cached path forces a rewrite even when detection then fails, which
                // replaces the stale entry with "-".
                if (!powerPointPath.Equals("-"))
                {
                    rewriteConfig = true;
                }
                // GetPowerPointInfo returns path, version and bits in that order, each "-" when
                // unknown.
                string[] output = GetPowerPointInfo();
                powerPointPath = output[0];
                version = output[1];
                bits = output[2];
                if (!powerPointPath.Equals("-"))
                {
                    rewriteConfig = true;
                    Console.WriteLine(SUCCESS_PPT_FOUND + bits + "-" + version + "-" + powerPointPath);
                }
                else
                {
                    Console.Error.WriteLine(FAILURE_PPT_FOUND);
                }
            }

            adobeReaderPath = File.ReadLines(configPath + "\\localapps.cfg").Skip(5).Take(1).First();
            if (!adobeReaderPath.Equals("-") && File.Exists(adobeReaderPath))
            {
                Console.WriteLine(SUCCESS_READER_FOUND + adobeReaderPath);
            }
            else
            {
                if (!adobeReaderPath.Equals("-"))
                {
                    rewriteConfig = true;
                }
                // The first argument selects the per-user registry branch and the second names the
                // executable, without ".exe".
                adobeReaderPath = GetAdobeReaderOrAcrobatPath("Acrobat Reader", "AcroRd32");
                if (!adobeReaderPath.Equals("-"))
                {
                    rewriteConfig = true;
                    Console.WriteLine(SUCCESS_READER_FOUND + adobeReaderPath);
                }
                else
                {
                    Console.Error.WriteLine(FAILURE_READER_FOUND);
                }
            }

            adobeAcrobatPath = File.ReadLines(configPath + "\\localapps.cfg").Skip(6).Take(1).First();
            if (!adobeAcrobatPath.Equals("-") && File.Exists(adobeAcrobatPath))
            {
                Console.WriteLine(SUCCESS_ACROBAT_FOUND + adobeAcrobatPath);
            }
            else
            {
                if (!adobeAcrobatPath.Equals("-"))
                {
                    rewriteConfig = true;
                }
                adobeAcrobatPath = GetAdobeReaderOrAcrobatPath("Adobe Acrobat", "Acrobat");
                if (!adobeAcrobatPath.Equals("-"))
                {
                    rewriteConfig = true;
                    Console.WriteLine(SUCCESS_ACROBAT_FOUND + adobeAcrobatPath);
                }
                else
                {
                    Console.Error.WriteLine(FAILURE_ACROBAT_FOUND);
                }
            }

            wordPath = File.ReadLines(configPath + "\\localapps.cfg").Skip(8).Take(1).First();
            if (!wordPath.Equals("-") && File.Exists(wordPath))
            {
                Console.WriteLine(SUCCESS_WORD_FOUND + wordPath);
            }
            else
            {
                if (!wordPath.Equals("-"))
                {
                    rewriteConfig = true;
                }
                // GetWordPath may attach to or start an automation instance, so this branch runs
                // only when the cached path is unusable.
                wordPath = GetWordPath();
                if (!wordPath.Equals("-"))
                {
                    rewriteConfig = true;
                    Console.WriteLine(SUCCESS_WORD_FOUND + wordPath);
                }
                else
                {
                    Console.Error.WriteLine(FAILURE_WORD_FOUND);
                }
            }

            excelPath = File.ReadLines(configPath + "\\localapps.cfg").Skip(9).Take(1).First();
            if (!excelPath.Equals("-") && File.Exists(excelPath))
            {
                Console.WriteLine(SUCCESS_EXCEL_FOUND + excelPath);
            }
            else
            {
                if (!excelPath.Equals("-"))
                {
                    rewriteConfig = true;
                }
                excelPath = GetExcelPath();
                if (!excelPath.Equals("-"))
                {
                    rewriteConfig = true;
                    Console.WriteLine(SUCCESS_EXCEL_FOUND + excelPath);
                }
                else
                {
                    Console.Error.WriteLine(FAILURE_EXCEL_FOUND);
                }
            }

            // The array order must match the layout read above; values that came from valid cache
            // lines are still in the variables, so they survive the rewrite unchanged.
            if (rewriteConfig)
            {
                string[] newConfig = { "1", powerPointPath, version, bits, powerPointAddInPath, adobeReaderPath, adobeAcrobatPath, powerPointAddInPathX64, wordPath, excelPath, windowsPitch };
                CreateLocalConfig(configPath + "\\localapps.cfg", newConfig);
            }

            Environment.Exit(0);
        }

        /// <summary>
        /// Prints one "&lt;DISPLAYn#TYPE#device#x#y#width#height#scale" line per screen, numbered
        /// from 1 in the order Screen.AllScreens returns them.
        /// </summary>
        public static void printScreenDetails()
        {

            try
            {
                // Per-monitor awareness is requested before Screen.AllScreens is read so that the
                // bounds and DPI reflect each monitor; any failure is ignored and the process
                // keeps its default awareness.
                SetProcessDpiAwareness(_Process_DPI_Awareness.Process_Per_Monitor_DPI_Aware);
            }
            catch (Exception)
            {
            }

            Screen[] screens = Screen.AllScreens;
            int screenCount = 0;
            foreach (var screen in screens)
            {
                screenCount++;

                // If the DPI lookup throws, factor stays 1 and the line is still printed.
                uint dpiX = 0;
                uint dpiY = 0;
                double factor = 1;
                try
                {
                    GetDpi(screen, DpiType.Effective, out dpiX, out dpiY);
                    // The scale is effective DPI over 96; for example, 144 DPI gives 1.5 and 120
                    // DPI gives 1.25.
                    factor = dpiX / 96.0;
                }
                catch (Exception)
                {
                }

                string displayType = "EXTENDED";
                if (screen.Primary)
                {
                    displayType = "PRIMARY";
                }

                // factor.ToString uses the current culture, so the decimal separator follows the
                // machine's locale.
                Console.WriteLine("<DISPLAY" + screenCount.ToString() + "#"
                                                + displayType + "#"
                                                + screen.DeviceName + "#"
                                                + screen.Bounds.X.ToString() + "#"
                                                + screen.Bounds.Y.ToString() + "#"
                                                + screen.Bounds.Width.ToString() + "#"
                                                + screen.Bounds.Height.ToString() + "#"
                                                + factor.ToString());
            }
        }

        /// <summary>
        /// Builds an identifier from the registry MachineGuid and DigitalProductId values, hashes
        /// it with MD5, and prints it in 8-4-4-4-12 form after "&lt;MACHINEID-".
        /// </summary>
        public static void printMachineId()
        {
            string machineId = String.Empty;
            string winId = String.Empty;

            try
            {
                RegistryKey localMachineX64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey localMachineX86 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                RegistryKey rk64 = localMachineX64.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography", RegistryKeyPermissionCheck.ReadSubTree);
                RegistryKey rk32 = localMachineX86.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography", RegistryKeyPermissionCheck.ReadSubTree);
                // "default" is the fallback GetValue returns when the value is absent, and it is
                // treated as not found.
                object machineGuid64 = rk64.GetValue("MachineGuid", "default");
                object machineGuid32 = rk32.GetValue("MachineGuid", "default");

                if (machineGuid64 != null && machineGuid64.ToString() != "default")
                {
                    machineId = machineGuid64.ToString();
                }
                // When both views hold a value, the 32-bit view's value is assigned last and wins;
                // an exception anywhere in this block leaves machineId as it stood at that point.
                if (machineGuid32 != null && machineGuid32.ToString() != "default")
                {
                    machineId = machineGuid32.ToString();
                }
            }
            catch (Exception)
            {
                //continue
            }

            try
            {
                // On a 64-bit OS the 64-bit view is used whatever the bitness of this process.
                var localMachineX64Win = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                var rk64Win = localMachineX64Win.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
                object digitalProductId = rk64Win?.GetValue("DigitalProductId");
                if (digitalProductId != null)
                {
                    byte[] ba = (byte[])digitalProductId;
                    // The raw bytes become "0x" followed by uppercase hex digits, two per byte.
                    winId = "0x" + ByteArrayToString(ba).ToUpper();
                }
            }
            catch (Exception)
            {
                //continue
            }

            // The network fallback runs only when both registry reads produced nothing; it takes
            // the physical address of the first interface that is up and not loopback.
            if (machineId.Length == 0 && winId.Length == 0)
            {
                try
                {
                    machineId = NetworkInterface
                    .GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetPhysicalAddress().ToString())
                    .FirstOrDefault();
                }
                catch (Exception)
                {
                    // If enumerating interfaces throws, a fixed "A" is hashed instead, so this
                    // path always yields the same identifier.
                    machineId = "A";
                }
            }

            // If FirstOrDefault returned null, string concatenation treats it as empty, so the
            // hash input is then just winId.
            string fullId = CreateMD5(machineId + winId);

            // The hash is 32 hex characters; inserting at 8, 13, 18 and 23 in turn, with each
            // index counting the dashes already added, gives 8-4-4-4-12 groups, 36 characters in
            // all.
            fullId = fullId.Insert(8, "-");
            fullId = fullId.Insert(13, "-");
            fullId = fullId.Insert(18, "-");
            fullId = fullId.Insert(23, "-");

            Console.WriteLine("<MACHINEID-" + fullId);
        }

        /// <summary>
        /// A throw from the native call, such as a missing DLL, leaves dwmOn false and reports the
        /// disabled token on standard error.
        /// </summary>
        public static void printDWMAvailable()
        {
            bool dwmOn = false;
            try
            {
                DwmIsCompositionEnabled(out dwmOn);
            }
            catch
            {
            }

            if (dwmOn)
            {
                Console.WriteLine(SUCCESS_DWM_ENABLED);
            }
            else
            {
                Console.Error.WriteLine(FAILURE_DWM_ENABLED);
            }

        }

        /// <summary>
        /// Tries each source in a fixed order and returns the first path whose file exists: App
        /// Paths under HKLM, then the per-user InstallPath under the DC, 11.0 and 10.0 keys, then
        /// the acrobat open command. If none matches it returns "-".
        /// </summary>
        public static string GetAdobeReaderOrAcrobatPath(string productName, string exeName)
        {
            //try to look in app paths
            try
            {
                var localMachineX64View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                var subKeyGlobalApps = localMachineX64View.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + exeName + ".exe");
                // An empty name reads the key's default value, which is expected to hold the full
                // executable path.
                object registryValue = subKeyGlobalApps?.GetValue("");
                if (registryValue != null)
                {
                    FileInfo fi = new FileInfo(registryValue.ToString());
                    if (fi.Exists)
                    {
                        return fi.ToString();
                    }
                }
            }
            catch (Exception)
            {
                //continue
            }


            //try to look in the install path of the user's settings
            try
            {
                var currentUserView = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                // Here the InstallPath value is a folder, so the executable name is appended to it
                // before the existence check.
                var subKeyInstallPath = currentUserView.OpenSubKey("Software\\Adobe\\" + productName + "\\DC\\InstallPath");
                object registryValue = subKeyInstallPath?.GetValue("");

                if (registryValue != null)
                {
                    FileInfo fi = new FileInfo(registryValue.ToString() + "\\" + exeName + ".exe");
                    if (fi.Exists)
                    {
                        return fi.ToString();
                    }
                }
            }
            catch (Exception)
            {
                //continue
            }

            try
            {
                var currentUserView = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                var subKeyInstallPath = currentUserView.OpenSubKey("Software\\Adobe\\" + productName + "\\11.0\\InstallPath");
                object registryValue = subKeyInstallPath?.GetValue("");

                if (registryValue != null)
                {
                    FileInfo fi = new FileInfo(registryValue.ToString() + "\\" + exeName + ".exe");
                    if (fi.Exists)
                    {
                        return fi.ToString();
                    }
                }
            }
            catch (Exception)
            {
                //continue
            }

            try
            {
                var currentUserView = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                var subKeyInstallPath = currentUserView.OpenSubKey("Software\\Adobe\\" + productName + "\\10.0\\InstallPath");
                object registryValue = subKeyInstallPath?.GetValue("");

                if (registryValue != null)
                {
                    FileInfo fi = new FileInfo(registryValue.ToString() + "\\" + exeName + ".exe");
                    if (fi.Exists)
                    {
                        return fi.ToString();
                    }
                }
            }
            catch (Exception)
            {
                //continue
            }

            //if not found let's go the acrobat way..
            try
            {
                var classesRootView = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                var subKeyOpenCommand = classesRootView.OpenSubKey("acrobat\\shell\\open\\command");
                object registryValue = subKeyOpenCommand?.GetValue("");
                // The command is used only when it names exeName.exe, so this key cannot return a
                // different executable.
                if (registryValue != null && registryValue.ToString().Contains(exeName + ".exe"))
                {
                    // Drops the first character and the last ten; for a value of length 40 it
                    // keeps the 29 characters at indices 1 to 29. Any other command shape produces
                    // a path that fails the Exists check.
                    FileInfo fi = new FileInfo(registryValue.ToString().Substring(1, registryValue.ToString().Length - 11));
                    if (fi.Exists)
                    {
                        return fi.ToString();
                    }
                }
            }
            catch (Exception)
            {
                //continue
            }

            return "-";
        }

        /// <summary>
        /// Attaches to a running Word first and starts one only if none is running. Only a started
        /// instance is quit, after its path is read or when reading it fails.
        /// </summary>
        public static string GetWordPath()
        {
            bool wordStarted = false;
            object word;
            try
            {
                // GetActiveObject throws when no instance is registered as running, which is
                // mapped to null here.
                word = Marshal.GetActiveObject("Word.Application");
            }
            catch (Exception)
            {
                word = null;
            }

            if (word == null)
            {
                try
                {
                    Type word_type = Type.GetTypeFromProgID("Word.Application");
                    // An unregistered ProgID yields a null type, so word stays null and the method
                    // returns "-".
                    if (word_type != null)
                    {
                        word = Activator.CreateInstance(word_type);
                        wordStarted = true;
                    }
                }
                catch (Exception)
                {
                    word = null;
                }
            }

            if (word != null)
            {
                try
                {
                    dynamic dword = word;
                    // Path is read by late binding; Quit is called before the existence check so
                    // that a started instance is not left running.
                    string path = dword.Path + "\\WINWORD.EXE";
                    if (wordStarted)
                    {
                        dword.Quit();
                    }
                    FileInfo fi = new FileInfo(path);
                    if (fi.Exists)
                    {
                        return path;
                    }
                }
                catch (Exception)
                {
                    // An instance started here is quit even when reading its Path failed.
                    if (wordStarted)
                    {
                        try
                        {
                            ((dynamic)word).Quit();
                        }
                        catch (Exception)
                        {
                            //continue
                        }
                    }
                }
            }
            return "-";
        }

        /// <summary>
        /// Mirrors GetWordPath for the Excel.Application ProgID and EXCEL.EXE: it attaches to a
        /// running instance first, starts one only if none is running, and quits only an instance
        /// it started.
        /// </summary>
        public static string GetExcelPath()
        {
            bool excelStarted = false;
            object excel;
            try
            {
                excel = Marshal.GetActiveObject("Excel.Application");
            }
            catch (Exception)
            {
                excel = null;
            }

            if (excel == null)
            {
                try
                {
                    Type excel_type = Type.GetTypeFromProgID("Excel.Application");
                    if (excel_type != null)
                    {
                        excel = Activator.CreateInstance(excel_type);
                        excelStarted = true;
                    }
                }
                catch (Exception)
                {
                    excel = null;
                }
            }

            if (excel != null)
            {
                try
                {
                    dynamic dexcel = excel;
                    string path = dexcel.Path + "\\EXCEL.EXE";
                    if (excelStarted)
                    {
                        dexcel.Quit();
                    }
                    FileInfo fi = new FileInfo(path);
                    if (fi.Exists)
                    {
                        return path;
                    }
                }
                catch (Exception)
                {
                    // An instance started here is quit even when reading its Path failed.
                    if (excelStarted)
                    {
                        try
                        {
                            ((dynamic)excel).Quit();
                        }
                        catch (Exception)
                        {
                            //continue
                        }
                    }
                }
            }
            return "-";
        }

        /// <summary>
        /// Returns {path, version, bits}, each defaulting to "-"; it attaches to or starts an
        /// instance the same way as GetWordPath, but quits a started instance in a separate step
        /// after all reading is done.
        /// </summary>
        public static string[] GetPowerPointInfo()
        {
            string[] output = { "-", "-", "-" };
            bool powerPointStarted = false;
            object ppoint;
            try
            {
                ppoint = Marshal.GetActiveObject("PowerPoint.Application");
            }
            catch (Exception)
            {
                ppoint = null;
            }

            if (ppoint is null)
            {
                try
                {
                    Type pp_type = Type.GetTypeFromProgID("PowerPoint.Application");
                    if (pp_type != null)
                    {
                        ppoint = Activator.CreateInstance(pp_type);
                        powerPointStarted = true;
                    }
                }
                catch (Exception)
                {
                    ppoint = null;
                }
            }
            
            if (ppoint != null)
            {
                try
                {
                    dynamic dPpoint = ppoint;
                    string path = dPpoint.Path + "\\POWERPNT.EXE";
                    if (new FileInfo(path).Exists)
                    {
                        //check binary type
                        GetBinaryType(path, out BinaryType b);

                        var ver = (string)dPpoint.Version;
                        // Drops the last two characters of the version string, so "16.0" becomes
                        // "16"; a version shorter than two characters throws before any output
                        // slot is set, leaving all three as "-".
                        ver = ver.Remove(ver.Length - 2);

                        output[0] = path;
                        output[1] = ver;
                        if(b == BinaryType.SCS_32BIT_BINARY)
                        {
                            output[2] = "32";
                        }
                        else if(b == BinaryType.SCS_64BIT_BINARY)
                        {
                            output[2] = "64";
                        }
                        
                    }

                }
                catch (Exception)
                {
                    //continue
                }
                // The quit step sits outside the read try block, so a started instance is quit
                // whether or not reading succeeded.
                if (powerPointStarted) { 
                    try
                    {
                        dynamic dPpoint = ppoint;
                        dPpoint.Quit();
                    }
                    catch (Exception)
                    {
                        //continue
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Reads the open command for the PowerPointViewer.Show.12 class and returns the matching
        /// file path found on disk, or "-".
        /// </summary>
        public static string GetPowerPointViewerPath()
        {
            //try to look in app paths
            try
            {
                var classesRootView = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                var subKeyOpenCommand = classesRootView.OpenSubKey(@"PowerPointViewer.Show.12\shell\Open\command");
                object registryValue = subKeyOpenCommand?.GetValue("");
                if (registryValue != null)
                {
                    // Drops the last five characters of the command; a value of length 30 keeps
                    // its first 25 characters as the candidate path.
                    FileInfo fi = new FileInfo(registryValue.ToString().Substring(0, registryValue.ToString().Length - 5));
                    if (fi.Exists)
                    {
                        // Re-lists the directory with the file name as the search pattern and
                        // returns the first match, which can be null if nothing matches.
                        return Directory.GetFiles(Path.GetDirectoryName(fi.FullName), Path.GetFileName(fi.FullName)).FirstOrDefault();
                    }
                }
            }
            catch (Exception)
            {
                //continue
            }

            return "-";
        }

        /// <summary>
        /// Writes each array element as one line, in array order, so element n becomes the line
        /// that Main reads with Skip(n).
        /// </summary>
        public static void CreateLocalConfig(string path, string[] lines)
        {
            if (File.Exists(path))
            {
                // The old file is deleted first, so opening in append mode always starts an empty
                // file rather than extending the old contents.
                File.Delete(path);
            }
            using (var writer = new StreamWriter(path, append: true))
            {
                for (int i = 0; i < lines.Length; ++i)
                {
                    writer.WriteLine(lines[i]);
                }
                writer.Close();
            }
        }

        public static void GetDpi(Screen screen, DpiType dpiType, out uint dpiX, out uint dpiY)
        {
            // Samples a point one pixel inside the screen's top-left corner, and flag 2 makes the
            // call fall back to the nearest monitor if the point lies on none.
            IntPtr monitorHandle = Program.MonitorFromPoint(new Point(screen.Bounds.Left + 1, screen.Bounds.Top + 1), 2);  // MONITOR_DEFAULTTONEAREST
            GetDpiForMonitor(monitorHandle, dpiType, out dpiX, out dpiY);
        }

        /// <summary>
        /// Values passed to SetProcessDpiAwareness; only per-monitor awareness (2) is requested in
        /// this code.
        /// </summary>
        private enum _Process_DPI_Awareness
        {
            Process_DPI_Unaware = 0,
            Process_System_DPI_Aware = 1,
            Process_Per_Monitor_DPI_Aware = 2
        }

        /// <summary>
        /// Selects which DPI GetDpiForMonitor reports; printScreenDetails asks only for Effective.
        /// </summary>
        public enum DpiType
        {
            Effective = 0,
            Angular = 1,
            Raw = 2,
        }

        /// <summary>
        /// Lowercase, two digits per byte; {0x0A, 0xFF} becomes "0aff", and printMachineId
        /// uppercases the result.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }
            return hex.ToString();
        }

        /// <summary>
        /// Returns the 16-byte MD5 digest as 32 uppercase hex characters.
        /// </summary>
        public static string CreateMD5(string input)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // ASCII encoding turns any character outside 0-127 into '?', so different
                // non-ASCII inputs can hash the same.
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Picks each of length characters uniformly from the 36 uppercase letters and digits; a
        /// length of 0 gives an empty string, and a negative length throws when the array is
        /// created.
        /// </summary>
        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            char[] stringChars = new char[length];
            Random random = new Random();

            for (int i = 0; i < stringChars.Length; i++)
            {
                stringChars[i] = chars[random.Next(chars.Length)];
            }

            return new String(stringChars);
        }

        /// <summary>
        /// Codes written by GetBinaryType; GetPowerPointInfo inspects only values 0 and 6 to decide
        /// between 32 and 64 bits.
        /// </summary>
        public enum BinaryType : uint
        {
            SCS_32BIT_BINARY = 0, // A 32-bit Windows-based application
            SCS_64BIT_BINARY = 6, // A 64-bit Windows-based application.
            SCS_DOS_BINARY = 1, // An MS-DOS – based application
            SCS_OS216_BINARY = 5, // A 16-bit OS/2-based application
            SCS_PIF_BINARY = 3, // A PIF file that executes an MS-DOS – based application
            SCS_POSIX_BINARY = 4, // A POSIX – based application
            SCS_WOW_BINARY = 2 //A 16-bit Windows-based application
        }

    }
}
