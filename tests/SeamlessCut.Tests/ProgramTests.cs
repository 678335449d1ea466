/*
 * Tests the SeamlessCut program from the outside: a shared fixture renders small test clips with
 * ffmpeg once, and each test copies the clips it needs into a fresh temporary folder. Most tests
 * start the built program through dotnet with a controlled PATH and check its exit code, its
 * console text and the length of the written loop file. The remaining tests call
 * Program.FindBestSeamlessTime and Program.FindTool directly. Loop lengths are measured with
 * ffprobe through Program.RunTool.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

// Makes the clips once with ffmpeg's lavfi sources; each test copies the ones it uses into a
// folder of its own, since the program writes <name>_loop.mp4 beside its source.
public sealed class Clips : IDisposable
{
    /// <summary>
    /// Created as the fixture is built, and holds the source clips that Copy reads from and Dispose
    /// deletes.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("seamlesscut_clips_").FullName;

    /// <summary>
    /// xUnit builds this fixture once for ProgramTests, so every test there shares the same
    /// rendered clips.
    /// </summary>
    public Clips()
    {
        Ffmpeg("-f lavfi -i testsrc=s=320x180:d=2:r=25 two.mp4");
        // With -stream_loop 2 the 2 s clip plays three times without re-encoding, so cycle.mp4
        // lasts 6 s and repeats itself at 2 s and 4 s.
        Ffmpeg("-stream_loop 2 -i two.mp4 -c copy cycle.mp4");
        Ffmpeg("-f lavfi -i testsrc=s=320x180:d=5:r=25 nocycle.mp4");
        Ffmpeg("-f lavfi -i testsrc=s=320x180:d=1:r=25 short.mp4");
        // Three 2 s cycles, the middle one a little brighter: the repetition at 2 s matches less
        // well than the one at 4 s.
        Ffmpeg("-filter_complex \"testsrc=s=320x180:d=2:r=25,split=3[a][b][c];[b]eq=brightness=0.02[d];[a][d][c]concat=n=3\" later.mp4");
        // A text file under a video name, so ffprobe cannot read a duration from it.
        File.WriteAllText(Path.Combine(Dir, "broken.mp4"), "no video");
    }

    /// <summary>
    /// Adds -v error so only errors are printed and -y so existing outputs are overwritten, then
    /// blocks until ffmpeg ends so the next call can read what it wrote.
    /// </summary>
    void Ffmpeg(string args) => Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args) { WorkingDirectory = Dir })!.WaitForExit();

    /// <summary>
    /// Each call returns a new folder, so loop files written by one test never show up in another.
    /// </summary>
    public string Copy(params string[] names)
    {
        string dir = Directory.CreateTempSubdirectory("seamlesscut_test_").FullName;
        foreach (string name in names) File.Copy(Path.Combine(Dir, name), Path.Combine(dir, name));
        return dir;
    }

    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>
/// IClassFixture hands the shared Clips instance to the constructor of every test.
/// </summary>
public class ProgramTests : IClassFixture<Clips>
{
    /// <summary>
    /// Five levels above the test output folder; its tools stand in on PATH when Run is asked for
    /// stubs.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
    readonly Clips clips;

    public ProgramTests(Clips clips) => this.clips = clips;

    // Starts the built program as a user does, with the stubs on PATH behind a ';' where asked.
    static (int Code, string Output) Run(bool stubs, params string[] args)
    {
        // Input is redirected too, so that it can be closed below.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SeamlessCut.dll"));
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        // Only the first entry of the inherited PATH is kept, so the stubs folder is on PATH only
        // when stubs is true.
        string path = Environment.GetEnvironmentVariable("PATH")!.Split(';')[0];
        psi.Environment["PATH"] = stubs ? path + ";" + Stubs : path;
        using var p = Process.Start(psi)!;
        // Closing input at once means any console read in the program sees end of input instead of
        // waiting.
        p.StandardInput.Close();
        // All output is read before WaitForExit, so a full pipe cannot block the child while the
        // test waits for it.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    static double Duration(string file) =>
        double.Parse(Program.RunTool("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{file}\"", capture: true).Output, CultureInfo.InvariantCulture);

    [Fact]
    public void CycleIsCutAtTheMatchingFrame()
    {
        string dir = clips.Copy("cycle.mp4");
        var (code, output) = Run(true, Path.Combine(dir, "cycle.mp4"));
        Assert.Equal(0, code);
        Assert.Contains("Schneide bei: 2.00s", output);
        // Precision 1 rounds both values to one decimal place before comparing them.
        Assert.Equal(2.0, Duration(Path.Combine(dir, "cycle_loop.mp4")), 1);
    }

    [Fact]
    public void ClipWithoutCycleBecomesPingPong()
    {
        string dir = clips.Copy("nocycle.mp4");
        var (code, output) = Run(true, Path.Combine(dir, "nocycle.mp4"));
        Assert.Equal(0, code);
        Assert.Contains("PingPong", output);
        // 125 frames forwards, then 123 backwards: neither the last nor the first frame is shown twice.
        Assert.Equal(9.92, Duration(Path.Combine(dir, "nocycle_loop.mp4")), 2);
    }

    [Fact]
    public void ForceCutsAtTheClosestFrame()
    {
        string dir = clips.Copy("nocycle.mp4");
        var (code, output) = Run(true, "--force", Path.Combine(dir, "nocycle.mp4"));
        Assert.Equal(0, code);
        // The closest frame differs from run to run of the search, so the time is read from the
        // program's own report.
        string time = Regex.Match(output, @"Bester Treffer: t=(\S+)s").Groups[1].Value;
        Assert.Contains($"Schneide bei: {time}s", output);
        Assert.Equal(double.Parse(time, CultureInfo.InvariantCulture), Duration(Path.Combine(dir, "nocycle_loop.mp4")), 1);
    }

    [Fact]
    public void OptionsMoveTheSearchAndAnUnparsedValueBecomesAnInput()
    {
        string dir = clips.Copy("cycle.mp4");
        // "abc" does not parse as a threshold, so it is taken as a file, fails, and makes the exit
        // code 2 while cycle.mp4 still succeeds.
        var (code, output) = Run(true, "--min", "2.5", "--fps", "2", Path.Combine(dir, "cycle.mp4"), "--threshold", "abc");
        Assert.Equal(2, code);
        // Seven samples matches the 3.5 s left of the 6 s clip after 2.5 s, taken at 2 fps.
        Assert.Contains("Suche ab: 2.5s (7 Sample-Frames, 2 fps)", output);
        // Starting at 2.5 s passes the repetition at 2 s, so the next one at 4 s is cut.
        Assert.Contains("Schneide bei: 4.00s", output);
        Assert.Equal(4.0, Duration(Path.Combine(dir, "cycle_loop.mp4")), 1);
        Assert.Contains("Nicht gefunden: abc", output);
    }

    [Fact]
    public void NoArgumentsShowsUsage()
    {
        var (code, output) = Run(true);
        Assert.Equal(1, code);
        Assert.Contains("Bitte eine oder mehrere Videodateien", output);
    }

    [Fact]
    public void MissingFfmpegStopsBeforeAnyFile()
    {
        string dir = clips.Copy("cycle.mp4");
        var (code, output) = Run(false, Path.Combine(dir, "cycle.mp4"));
        Assert.Equal(1, code);
        Assert.Contains("ffmpeg.exe / ffprobe.exe nicht gefunden.", output);
        Assert.False(File.Exists(Path.Combine(dir, "cycle_loop.mp4")));
    }

    [Fact]
    public void EachFailingFileIsReportedAndTheGoodOneWritten()
    {
        string dir = clips.Copy("cycle.mp4", "short.mp4", "broken.mp4");
        // The missing file comes first, which shows that later files are still processed after a
        // failure.
        var (code, output) = Run(true, Path.Combine(dir, "missing.mp4"), Path.Combine(dir, "short.mp4"), Path.Combine(dir, "broken.mp4"), Path.Combine(dir, "cycle.mp4"));
        Assert.Equal(2, code);
        Assert.Contains("Nicht gefunden: " + Path.Combine(dir, "missing.mp4"), output);
        Assert.Contains("Zu kurz fuer einen Loop (1.00 s", output);
        Assert.Contains("ffprobe konnte die Dauer nicht lesen.", output);
        Assert.Contains("3 Datei(en) fehlgeschlagen.", output);
        Assert.True(File.Exists(Path.Combine(dir, "cycle_loop.mp4")));
        Assert.False(File.Exists(Path.Combine(dir, "short_loop.mp4")));
    }

    [Fact]
    public void SearchRules()
    {
        string cycle = Path.Combine(clips.Dir, "cycle.mp4");
        // More than half of the samples under the threshold: no cycle, closest frame returned.
        var uniform = Program.FindBestSeamlessTime("ffmpeg", cycle, 6, 1, 5, 255);
        // With 255 as the last argument the match is not seamless, yet the closest frame is still
        // returned.
        Assert.False(uniform!.Value.IsSeamless);
        Assert.True(uniform.Value.Difference < 6);
        // Only the first block of matches sets the cut, though a later one matches better.
        var first = Program.FindBestSeamlessTime("ffmpeg", Path.Combine(clips.Dir, "later.mp4"), 6, 1, 5, 6);
        Assert.Equal((2.0, true), (first!.Value.Time, first.Value.IsSeamless));
        // No reference frame, or no samples after the search start: nothing to compare.
        Assert.Null(Program.FindBestSeamlessTime("ffmpeg", Path.Combine(clips.Dir, "broken.mp4"), 6, 1, 5, 6));
        // cycle.mp4 lasts 6 s, so a value of 10 leaves no samples to compare.
        Assert.Null(Program.FindBestSeamlessTime("ffmpeg", cycle, 6, 10, 5, 6));
    }

    [Fact]
    public void FindToolPrefersTheCopyBesideTheProgramThenSplitsPathOnSemicolons()
    {
        const string exe = "seamlesscut_probe_tool.exe";
        string dir = Directory.CreateTempSubdirectory("seamlesscut_path_").FullName;
        File.WriteAllText(Path.Combine(dir, exe), "");
        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", path + ";" + dir);
        try
        {
            // With no copy beside the program, the entry appended to PATH after a ';' is found.
            Assert.Equal(Path.Combine(dir, exe), Program.FindTool(exe));
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, exe), "");
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, exe), Program.FindTool(exe));
        }
        finally
        {
            // PATH belongs to the whole test process, so it is restored even when an assertion
            // fails.
            Environment.SetEnvironmentVariable("PATH", path);
            File.Delete(Path.Combine(AppContext.BaseDirectory, exe));
        }
    }
}
