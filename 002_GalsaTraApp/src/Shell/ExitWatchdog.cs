/*
 * ArmForProduct sets Phase and starts Start's background thread. That thread sleeps DelayMs,
 * builds a Line from the exit code, the elapsed time, Phase and the thread count, passes it to
 * ProductDiagnostic, then calls Launcher.HardExit with the same code. If the process ends during
 * the sleep, the background thread ends with it and nothing is written. Other shutdown code may
 * update Phase, and the thread reads it only after the delay. The exit and diagnostic actions are
 * parameters, so callers choose what runs.
 */
using System;
using static GalsaTra.Platform;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace GalsaTra.App.Shell;

/// <summary>
/// Last-resort product exit proof. After the UI loop returns normally,
/// the process gets a short chance to exit like a normal .NET process. If a
/// native or background thread keeps it alive after that, the watchdog writes
/// one diagnostic line and hard-exits with the loop's own code.
/// </summary>
public static class ExitWatchdog
{
    /// <summary>Enough time for normal disposal and teardown; short enough that a ghost is not user-visible.</summary>
    public const int DelayMs = 5000;

    public const string ThreadName = "GalsaTra.ExitWatchdog";

    /// <summary>
    /// 0 until the first ArmForProduct. The atomic swap to 1 lets only that first call start a
    /// thread, and later calls get null.
    /// </summary>
    private static int _armed;

    /// <summary>Non-empty only in the product shutdown path.</summary>
    public static string Phase
    {
        get => _phase;
        // Null becomes empty, which Line prints as "-".
        set => _phase = value ?? "";
    }

    public static Thread? ArmForProduct(int code)
    {
        if (Interlocked.Exchange(ref _armed, 1) != 0) return null;
        Phase = "ui_loop_returned";
        return Start(code, DelayMs, c => Launcher.HardExit(c), ProductDiagnostic);
    }

    /// <summary>Testable through fake exit/diagnostic delegates.</summary>
    public static Thread? Start(
        int code,
        int delayMs,
        Action<int>? hardExit,
        Action<string>? diagnostic)
    {
        // Started before the thread, so waited_ms includes thread start-up as well as the sleep
        // and is normally just above delayMs.
        var sw = Stopwatch.StartNew();
        var t = new Thread(() =>
        {
            // A negative delay is clamped to zero, so the thread acts immediately.
            try { Thread.Sleep(Math.Max(0, delayMs)); } catch { }
            string line = Line(code, sw.ElapsedMilliseconds, Phase, ThreadCount());
            try { diagnostic?.Invoke(line); } catch { }
            // Called after the diagnostic so the line is out before the process ends. A null
            // delegate is simply skipped.
            try { hardExit?.Invoke(code); } catch { }
        })
        {
            // A background thread, so the watchdog itself never keeps the process alive.
            IsBackground = true,
            Name = ThreadName
        };
        // If the thread cannot start, the caller gets null and no watchdog runs.
        try { t.Start(); }
        catch { return null; }
        return t;
    }

    /// <summary>
    /// For example, Line(0, 5003, "ui_loop_returned", 12) on Windows gives "EXIT_WATCHDOG hard_exit
    /// code=0 waited_ms=5003 phase=ui_loop_returned threads=12 os=windows".
    /// </summary>
    public static string Line(int code, long waitedMs, string? phase, int threads)
        => "EXIT_WATCHDOG hard_exit code=" + code.ToString(CultureInfo.InvariantCulture) +
           " waited_ms=" + waitedMs.ToString(CultureInfo.InvariantCulture) +
           " phase=" + (string.IsNullOrEmpty(phase) ? "-" : phase) +
           " threads=" + threads.ToString(CultureInfo.InvariantCulture) +
           " os=" + (OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsWindows() ? "windows" : "other");

    private static int ThreadCount()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            // Returns -1 when the thread list cannot be read, so the line is still produced.
            return p.Threads.Count;
        }
        catch { return -1; }
    }

    internal static void ProductDiagnostic(string line)
    {
        // Console and file get the UTC millisecond stamp, while FO.Log receives the bare line. The
        // file is appended under DataDir/diagnostics, one file per UTC day, and is skipped until
        // CoreBoot.IsLoaded is true.
        string stamped = DateTime.UtcNow.ToString(
            "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "Z\t" + line;
        try { FO.Log(line); } catch { }
        try { Console.Error.WriteLine(stamped); } catch { }
        try
        {
            if (!CoreBoot.IsLoaded) return;
            string dir = Path.Combine(CoreBoot.DataDir, "diagnostics");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir,
                "exit_" + DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
                stamped + "\n");
        }
        catch { }
    }

    /// <summary>
    /// Volatile so the watchdog thread reads the newest Phase set from other threads.
    /// </summary>
    private static volatile string _phase = "";
}
