using System.Diagnostics;
using Xunit;

namespace LEAPOP.Tests;

// Runs the link program as the README's start does, through stubs/run, each test in its own host
// folder, with its own copy of the document application's stand-in under its own name, so that
// one test's running stand-in can't pass another test's "not running" case. The tests share one
// display, so they run one at a time (one class).
public class LinkTests : IDisposable
{
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Stubs = Path.Combine(Repo, "stubs");
    readonly string host = Directory.CreateTempSubdirectory("leapop-").FullName;
    readonly string docs = "d" + Guid.NewGuid().ToString("N")[..8];
    readonly Dictionary<string, string> env = new();

    public LinkTests()
    {
        Run("gcc", "-o", Path.Combine(host, docs + ".exe"), Path.Combine(Stubs, "stand-in.c"));
        Write("temp/LD03_Settings.xml", $"<Settings><Application>Client</Application><ApplicationPath>{host}\\{docs}.exe</ApplicationPath></Settings>");
        env["LEAPOP_HOST"] = host;
    }

    // Waits until each stand-in is gone, so that none ends while the next test's program lists
    // the running processes (see Link).
    public void Dispose()
    {
        foreach (var standIn in Process.GetProcessesByName(docs + ".exe"))
        {
            standIn.Kill();
            standIn.WaitForExit(1000);
        }
        Directory.Delete(host, true);
    }

    void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(host, file))!);
        File.WriteAllText(Path.Combine(host, file), text);
    }

    void StartDocs() => Process.Start(Path.Combine(host, docs + ".exe")).Dispose();

    static string Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program, args) { RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    // Runs stubs/run ARGS, pressing OK on each message box; returns the output (the stand-ins'
    // lines) and the number of boxes shown. Fails when the program has not ended in time. One
    // xdotool waits for each box, so that no helper ends while the program lists the running
    // processes: a process that ends meanwhile makes that list throw.
    (string Output, int Boxes) Link(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Stubs, "run"), args) { RedirectStandardOutput = true };
        foreach (var (name, value) in env)
            start.Environment[name] = value;
        using var link = Process.Start(start)!;
        var output = link.StandardOutput.ReadToEndAsync();
        var boxes = new HashSet<string>();
        var deadline = DateTime.Now.AddSeconds(60);
        try
        {
            while (!link.HasExited)
            {
                var wait = new ProcessStartInfo("xdotool", ["search", "--sync", "--onlyvisible", "--name", "LEAPOP Link"]) { RedirectStandardOutput = true };
                using var search = Process.Start(wait)!;
                var found = search.StandardOutput.ReadToEndAsync();
                while (!search.WaitForExit(100) && !link.HasExited)
                    Assert.True(DateTime.Now < deadline, "the link program has not ended");
                if (!search.HasExited)
                    search.Kill();
                foreach (var box in found.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    Run("xdotool", "windowfocus", "--sync", box, "key", "Return");
                    boxes.Add(box);
                }
            }
        }
        finally
        {
            if (!link.HasExited)
                link.Kill(true);
        }
        return (output.Result, boxes.Count);
    }

    [Fact]
    public void NotRunning_ShowsBoxThenStartsDocumentApplication()
    {
        var (output, boxes) = Link();
        Assert.Equal(1, boxes);
        Assert.Contains($"{docs}.exe", output);
    }

    [Fact]
    public void OneArgument_WritesRequestFileWithMatterAsGiven()
    {
        StartDocs();
        var (output, boxes) = Link("0042");
        Assert.Equal(0, boxes);
        Assert.Equal("", output);
        string request = File.ReadAllText(Path.Combine(host, "temp/ME/DocToLEAP.xml"));
        Assert.Contains("<Action>RemoteOpenMatter</Action>", request);
        Assert.Contains("<Matter_File_Number>0042</Matter_File_Number>", request);
    }

    [Fact]
    public void SettingsFileFoundThroughTmpWhenTempHasNone()
    {
        env["temp"] = Directory.CreateDirectory(Path.Combine(host, "empty")).FullName;
        env["tmp"] = Path.Combine(host, "temp");
        var (output, boxes) = Link();
        Assert.Equal(1, boxes);
        Assert.Contains($"{docs}.exe", output);
    }

    [Fact]
    public void NoSettingsFile_ShowsBoxAndStartsNothing()
    {
        env["temp"] = env["tmp"] = Directory.CreateDirectory(Path.Combine(host, "empty")).FullName;
        var (output, boxes) = Link();
        Assert.True(boxes > 0);
        Assert.Equal("", output);
    }

    [Fact]
    public void NoRequestFolder_ShowsBoxAndWritesNothing()
    {
        Write("home/.mono/registry/CurrentUser/software/leap legal software/values.xml",
            $"<values><value name=\"TempFilePath\" type=\"string\">{host}/elsewhere\\</value></values>");
        StartDocs();
        var (_, boxes) = Link("0042");
        Assert.Equal(1, boxes);
        Assert.Empty(Directory.GetFiles(host, "DocToLEAP.xml", SearchOption.AllDirectories));
    }

    [Fact]
    public void TwoArguments_StartsOpProgramWithParsedMatter()
    {
        StartDocs();
        var (output, boxes) = Link("0042", "x");
        Assert.Equal(0, boxes);
        Assert.Equal($"{Stubs}/op-program.exe matter 0 42\n", output);
    }

    [Fact]
    public void TwoArguments_PassesNameThatIsNoNumberAsGiven()
    {
        // Section and keys in another case and with spaces around them, as Windows reads them.
        Write("windows/OP32.INI", $"[data FILES search path]\r\n progs_path = {Stubs} \r\nleap_op_program=op-program.exe\r\n");
        StartDocs();
        var (output, _) = Link("03BLIACON_FR.rtf", "x");
        Assert.Equal($"{Stubs}/op-program.exe matter 0 03BLIACON_FR.rtf\n", output);
    }

    [Fact]
    public void TwoArguments_NoOpProgramEntry_ShowsBoxAndStartsNothing()
    {
        Write("windows/OP32.INI", $"[Data files Search Path]\nProgs_Path={Stubs}\n");
        StartDocs();
        var (output, boxes) = Link("0042", "x");
        Assert.Equal(1, boxes);
        Assert.Equal("", output);
    }
}
