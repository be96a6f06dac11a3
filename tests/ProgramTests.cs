/*
 * Runs the built program under mono as a child process and checks its exit code, standard output,
 * standard error and the config file it leaves behind. xUnit makes a new instance for each test,
 * so each test gets a fresh temporary folder holding the config folder, HOME and the Mono
 * registry. Seed writes registry values straight into Mono's on-disk registry layout, and MakeFile
 * creates empty executables. Together they set up the program's inputs before Run starts it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text;
using Xunit;

namespace dallator.Tests;

/// <summary>
/// Starts the built Program.exe with mono, each test with its own config folder, HOME and Mono
/// registry (MONO_REGISTRY_PATH for HKLM and HKCR, HOME/.mono/registry for HKCU).
/// </summary>
public class ProgramTests : IDisposable
{
    // tests/bin/<Configuration>/net10.0/ -> src/bin/<Configuration>/net48/Program.exe
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/Program.exe"));

    /// <summary>
    /// Created when the field is initialised, so each test instance owns its own folder; Dispose
    /// removes it recursively.
    /// </summary>
    readonly string tmp = Directory.CreateTempSubdirectory("program-test-").FullName;
    string Cfg => Path.Combine(tmp, "cfg");
    string ConfigFile => Path.Combine(Cfg, "localapps.cfg");

    /// <summary>
    /// The config folder must exist beforehand because tests write localapps.cfg into it before the
    /// first run.
    /// </summary>
    public ProgramTests() => Directory.CreateDirectory(Cfg);

    public void Dispose() => Directory.Delete(tmp, true);

    (int Code, string Out, string Err) Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Exe);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = Path.Combine(tmp, "home");
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(tmp, "registry");
        // Applies Mono's path mapping to every run, since the program's paths are joined with
        // backslashes, as in tmp/acrobat\Acrobat.exe.
        start.Environment["MONO_IOMAP"] = "all";
        using var p = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read to the end, so a full stderr pipe
        // cannot block the child while the test waits on stdout.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        // Fails the test if the process is still running after 60 seconds, instead of hanging.
        Assert.True(p.WaitForExit(60000));
        return (p.ExitCode, output, err.Result);
    }

    /// <summary>Writes one value into Mono's registry; hive is LocalMachine, ClassesRoot or CurrentUser.</summary>
    void Seed(string hive, string key, string name, string value, string type = "string")
    {
        // CurrentUser values live under HOME/.mono/registry; LocalMachine and ClassesRoot live
        // under MONO_REGISTRY_PATH.
        var root = hive == "CurrentUser" ? Path.Combine(tmp, "home/.mono/registry") : Path.Combine(tmp, "registry");
        // The key is lowercased and split into folders, so LocalMachine with
        // SOFTWARE\Microsoft\Cryptography becomes LocalMachine/software/microsoft/cryptography.
        var dir = Path.Combine(root, hive, key.ToLowerInvariant().Replace('\\', '/'));
        Directory.CreateDirectory(dir);
        // Overwrites values.xml, so a second Seed on the same key replaces the first value. Only
        // the value text is escaped; an empty name gives the key's default value.
        File.WriteAllText(Path.Combine(dir, "values.xml"),
            $"<values><value name=\"{name}\" type=\"{type}\">{System.Security.SecurityElement.Escape(value)}</value></values>");
    }

    string MakeFile(string relative)
    {
        var path = Path.Combine(tmp, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    /// <summary>
    /// Empty entries are dropped, so a trailing newline adds no empty last element.
    /// </summary>
    static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void FewerThanTwoArgumentsExitsMinusOne()
    {
        var (code, output, err) = Run(Cfg);
        // The program exits with -1, which the Unix exit status reports as its low byte, 255.
        Assert.Equal(255, code);
        Assert.Equal("", output + err);
    }

    [Fact, UnsupportedOSPlatform("windows")]
    public void HelperStartsInstallerWithFolderThreeLevelsUp()
    {
        var record = Path.Combine(tmp, "args.txt");
        var installer = Path.Combine(tmp, "a/b/c/d/setup");
        Directory.CreateDirectory(Path.GetDirectoryName(installer)!);
        // The script writes to a .part file and renames it, so the polling below never reads a
        // half-written record.
        File.WriteAllText(installer, $"#!/bin/sh\necho \"$@\" > {record}.part && mv {record}.part {record}\n");
        File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.Equal((0, "", ""), Run(installer, "helper"));
        // The record can appear after Run returns, so this polls for up to 100 × 100 ms.
        for (int i = 0; i < 100 && !File.Exists(record); i++) Thread.Sleep(100);
        // The installer sits in a/b/c/d; three levels up from d is a.
        Assert.Equal("/D=" + Path.Combine(tmp, "a") + "\n", File.ReadAllText(record));

        Assert.Equal(255, Run(Path.Combine(tmp, "missing"), "helper").Code);
    }

    [Fact]
    public void ReportOnEmptyConfigFindsAdobeAndWritesConfig()
    {
        var reader = MakeFile("reader/AcroRd32.exe");
        MakeFile("acrobat/Acrobat.exe");
        Seed("LocalMachine", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\AcroRd32.exe", "", reader);
        Seed("CurrentUser", @"Software\Adobe\Adobe Acrobat\DC\InstallPath", "", Path.Combine(tmp, "acrobat"));

        var (code, output, err) = Run(Cfg, "report");

        Assert.Equal(0, code);
        var lines = Lines(output);
        Assert.Matches(@"^<DISPLAY1#PRIMARY#[^#]+#-?\d+#-?\d+#1280#1024#1$", lines[0]);
        Assert.Matches(@"^<DISPLAY2#EXTENDED#[^#]+#-?\d+#-?\d+#800#600#1$", lines[1]);
        Assert.Matches("^<MACHINEID-[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", lines[2]);
        var acrobatFound = Path.Combine(tmp, "acrobat") + "\\Acrobat.exe";
        Assert.Equal(new[] { "<RPDF-" + reader, "<APDF-" + acrobatFound }, lines.Skip(3));
        Assert.Equal(new[] { "DWM-Disabled", "PPT-MISSING", "WORD", "EXCEL" }, Lines(err).Where(l => !l.StartsWith("Could not set X locale")));
        // Eleven lines, with the reader path at index 5, the Acrobat path at index 6 and "-" in
        // every other slot.
        Assert.Equal(new[] { "1", "-", "-", "-", "-", reader, acrobatFound, "-", "-", "-", "-" }, File.ReadAllLines(ConfigFile));
    }

    [Fact]
    public void MachineIdHashesGuidAndProductId()
    {
        Seed("LocalMachine", @"SOFTWARE\Microsoft\Cryptography", "MachineGuid", "4c4c4544-0042-3510-8052-b4c04f4e3132");
        Seed("LocalMachine", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DigitalProductId",
            Convert.ToBase64String(new byte[] { 0xa4, 0x00, 0x3f }), "bytearray");

        // Expected id: MD5 of the GUID text plus "0x" and the uppercase hex of the product id
        // bytes, so a4 00 3f gives "0xA4003F". The 32 hex digits are then reformatted as an
        // uppercase hyphenated GUID.
        var hash = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes("4c4c4544-0042-3510-8052-b4c04f4e3132" + "0xA4003F")));
        Assert.Contains("<MACHINEID-" + Guid.ParseExact(hash, "N").ToString("D").ToUpperInvariant() + "\n", Run(Cfg, "report").Out);
    }

    [Fact]
    public void CachedPathsArePrintedAndConfigLeftAlone()
    {
        var ppt = MakeFile("office/POWERPNT.EXE");
        var word = MakeFile("office/WINWORD.EXE");
        var excel = MakeFile("office/EXCEL.EXE");
        string[] config = { "1", ppt, "16", "64", "add-in", "-", "-", "add-in64", word, excel, "pitch" };
        File.WriteAllLines(ConfigFile, config);

        var output = Run(Cfg, "report").Out;

        // The power point line joins index 3, index 2 and the path, giving <X64-16-path.
        Assert.Contains($"<X64-16-{ppt}\n", output);
        Assert.Contains($"<WRD-{word}\n<EXC-{excel}\n", output);
        // Every cached file exists, so the config is not rewritten.
        Assert.Equal(config, File.ReadAllLines(ConfigFile));
    }

    [Fact]
    public void StaleCacheIsRewrittenAndUnknownFormatReset()
    {
        var word = MakeFile("office/WINWORD.EXE");
        // The power point path points to a missing file.
        File.WriteAllLines(ConfigFile, new[] { "1", Path.Combine(tmp, "gone.exe"), "16", "64", "-", "-", "-", "-", word, "-", "-" });
        Assert.Contains("PPT-MISSING", Run(Cfg, "report").Err);
        // The stale path and its "16" and "64" fields are cleared, while the Word path, which
        // still exists, is kept.
        Assert.Equal(new[] { "1", "-", "-", "-", "-", "-", "-", "-", word, "-", "-" }, File.ReadAllLines(ConfigFile));

        // A first line other than "1" resets every slot, even the Word path that still exists.
        File.WriteAllLines(ConfigFile, new[] { "0", "-", "-", "-", "-", "-", "-", "-", word, "-", "-" });
        Assert.Contains("WORD", Run(Cfg, "report").Err);
        Assert.Equal(new[] { "1", "-", "-", "-", "-", "-", "-", "-", "-", "-", "-" }, File.ReadAllLines(ConfigFile));
    }

    [Fact]
    public void AdobeLookupFallsThroughInOrder()
    {
        Seed("LocalMachine", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\AcroRd32.exe", "", Path.Combine(tmp, "gone.exe"));
        Seed("CurrentUser", @"Software\Adobe\Acrobat Reader\DC\InstallPath", "", Path.Combine(tmp, "empty"));
        Seed("CurrentUser", @"Software\Adobe\Acrobat Reader\11.0\InstallPath", "", Path.Combine(tmp, "r11"));
        Seed("CurrentUser", @"Software\Adobe\Acrobat Reader\10.0\InstallPath", "", Path.Combine(tmp, "r10"));
        MakeFile("r11/AcroRd32.exe");
        MakeFile("r10/AcroRd32.exe");

        // App Paths names a missing file and the DC folder has no AcroRd32.exe; 11.0 is chosen
        // over 10.0 even though both exist.
        Assert.Contains("<RPDF-" + Path.Combine(tmp, "r11") + "\\AcroRd32.exe\n", Run(Cfg, "report").Out);
    }

    [Fact]
    public void AcrobatHandlerServesOnlyTheExecutableItNames()
    {
        var acrobat = MakeFile("acrobat/Acrobat.exe");
        // The handler value is framed by one leading and ten trailing characters.
        Seed("ClassesRoot", @"acrobat\shell\open\command", "", "\"" + acrobat + "\" /n /h %1");

        var (_, output, err) = Run(Cfg, "report");

        Assert.Contains("<APDF-" + acrobat + "\n", output);
        // No reader source is seeded, so the Acrobat handler is not taken as a reader.
        Assert.Contains("NO-READER", err);
    }
}
