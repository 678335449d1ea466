/*
 * Turns each input video into a seamless looping MP4 by running the external ffmpeg and ffprobe
 * tools as child processes. Main reads the options, checks the duration of each file with ffprobe,
 * and passes the file to FindBestSeamlessTime. That method compares downscaled sample frames
 * against the first frame and reports the closest match and whether it is a real cycle. Main then
 * either cuts hard at the matched time or builds a forward-plus-reverse PingPong clip. The process
 * exit code reports the result of the batch.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text;

// Seamless Cut
// Nimmt ein Video, findet den Frame der dem ERSTEN Frame am aehnlichsten
// ist (=> perfekter Wiederholungspunkt) und schneidet dort hart ab,
// sodass der Loop gapless ist.
//
// Hat das Video GAR keinen Bewegungszyklus (gleichmaessigkeit ist kein
// Zyklus), gibt es keinen sichtbaren Harte-Schnitt-Loop. Dann erzeugt
// 'Seamless Cut' automatisch einen PingPong-Loop (vorwaerts + genau
// rueckwaerts), der hart geschnitten aneinanderschliesst.

internal class Program
{
    private static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.Title = "Seamless Cut";

        // Defaults that match the help text. threshold is a mean per-channel pixel difference on
        // the 0-255 scale, minSeconds is where the search for the repeat point begins, and
        // sampleFps is the rate at which frames are pulled for comparison.
        double threshold = 6.0;
        double minSeconds = 1.0;
        double sampleFps = 5.0;
        int crf = 18;
        var inputs = new List<string>();
        bool force = false;

        // Each recognised option takes the next argument as its value, and its continue skips
        // adding it as an input. When a value does not parse, the switch breaks out and the value
        // text itself is added as an input. Any other argument, including an option with no value
        // after it, is also taken as an input path.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--threshold":
                    if (i + 1 < args.Length && double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out double t)) { threshold = t; continue; }
                    break;
                case "--min":
                    if (i + 1 < args.Length && double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out double m)) { minSeconds = m; continue; }
                    break;
                case "--fps":
                    if (i + 1 < args.Length && double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out double f)) { sampleFps = f; continue; }
                    break;
                case "--force": force = true; continue;
                case "--crf":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int c)) { crf = c; continue; }
                    break;
            }
            inputs.Add(args[i]);
        }

        Banner();
        // With no inputs the program prints usage, waits for a key so a window opened by
        // drag-and-drop stays visible, and exits with code 1.
        if (inputs.Count == 0)
        {
            Console.WriteLine("Bitte eine oder mehrere Videodateien auf SeamlessCut.exe ziehen.");
            Console.WriteLine("Ergebnis: <name>_loop.mp4 im selben Ordner.");
            Console.WriteLine();
            Console.WriteLine("Sucht den Frame, der dem Anfang am aehnlichsten ist, und schneidet dort");
            Console.WriteLine("hart (kein Blending). Kein guter Treffer -> automatisch PingPong-Fallback.");
            Console.WriteLine();
            Console.WriteLine("Optionen (Verknuepfung anlegen und in 'Ziel' anhaengen):");
            Console.WriteLine("  --threshold 6   maximale Pixelabweichung (0-255) fuer einen Treffer");
            Console.WriteLine("  --min 1.0       fruehester Suchzeitpunkt in Sekunden");
            Console.WriteLine("  --force         schneidet auch am schwaechsten Treffer");
            Console.WriteLine("  --crf 18        Qualitaet (kleiner = besser)");
            Pause();
            return 1;
        }

        // Both tools are needed: ffprobe for the duration and ffmpeg for sampling and encoding.
        // The search order is set in FindTool.
        string? ffmpeg = FindTool("ffmpeg.exe");
        string? ffprobe = FindTool("ffprobe.exe");
        if (ffmpeg is null || ffprobe is null)
        {
            Err("ffmpeg.exe / ffprobe.exe nicht gefunden.");
            Console.WriteLine("Entweder neben SeamlessCut.exe legen oder installieren (z.B.  winget install ffmpeg ).");
            Pause();
            return 1;
        }

        // A failure in one file is counted and the loop moves on to the next file, so one bad
        // input does not stop the batch.
        int failures = 0;
        foreach (string raw in inputs)
        {
            Console.WriteLine();
            if (!File.Exists(raw))
            {
                Err("Nicht gefunden: " + raw);
                failures++;
                continue;
            }

            string inputPath = new FileInfo(raw).FullName;
            // The output goes next to the source as <name>_loop.mp4. Because every ffmpeg call
            // passes -y, an existing file with that name is overwritten.
            string output = Path.Combine(Path.GetDirectoryName(inputPath)!, Path.GetFileNameWithoutExtension(inputPath) + "_loop.mp4");
            Info("Quelle:   " + Path.GetFileName(inputPath));

            // ffprobe prints only the container duration in seconds as a bare number. It is parsed
            // with the invariant culture, so a comma decimal setting on the machine cannot break
            // the parse.
            var (dRc, durationText) = RunTool(ffprobe, "-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"" + inputPath + "\"", capture: true);
            if (dRc != 0 || !double.TryParse(durationText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double duration))
            {
                Err("ffprobe konnte die Dauer nicht lesen.");
                failures++;
                continue;
            }
            Info($"          {duration:0.00} s");
            // Inputs shorter than 2 s are rejected before any frame sampling happens.
            if (duration < 2)
            {
                Err($"Zu kurz fuer einen Loop ({duration:0.00} s, mindestens 2 s noetig).");
                failures++;
                continue;
            }

            // A null result means no reference frame or no sample frames could be extracted. In
            // that case the code below always falls back to PingPong, even when --force is set.
            var best = FindBestSeamlessTime(ffmpeg, inputPath, duration, minSeconds, sampleFps, threshold);
            bool hasCycle = true;
            if (best is not null)
            {
                Info($"Bester Treffer: t={best.Value.Time:0.00}s, Abweichung {best.Value.Difference:0.00} (0=identisch, 255=maximal)" + (best.Value.IsSeamless ? "" : " – kein echter Bewegungszyklus"));
                hasCycle = best.Value.IsSeamless;
            }

            // The hard cut is used only for a real cycle or when --force is set. Otherwise the
            // PingPong output plays the first and last frames once each, so neither the turn nor
            // the seam shows a frame twice.
            if (best is not null && (hasCycle || force))
            {
                // Harter Schnitt-Loop: nur bis zum Wiederholungspunkt behalten.
                double chosenTime = best.Value.Time;
                Info($"Schneide bei: {chosenTime:0.00}s");
                Info("Ergebnis: " + Path.GetFileName(output) + " (hart geschnitten, kein Ton)");
                Console.WriteLine();
                // -t keeps only the first chosenTime seconds from the start. The matched frame,
                // which looks like frame 0, therefore begins the next pass of the loop and is not
                // played twice. Audio is dropped with -an, and yuv420p with +faststart produces a
                // widely playable MP4.
                bool ok = RunFfmpeg(ffmpeg,
                    "-y -hide_banner -loglevel error -stats " +
                    "-i \"" + inputPath + "\" " +
                    "-t " + chosenTime.ToString(CultureInfo.InvariantCulture) + " " +
                    "-c:v libx264 -pix_fmt yuv420p -crf " + crf + " -preset medium -an -movflags +faststart " +
                    "\"" + output + "\"");
                Console.WriteLine();
                if (!ok) { Err("ffmpeg ist fehlgeschlagen."); failures++; continue; }
            }
            else
            {
                // PingPong-Fallback: vorwaerts + rueckwaerts, exakter Loop.
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(best is null
                    ? "  Kein Vergleichs-Frame gefunden - weiche auf PingPong aus."
                    : "  Kein echter Wiederholungspunkt gefunden (nur gleichmaessige Bewegung ohne Zyklus) - weiche auf PingPong aus.");
                Console.ResetColor();
                Info("Modus:    PingPong (vorwaerts + exakt rueckwaerts)");
                Info($"Ergebnis: {Path.GetFileName(output)} ({duration * 2:0.00} s, kein Ton)");
                Console.WriteLine();
                // The filter splits the video into two copies. One copy is trimmed and reversed,
                // and the reversed copy has its timestamps reset to zero so concat can append it
                // directly after the forward copy. The result is roughly twice the input length,
                // which is what the message above reports.
                bool ok = RunFfmpeg(ffmpeg,
                    "-y -hide_banner -loglevel error -stats " +
                    "-i \"" + inputPath + "\" " +
                    "-filter_complex \"" +
                    "[0:v]split[a][b];[b]trim=start_frame=1,reverse,trim=start_frame=1,setpts=PTS-STARTPTS[r];[a][r]concat=n=2:v=1:a=0[vout]" +
                    "\" -map \"[vout]\" -an " +
                    "-c:v libx264 -pix_fmt yuv420p -crf " + crf + " -preset medium -movflags +faststart " +
                    "\"" + output + "\"");
                Console.WriteLine();
                if (!ok) { Err("ffmpeg ist fehlgeschlagen."); failures++; continue; }
            }

            Ok("Fertig: " + output);
        }

        Console.WriteLine();
        // Exit code 2 means at least one file failed, and the window stays open for reading. Full
        // success returns 0 and closes after a short countdown.
        if (failures > 0) { Err($"{failures} Datei(en) fehlgeschlagen."); Pause(); return 2; }
        Ok("Alle Loops erstellt.");
        Countdown(6);
        return 0;
    }

    // Sucht im Video den Frame, der dem Anfang am aehnlichsten ist.
    // Gibt Zeit + Abweichung zurueck und ob es ein echter Wiederholungspunkt
    // ist. Liegt mehr als die Haelfte der Frames unter dem Threshold (Video
    // gleichmaessig bewegt, praktisch ueberall aehnlich), ist es KEIN Zyklus.
    internal static (double Time, double Difference, bool IsSeamless)? FindBestSeamlessTime(
        string ffmpeg, string inputPath, double duration, double minSeconds, double sampleFps, double threshold)
    {
        // A GUID-named temp folder keeps each run's frames separate, so frame_*.jpg never picks up
        // files from another run.
        string tempDir = Path.Combine(Path.GetTempPath(), "seamlesscut_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            string reference = Path.Combine(tempDir, "reference.jpg");
            // The reference is the first frame, scaled to the same 160x90 size as the samples so
            // the two can be compared pixel by pixel.
            RunFfmpeg(ffmpeg, $"-y -loglevel error -ss 0 -i \"{inputPath}\" -vf \"scale=160:90\" -frames:v 1 \"{reference}\"");
            if (!File.Exists(reference)) return null;

            string framesPattern = Path.Combine(tempDir, "frame_%05d.jpg");
            string minText = minSeconds.ToString(CultureInfo.InvariantCulture);
            // ffmpeg writes one JPEG per sample, numbered from 1, starting at minSeconds. The file
            // number is the only link back to the frame's timestamp.
            RunFfmpeg(ffmpeg, $"-y -loglevel error -ss {minText} -i \"{inputPath}\" -vf \"fps={sampleFps.ToString(CultureInfo.InvariantCulture)},scale=160:90\" \"{framesPattern}\"");

            // Ordinal sorting of the zero-padded names puts the frames in time order. The block
            // detection below depends on that order.
            var frames = Directory.GetFiles(tempDir, "frame_*.jpg").OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (frames.Length == 0) return null;

            Console.WriteLine($"  Suche ab: {minSeconds:0.##}s ({frames.Length} Sample-Frames, {sampleFps:0.#} fps)");

            using var refBmp = (Bitmap)Image.FromFile(reference);
            (double Time, double Difference)? bestAny = null;
            (double Time, double Difference)? bestAtMin = null;
            // Bewegungszyklus: Threshold-Bloecke (Zeiten in Reihenfolge)
            bool wasBelow = false;
            bool ended = false;
            int belowCount = 0;
            int totalCount = 0;

            foreach (string frame in frames)
            {
                // The time is recovered from the file number. For example, with min 1.0 and fps 5,
                // frame_00006.jpg gives 1.0 + 5/5 = 2.0 s, rounded to milliseconds.
                int n = int.Parse(Path.GetFileNameWithoutExtension(frame).Replace("frame_", ""), CultureInfo.InvariantCulture);
                double time = Math.Round(minSeconds + (n - 1) / sampleFps, 3);

                using var bmp = (Bitmap)Image.FromFile(frame);
                // auf die kleinere Groesse limitieren
                int width = Math.Min(refBmp.Width, bmp.Width);
                int height = Math.Min(refBmp.Height, bmp.Height);

                long sum = 0; long count = 0;
                // Only every second pixel in each direction is compared. On 160x90 frames that
                // gives 80x45 = 3600 samples.
                for (int y = 0; y < height; y += 2)
                {
                    for (int x = 0; x < width; x += 2)
                    {
                        var a = refBmp.GetPixel(x, y);
                        var b = bmp.GetPixel(x, y);
                        sum += Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);
                        count++;
                    }
                }
                // The result is the mean absolute difference per colour channel, on the 0-255
                // scale. For example, a sum of 108000 over 3600 samples gives 108000 / 10800 = 10.
                double diff = (double)sum / (count * 3);
                totalCount++;

                // bestAny tracks the closest frame over the whole search, whether or not it is
                // below the threshold. It is the fallback result returned when no real cycle is
                // found.
                if (bestAny is null || diff < bestAny.Value.Difference) bestAny = (time, diff);

                // Every frame below the threshold counts toward the ratio test. Only frames in the
                // first contiguous run below the threshold can become bestAtMin, so the cut lands
                // in the earliest repeat rather than at a closer match later on.
                if (diff <= threshold)
                {
                    belowCount++;
                    if (ended) continue;  // weitere Bloecke ignorieren (nur ERSTER echter Zyklus)
                    if (bestAtMin is null || diff < bestAtMin.Value.Difference) bestAtMin = (time, diff);
                    wasBelow = true;
                    continue;
                }
                // The first frame above the threshold that follows a run below it closes that run.
                // After this, later runs below the threshold no longer change bestAtMin.
                if (wasBelow) { ended = true; wasBelow = false; }
            }

            // Echter Zyklus: mind. ein Treffer unter Threshold, aber hoechstens die Haelfte
            // aller Frames darunter. Ist fast jeder Frame aehnlich (gleichmaessig bewegtes
            // Video), gibt es keinen echten Zyklus -> PingPong.
            if (bestAtMin is not null && totalCount > 0 && (belowCount / (double)totalCount) <= 0.5)
                return (bestAtMin.Value.Time, bestAtMin.Value.Difference, true);

            // IsSeamless false makes Main choose PingPong unless --force is set, in which case it
            // cuts at this weakest-but-closest match.
            return bestAny is null ? null : (bestAny.Value.Time, bestAny.Value.Difference, false);
        }
        finally
        {
            // Cleanup runs on every return path, and any error while deleting is ignored so it
            // cannot hide the result.
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }

    /// <summary>
    /// Looks for the tool next to the executable first, then in each PATH directory in order.
    /// Directories are split on ';', the Windows path separator. Returns null when nothing is
    /// found.
    /// </summary>
    internal static string? FindTool(string exe)
    {
        string local = Path.Combine(AppContext.BaseDirectory, exe);
        if (File.Exists(local)) return local;
        // An entry whose combination throws is skipped, so one malformed PATH entry does not stop
        // the search.
        foreach (string p in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            try { string cand = Path.Combine(p.Trim(), exe); if (File.Exists(cand)) return cand; }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Starts the tool, optionally capturing its standard output, and waits for it to finish. Used
    /// for ffprobe, whose printed value is needed.
    /// </summary>
    internal static (int ExitCode, string Output) RunTool(string exe, string arguments, bool capture)
    {
        var psi = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardOutput = capture, CreateNoWindow = false };
        using var p = Process.Start(psi)!;
        // Standard output is read to the end before WaitForExit. Waiting first could block forever
        // if the tool fills the pipe buffer while nobody is reading.
        string output = capture ? p.StandardOutput.ReadToEnd() : "";
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>
    /// Output is not redirected, so ffmpeg's -stats progress and any errors appear directly in this
    /// console. Success is judged only by exit code 0.
    /// </summary>
    internal static bool RunFfmpeg(string ffmpeg, string arguments)
    {
        var psi = new ProcessStartInfo(ffmpeg, arguments) { UseShellExecute = false, CreateNoWindow = false };
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        return p.ExitCode == 0;
    }

    private static void Banner()
    {
        Console.ForegroundColor = ConsoleColor.DarkYellow;
        Console.WriteLine("Seamless Cut  -  findet den passenden Frame, schneidet dort hart");
        Console.ResetColor();
        Console.WriteLine(new string('-', 62));
    }
    internal static void Info(string s) => Console.WriteLine("  " + s);
    internal static void Ok(string s) { Console.ForegroundColor = ConsoleColor.Green; Console.WriteLine("  " + s); Console.ResetColor(); }
    internal static void Err(string s) { Console.ForegroundColor = ConsoleColor.Red; Console.WriteLine("  " + s); Console.ResetColor(); }
    /// <summary>
    /// ReadKey is wrapped because it throws when no interactive console input is available, and
    /// Pause must not crash the run.
    /// </summary>
    private static void Pause() { Console.WriteLine(); Console.Write("Taste druecken zum Schliessen..."); try { Console.ReadKey(true); } catch { } }
    /// <summary>
    /// Counts down once per second, polling the keyboard every 50 ms. A key press stops the
    /// countdown and falls through to Pause so the window stays open.
    /// </summary>
    private static void Countdown(int seconds)
    {
        for (int i = seconds; i > 0; i--)
        {
            Console.Write($"\r  Fenster schliesst in {i} s (Taste = offen lassen) ");
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 1000)
            {
                bool pressed;
                // KeyAvailable throws when input is redirected. In that case the countdown ends
                // immediately instead of waiting.
                try { pressed = Console.KeyAvailable; } catch { return; }
                if (pressed) { Console.ReadKey(true); Console.WriteLine(); Pause(); return; }
                Thread.Sleep(50);
            }
        }
        Console.WriteLine();
    }
}
