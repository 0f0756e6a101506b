using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading;

/*
 * WHAT IT DOES, IN ORDER
 * ----------------------
 * 1. Show a menu (or take arguments straight from the command line).
 * 2. Check for administrator rights and, once, offer to collect them.
 * 3. Extract the embedded JalsaTia_Uninstall.ps1 into a private folder in %TEMP%.
 * 4. Write a short runner script that starts a transcript, calls the uninstaller with
 *    the arguments, and exits with its code.
 * 5. Run the runner with PowerShell directly, clean up and return the script's own code.
 */
internal static class Program
{
    private const string Title = "Rennono Apps Uninstaller";
    private const string ResourceName = "JalsaTia_Uninstall.ps1";
    private const string ChildFlag = "--elevated-child";
    private const string ResultVar = "JALSATIA_RESULT";
    private const string VtVar = "RENNONO_VT";
    private const string Esc = "\x1b[";

    private static string ruleChar = "=";
    private static string bullet = "*";
    private static bool colour;
    private static bool vt;   /* the console accepts VT sequences */

    /* What the uninstaller reported back about its run. */
    private sealed class RunResult
    {
        public bool Reported;            /* the uninstaller actually reported a result     */
        public bool Found;               /* it found at least one Rennono app                 */
        public bool Searched;            /* it searched every drive (no -NoSearch)          */
        public List<string> Data = new List<string>();   /* user data folders left behind    */
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int which);

    [DllImport("kernel32.dll")]
    private static extern bool GetConsoleMode(IntPtr handle, out uint mode);

    [DllImport("kernel32.dll")]
    private static extern bool SetConsoleMode(IntPtr handle, uint mode);

    /// <summary>
    /// Each console tweak sits in its own try because a redirected or missing console makes these
    /// setters throw, and none of them is worth stopping the program over.
    /// </summary>
    private static int Main(string[] argv)
    {
        try { Console.Title = Title; } catch { }
        InitColour();
        // A tall buffer lets a long drive search still be scrolled back after it ends.
        try { Console.BufferHeight = 3000; } catch { }

        bool child = false;
        var args = new List<string>();
        foreach (string a in argv)
        {
            // The flag marks a copy started by Relaunch; it is removed here so it never reaches
            // the script.
            if (String.Equals(a, ChildFlag, StringComparison.OrdinalIgnoreCase)) { child = true; continue; }
            if (a == "/?" || a == "-?" || String.Equals(a, "--help", StringComparison.OrdinalIgnoreCase))
            {
                Usage();
                return 0;
            }
            args.Add(a);
        }

        /* Arguments skip the menu, so the original command line still works unchanged. */
        if (!child && args.Count > 0)
        {
            // The return value is the script's own exit code, or 2 when it could not be started.
            return Run(args);
        }

        // The elevated child goes to the menu loop with its arguments pending, so it runs them
        // once and then offers the menu like the first copy did.
        return MenuLoop(child ? args.ToArray() : null);
    }

    /*
     * Loop rather than exit after one pass.
     *
     * After each run the menu comes back, until the user chooses Quit or the input runs
     * out. A preview that found something can lead straight into the real uninstall.
     */
    private static int MenuLoop(string[] pending)
    {
        // Holds the exit code of the most recent run; Quit returns this, not 0.
        int code = 0;
        bool banner = true;
        string[] offered = null;     /* a real uninstall to run when the preview asked to */

        while (true)
        {
            string[] scriptArgs;
            bool elevate = true;

            // Pending arguments come from the elevated child, which already has the rights it
            // asked for, so it must not prompt again.
            if (pending != null)      { scriptArgs = pending; pending = null; elevate = false; }
            else if (offered != null) { scriptArgs = offered; offered = null; }
            else
            {
                scriptArgs = Menu(banner);
                banner = false;
                if (scriptArgs == null) break;          /* Quit, or the input ran out */
            }

            /* Preview reads everything and changes nothing, so the elevation prompt stops
             * appearing when somebody is just looking. */
            if (elevate && !IsPreview(scriptArgs) && !IsElevated() && IsAdministratorsMember())
            {
                // The elevated copy takes over from here; this copy ends with the code of its last
                // run, not the child's.
                if (Relaunch(scriptArgs)) return code;
                Console.WriteLine();
                PaintLine("  You did not give administrator permission.", ConsoleColor.Yellow);
                if (!YesNo("  Continue anyway? The uninstaller can still remove the apps installed for your Windows account."))
                    continue;
            }

            RunResult res;
            // The fresh result object means a failed launch leaves Reported false, so FollowUp
            // stays silent.
            code = Run(new List<string>(scriptArgs), out res);

            if (code != 0 && !IsElevated())
            {
                Console.WriteLine();
                Console.WriteLine("  A few items were not removed. This usually means they need an administrator.");
                Console.WriteLine("  To finish, ask your IT administrator to run the uninstaller again.");
            }

            // A non-null return is run on the next pass, still going through the elevation check
            // above.
            offered = FollowUp(scriptArgs, res);
        }

        return code;
    }

    /* What to do once an uninstaller pass has finished.
     *
     * If the *preview* found something, the person is asked whether to do it, and a yes
     * performs the uninstall they were shown.
     *
     * If the pass *uninstalled*, any user data that was left behind is listed and the
     * folders are offered to be opened. */
    private static string[] FollowUp(string[] ranWith, RunResult res)
    {
        // Reported is set only by a Found= line, so a missing or unreadable result file ends here
        // with no follow-up.
        if (res == null || !res.Reported) return null;

        bool preview = IsPreview(ranWith);

        if (!res.Found)
        {
            Console.WriteLine();
            if (res.Searched)
            {
                Console.WriteLine("  The uninstaller searched every drive and found no Rennono apps for this Windows account.");
                Console.WriteLine("  There is nothing to remove.");
            }
            else
            {
                Console.WriteLine("  The uninstaller found no Rennono apps. It did not search every drive, because -NoSearch was used.");
            }
            return null;
        }

        if (preview)
        {
            Console.WriteLine();
            PaintLine("  That was a preview. Nothing was changed.", ConsoleColor.Green);
            if (res.Searched)
            {
                Console.WriteLine("  If you uninstall now, the uninstaller searches every drive again. This can take a few minutes.");
            }
            if (!YesNo("  Do you want to uninstall now?"))
                return null;
            // An empty argument list is the plain uninstall, the same as menu option 1.
            return new string[0];    /* run the real uninstall now */
        }

        if (res.Data.Count > 0)
        {
            Console.WriteLine();
            PaintLine(res.Data.Count == 1
                ? "  Your documents were not deleted. They are in this folder:"
                : "  Your documents were not deleted. They are in these folders:", ConsoleColor.Green);
            foreach (string d in res.Data)
                PaintLine("      " + d, ConsoleColor.White);
            Console.WriteLine("  If you no longer want them, you can delete them yourself.");
            if (YesNo(res.Data.Count == 1 ? "  Do you want to open the folder now?" : "  Do you want to open the folders now?"))
            {
                foreach (string d in res.Data) OpenFolder(d);
            }
        }
        return null;
    }

    private static void OpenFolder(string path)
    {
        try
        {
            // The path is quoted so folders with spaces open as one argument.
            ProcessStartInfo psi = new ProcessStartInfo("explorer.exe", "\"" + path + "\"");
            psi.UseShellExecute = true;
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Console.WriteLine("  Could not open " + path + ": " + ex.Message);
        }
    }

    private static bool IsPreview(string[] args)
    {
        foreach (string a in args)
        {
            // Only this exact switch counts; any other argument is treated as a real uninstall.
            if (String.Equals(a, "-WhatIf", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /* The full introduction is shown only on the first pass; later passes get a short
     * header. */
    private static string[] Menu(bool withBanner)
    {
        Console.WriteLine();
        if (withBanner)
        {
            WriteTitle(true);
            Console.WriteLine();
            Console.WriteLine("  This uninstaller can remove these Rennono apps and their local data:");
            Console.WriteLine();
            AppLine("JalsaTia (CORE)", "the sync app", ConsoleColor.Cyan);
            AppLine("JalsaTia (DEMS)", "the upload and download app", ConsoleColor.Magenta);
            AppLine("Rennono Accelerator (CORE)", "the upload accelerator", ConsoleColor.Blue);
            AppLine("Rennono S3 Gateway (CORE)", "the S3 gateway", ConsoleColor.DarkCyan);
            Console.WriteLine();
            Console.WriteLine("  If more than one app is installed, the uninstaller asks you which ones to remove.");
            Console.WriteLine();
            PaintLine("  Your files are not deleted. When the uninstaller finishes, it shows you where they are.", ConsoleColor.Green);
        }
        else
        {
            PaintLine("  " + Gradient(Repeat(ruleChar, 78), false, -100), ConsoleColor.DarkCyan);
            PaintLine("  " + Gradient(Title, true, -100), ConsoleColor.Cyan);
        }
        Console.WriteLine();
        MenuKey("1", "Uninstall apps", ConsoleColor.Red);
        MenuKey("2", "Preview what would be removed (nothing is changed)", ConsoleColor.Green);
        MenuKey("Q", "Quit", ConsoleColor.DarkGray);
        Console.WriteLine();
        PaintLine("  Options 1 and 2 search every drive. This can take a few minutes.", ConsoleColor.DarkGray);
        Console.WriteLine();

        while (true)
        {
            Paint("  Type 1, 2 or Q, then press Enter: ", ConsoleColor.White);
            string line = Console.ReadLine();
            // Null means standard input has ended, for example piped input that has run out.
            if (line == null) return null;                   /* input ran out: end the loop */
            switch (line.Trim().ToUpperInvariant())
            {
                case "1": return new string[0];
                case "2": return new string[] { "-WhatIf" };
                case "Q":
                // A bare Enter quits as well; any other input asks again.
                case "":  return null;                       /* quit the program */
            }
        }
    }

    /* Anything written to a redirected stdout must be plain text. */
    private static void InitColour()
    {
        // Colour and VT stay off when output is redirected, so a log file gets no escape codes.
        try { colour = !Console.IsOutputRedirected; }
        catch { colour = false; }

        if (!colour) return;

        try
        {
            IntPtr h = GetStdHandle(-11);   /* STD_OUTPUT_HANDLE */
            uint mode;
            if (GetConsoleMode(h, out mode))
            {
                // 0x0004 is ENABLE_VIRTUAL_TERMINAL_PROCESSING. VT counts as on if it is already
                // set or if turning it on succeeds.
                vt = (mode & 0x0004) != 0 || SetConsoleMode(h, mode | 0x0004);
            }
        }
        catch { vt = false; }

        /* Use the box characters only if the console's output encoding round-trips them. */
        try
        {
            Encoding enc = Console.OutputEncoding;
            // Box characters are used only when encoding and then decoding them gives the same
            // character back. Otherwise the plain fallbacks stay.
            if (enc.GetString(enc.GetBytes("═")) == "═") ruleChar = "═";
            if (enc.GetString(enc.GetBytes("■")) == "■") bullet = "■";
        }
        catch { }
    }

    private static string Repeat(string s, int n)
    {
        StringBuilder b = new StringBuilder();
        // This inserts n copies of s, so Repeat("=", 3) gives "===".
        b.Insert(0, s, n);
        return b.ToString();
    }

    /* ---- gradient --------------------------------------------------------------------
     *
     * Three colours across the sequence so the eye has somewhere to go, with a soft
     * highlight centred on `band` as it sweeps by. Gaussian falloff around the band.
     */
    private static readonly int[,] Stops = new int[,]
    {
        { 34, 211, 238 },   /* cyan    #22D3EE */
        { 129, 140, 248 },  /* indigo  #818CF8 */
        { 232, 121, 249 }   /* pink    #E879F9 */
    };

    private static string Gradient(string text, bool bold, double band = -100 /* not visible */)
    {
        // Without VT support the escape codes would print as text, so the plain string is
        // returned.
        if (!vt) return text;

        StringBuilder sb = new StringBuilder();
        if (bold) sb.Append(Esc).Append("1m");

        int n = text.Length;
        for (int i = 0; i < n; i++)
        {
            // p runs from 0 at the first character to 1 at the last. A single character gets 0,
            // which avoids dividing by zero.
            double p = n > 1 ? (double)i / (n - 1) : 0;
            double pos = p * 2;
            // The Min keeps the last character in segment 1 with t = 1, so it gets pink and never
            // reads past the end of Stops. With 11 characters, i = 5 gives pos = 1, seg = 1, t =
            // 0, which is plain indigo.
            int seg = Math.Min(1, (int)pos);
            double t = pos - seg;

            /* Brightness: 0.9 at the highlight, fading over a few characters. */
            double d = i - band;
            // At d = 0 the glow is 0.9, and at d = 2 it is 0.9 * e^-0.5, about 0.55. With band =
            // -100 it is effectively 0, so no highlight shows.
            double glow = 0.9 * Math.Exp(-(d * d) / 8.0);

            int[] rgb = new int[3];
            for (int c = 0; c < 3; c++)
            {
                double v = Stops[seg, c] + (Stops[seg + 1, c] - Stops[seg, c]) * t;
                // With a glow of 0.9, a cyan red value of 34 becomes 34 + 221 * 0.9 = 232.
                v = v + (255 - v) * glow;        /* pull towards white */
                rgb[c] = (int)v;
            }

            // This is a 24-bit foreground colour sequence, one per character.
            sb.Append(Esc).Append("38;2;").Append(rgb[0]).Append(';').Append(rgb[1]).Append(';').Append(rgb[2]).Append('m');
            sb.Append(text[i]);
        }

        // The reset stops the colour and bold from carrying over into later output.
        return sb.Append(Esc).Append("0m").ToString();
    }

    /* Draws the title once with a highlight sweeping across it. Two lines, so it moves by
     * repainting them in place. Without VT support the title is written plainly. */
    private static void WriteTitle(bool animate)
    {
        // The rule is exactly as wide as the title, so the sweep covers both lines evenly.
        string rule = Repeat(ruleChar, Title.Length);

        if (!vt)
        {
            PaintLine("  " + Title, ConsoleColor.Cyan);
            PaintLine("  " + rule, ConsoleColor.DarkCyan);
            return;
        }

        /* Draw the finished title first - that is what someone who cannot animate sees. */
        Console.WriteLine("  " + Gradient(Title, true, -100));
        Console.WriteLine("  " + Gradient(rule, false, -100));

        if (!animate) return;

        bool cursor = true;
        try { cursor = Console.CursorVisible; Console.CursorVisible = false; } catch { }
        try
        {
            // The band starts 4 characters before the title and ends 4 after it, so the highlight
            // enters and leaves off-screen. For the 24-character title this is 54 frames of 16 ms,
            // a little under a second.
            for (double band = -4; band <= Title.Length + 4; band += 0.6)
            {
                // ESC[2A moves the cursor up two lines, back onto the title and rule, so each
                // frame overwrites the last one.
                Console.Write(Esc + "2A\r  " + Gradient(Title, true, band) + "\n" +
                              "\r  " + Gradient(rule, false, band) + "\n");
                Thread.Sleep(16);
            }
            // The final frame uses the band far away, leaving the same still title that was drawn
            // first.
            Console.Write(Esc + "2A\r  " + Gradient(Title, true, -100) + "\n" +
                          "\r  " + Gradient(rule, false, -100) + "\n");
        }
        finally
        {
            // The cursor is restored even if writing a frame throws.
            try { Console.CursorVisible = cursor; } catch { }
        }
    }

    private static void Paint(string text, ConsoleColor c)
    {
        if (!colour) { Console.Write(text); return; }
        ConsoleColor old = Console.ForegroundColor;
        Console.ForegroundColor = c;
        Console.Write(text);
        // The previous colour is restored so each call only changes its own text.
        Console.ForegroundColor = old;
    }

    private static void PaintLine(string text, ConsoleColor c)
    {
        Paint(text, c);
        Console.WriteLine();
    }

    private static void AppLine(string name, string what, ConsoleColor c)
    {
        // Padding to 27 lines up the descriptions, one space past the longest app name (26).
        Paint("    " + bullet + " " + name.PadRight(27), c);
        PaintLine(what, ConsoleColor.DarkGray);
    }

    private static void MenuKey(string key, string text, ConsoleColor c)
    {
        Paint("    [", ConsoleColor.DarkGray);
        Paint(key, c);
        Paint("]  ", ConsoleColor.DarkGray);
        PaintLine(text, ConsoleColor.White);
    }

    private static bool YesNo(string prompt)
    {
        while (true)
        {
            Console.Write(prompt + " [y/n]: ");
            string a = Console.ReadLine();
            // End of input counts as no, so an unattended run never agrees to anything.
            if (a == null) return false;
            a = a.Trim().ToUpperInvariant();
            if (a == "Y" || a == "YES") return true;
            // A bare Enter means no; anything unrecognised asks again.
            if (a == "N" || a == "NO" || a == "") return false;
        }
    }

    private static void Usage()
    {
        Console.WriteLine();
        Console.WriteLine("  Rennono Apps Uninstaller");
        Console.WriteLine();
        Console.WriteLine("  Double-click it, or pass arguments to skip the menu. Arguments go straight through");
        Console.WriteLine("  to the embedded JalsaTia_Uninstall.ps1:");
        Console.WriteLine();
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\"                            menu");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -WhatIf                 preview, change nothing");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -Yes                    uninstall unattended");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -Yes -NoSearch          the same, no drive search");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -Yes -Product All       all four Rennono apps");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -Yes -Product Fusion    JalsaTia (DEMS) only");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -Yes -Product Drive,Accelerator");
        Console.WriteLine("        Drive = JalsaTia (CORE), Fusion = JalsaTia (DEMS),");
        Console.WriteLine("        Accelerator = Rennono Accelerator (CORE), S3Gateway = Rennono S3 Gateway (CORE)");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -KeepSessions           leave sign-ins in place");
        Console.WriteLine("    \"JalsaTia Uninstaller.exe\" -SearchPath D:\\         search D: only");
        Console.WriteLine();
        Console.WriteLine("  Every run searches every fixed drive unless -NoSearch says otherwise, and nothing");
        Console.WriteLine("  is removed until the word \"delete\" is typed - so an unattended run needs -Yes.");
        Console.WriteLine("  With arguments it never prompts for elevation and never pauses, so run it from an");
        Console.WriteLine("  already-elevated shell when deploying. Exit code 1 means something could not be");
        Console.WriteLine("  removed. Every run writes a log to %TEMP%.");
        Console.WriteLine();
    }

    /* ---- run the embedded script ----------------------------------------------------
     *
     * Returns the uninstaller's exit code, and fills in what it reported back.
     *
     * The work area is removed when this returns, so the result file has to be read here
     * rather than left for the caller to find.
     */
    private static int Run(List<string> scriptArgs)
    {
        return Run(scriptArgs, out _);
    }

    private static int Run(List<string> scriptArgs, out RunResult result)
    {
        result = new RunResult();
        SweepOldWorkFolders();

        // A new GUID folder each run keeps concurrent copies from sharing files.
        string work = Path.Combine(Path.GetTempPath(), "JalsaTiaUninstall_" + Guid.NewGuid().ToString("N"));
        string script = Path.Combine(work, ResourceName);
        string runner = Path.Combine(work, "run.ps1");
        // The log name has one-second resolution. Two runs in the same second write to the same
        // file, and -Force in the runner overwrites it.
        string log = Path.Combine(Path.GetTempPath(),
            "JalsaTia_Uninstall_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");

        /* The engine reports its result through this file, since a PowerShell object
         * cannot cross the process boundary to the launcher. */
        string result_file = Path.Combine(work, "result.txt");

        try
        {
            Directory.CreateDirectory(work);

            // The resource name must match the embedded file's logical name exactly, or this
            // returns null.
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (resource == null) throw new InvalidOperationException("The embedded uninstall script is missing from this executable.");
                using (FileStream file = File.Create(script)) resource.CopyTo(file);
            }

            // The byte order mark makes Windows PowerShell read the runner as UTF-8, so paths with
            // non-ASCII characters survive.
            File.WriteAllText(runner, Runner(script, log, scriptArgs), new UTF8Encoding(true));

            /* PowerShell is started directly with -File, never through cmd.exe. */
            ProcessStartInfo psi = new ProcessStartInfo(PowerShellExe());
            psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + runner + "\"";
            psi.UseShellExecute = false;
            // The child inherits these variables; they are how the script finds the result file
            // and learns whether VT colour is available.
            psi.EnvironmentVariables[ResultVar] = result_file;
            psi.EnvironmentVariables[VtVar] = vt ? "1" : "0";

            int code;
            using (Process proc = Process.Start(psi))
            {
                proc.WaitForExit();
                code = proc.ExitCode;
            }

            // This must be read before the finally block deletes the work folder.
            ReadResult(result_file, result);
            return code;
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("  Could not start the uninstaller: " + ex.Message);
            // Code 2 is distinct from the script's 1, so callers can tell "could not start" from
            // "could not remove".
            return 2;
        }
        finally
        {
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
        }
    }

    /* The engine writes what it found, one KEY=VALUE line per fact. Data= may repeat.
     * Best effort only - a result file is never worth failing a real uninstall over. */
    private static void ReadResult(string path, RunResult res)
    {
        try
        {
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path))
            {
                int eq = raw.IndexOf('=');
                // Lines with no '=' or with an empty key are skipped.
                if (eq <= 0) continue;
                string key = raw.Substring(0, eq).Trim();
                string val = raw.Substring(eq + 1).Trim();

                if (String.Equals(key, "Found", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the exact value "1" counts as true. Seeing this key is also what marks
                    // the result as reported.
                    res.Found = val == "1";
                    res.Reported = true;
                }
                else if (String.Equals(key, "Searched", StringComparison.OrdinalIgnoreCase))
                {
                    res.Searched = val == "1";
                }
                else if (String.Equals(key, "Data", StringComparison.OrdinalIgnoreCase) && val.Length > 0)
                {
                    res.Data.Add(val);
                }
            }
        }
        catch { }
    }

    private static void SweepOldWorkFolders()
    {
        /* Only folders created more than an hour ago, so the work folder of another copy
         * of this program that is still running is left alone. */
        try
        {
            string root = Path.GetTempPath();
            DateTime cut = DateTime.UtcNow.AddHours(-1);
            foreach (string dir in Directory.GetDirectories(root, "JalsaTiaUninstall_*"))
            {
                try
                {
                    // Creation time and the cutoff are both UTC, so the one-hour rule holds across
                    // time-zone and daylight changes.
                    if (Directory.GetCreationTimeUtc(dir) < cut) Directory.Delete(dir, true);
                }
                catch { }
            }
        }
        catch { }
    }

    private static string Runner(string script, string log, List<string> scriptArgs)
    {
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Continue'");
        // The transcript is best effort; a failure to start it must not stop the uninstall.
        sb.AppendLine("try { Start-Transcript -Path '" + Lit(log) + "' -Force | Out-Null } catch { }");
        /* Start from a clean exit code. */
        sb.AppendLine("$global:LASTEXITCODE = 0");

        var quoted = new List<string>();
        foreach (string a in scriptArgs) quoted.Add(PsArg(a));

        // The call operator with a single-quoted path runs the script even when the temp path
        // contains spaces.
        sb.AppendLine("& '" + Lit(script) + "' " + string.Join(" ", quoted.ToArray()));
        sb.AppendLine("$ok = $?");
        sb.AppendLine("$code = $LASTEXITCODE");
        // LASTEXITCODE can be null when the script never set one, so this maps that case to 0 for
        // success.
        sb.AppendLine("if ($null -eq $code) { $code = 0 }");
        // A script that stops before its own exit, such as one refused an argument, leaves the
        // code at 0 but $? false; that is a failure, not a success.
        sb.AppendLine("if (-not $ok -and $code -eq 0) { $code = 1 }");
        sb.AppendLine("try { Stop-Transcript | Out-Null } catch { }");
        sb.AppendLine("Write-Host ''");
        sb.AppendLine("Write-Host 'Log of this run: " + Lit(log) + "' -ForegroundColor DarkGray");
        sb.AppendLine("exit $code");
        return sb.ToString();
    }

    /// <summary>
    /// Doubling single quotes is how a literal quote is written inside a single-quoted PowerShell
    /// string.
    /// </summary>
    private static string Lit(string s) { return s.Replace("'", "''"); }

    /* Pass arguments through in the form PowerShell understands. Parameter names
     * (leading '-') are left untouched; values are quoted, and comma-separated lists
     * are expanded into a PowerShell array. */
    private static string PsArg(string a)
    {
        // An empty argument still passes as an empty string rather than vanishing.
        if (a.Length == 0) return "''";
        if (a[0] == '-' && IsParameterName(a)) return a;

        var parts = new List<string>();
        foreach (string p in a.Split(','))
        {
            // Empty pieces are dropped, so "Drive,,Accelerator" becomes 'Drive','Accelerator', and
            // "," alone becomes ''.
            if (p.Length > 0) parts.Add("'" + Lit(p) + "'");
        }
        if (parts.Count == 0) return "''";
        return string.Join(",", parts.ToArray());
    }

    /* Only plain parameter names may reach the script unquoted. */
    private static bool IsParameterName(string a)
    {
        // Letters, digits, '_' and ':' are allowed, so "-Product:All" passes as-is. Anything else,
        // such as "-5.5", is quoted as a value.
        for (int i = 1; i < a.Length; i++)
        {
            char ch = a[i];
            if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != ':') return false;
        }
        return true;
    }

    private static string PowerShellExe()
    {
        /* Environment.SystemDirectory, never a %VAR% string. */
        return Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
    }

    /* ---- elevation ----------------------------------------------------------------- */

    private static bool IsElevated()
    {
        try
        {
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            // Under UAC a non-elevated administrator can be refused here even though
            // IsAdministratorsMember returns true; that difference is what triggers the prompt.
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /* True when the account's token lists the Administrators group, enabled or deny-only - the
     * case where asking for elevation can actually work. */
    private static bool IsAdministratorsMember()
    {
        try
        {
            SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            if (id.Groups != null)
            {
                foreach (IdentityReference g in id.Groups)
                {
                    // SIDs are compared by their string values.
                    if (g.Value == admins.Value) return true;
                }
            }
            // Groups leaves out deny-only SIDs, and that is how UAC lists Administrators for a
            // non-elevated administrator; the claims still hold it.
            foreach (Claim c in id.Claims)
            {
                if (c.Type == ClaimTypes.DenyOnlySid && c.Value == admins.Value) return true;
            }
        }
        catch { }
        return false;
    }

    /* Re-run this EXE elevated; the elevated copy extracts and runs the engine itself. */
    private static bool Relaunch(string[] scriptArgs)
    {
        string self;
        try { self = Process.GetCurrentProcess().MainModule.FileName; }
        catch { return false; }

        StringBuilder args = new StringBuilder(ChildFlag);
        foreach (string a in scriptArgs)
        {
            args.Append(' ');
            // Arguments containing spaces are wrapped in double quotes, so the child sees each one
            // as a single argument again.
            args.Append(a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a);
        }

        ProcessStartInfo psi = new ProcessStartInfo(self, args.ToString());
        psi.UseShellExecute = true;   /* ShellExecute is what turns 'runas' into UAC */
        psi.Verb = "runas";

        Console.WriteLine();
        Console.WriteLine("  Asking for administrator permission...");
        try
        {
            Process.Start(psi);
            // True only means the elevated copy was started; this copy does not wait for it.
            return true;
        }
        catch (Win32Exception) {      /* 1223 = the prompt was declined */
            return false;
        }
        catch (Exception) { return false; }
    }
}
