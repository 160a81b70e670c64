/*
 * Shows macOS banner notifications by running osascript with a fixed script and the cleaned title
 * and text as arguments, waiting up to ten seconds. Show ignores launch and clicked, and Clear
 * does nothing, so banners cannot be clicked through or cleared. TryInit only checks that the
 * osascript binary exists, and failures land in LastError.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
namespace GalsaTra;

// macOS banner notifications through `osascript`. No managed bindings
// exist, so this also avoids pulling in a UI framework.
[SupportedOSPlatform("macos")]
internal sealed class MacNotifier : INotifier
{
    internal const string Osascript = "/usr/bin/osascript";

    public string Kind { get { return "osascript"; } }
    /// <summary>
    /// -1 always, since there is no setting to read here.
    /// </summary>
    public int Setting { get { return -1; } }
    public string? LastError { get; private set; }

    public bool TryInit(string iconPath) { return File.Exists(Osascript); }

    // Arguments, deliberately not an interpolated string: the AppleScript source is a
    // constant and the two values ride in as argv, so no server-supplied byte can reach
    // the script grammar.
    internal static string[] Args(string title, string text)
    {
        // The script reads item 1 and item 2 of argv, so the title and text must stay last and in
        // this order.
        return new string[]
        {
            "-e", "on run argv",
            "-e", "display notification (item 2 of argv) with title (item 1 of argv)",
            "-e", "end run",
            Clean(title), Clean(text),
        };
    }

    // Line breaks and tabs become spaces; other control characters are dropped.
    internal static string Clean(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder sb = new StringBuilder(s.Length);
        // Each line-break character is replaced on its own, so "a\r\nb" becomes "a" plus two
        // spaces plus "b".
        foreach (char c in s) { if (c == '\n' || c == '\r' || c == '\t') sb.Append(' '); else if (c >= 0x20) sb.Append(c); }
        return sb.ToString();
    }

    public bool Show(string title, string text, string launch, Action? clicked)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(Osascript)
            {
                UseShellExecute = false, CreateNoWindow = true,
            };
            foreach (string a in Args(title, text)) psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi)!)
            {
                if (p == null) { LastError = "osascript did not start"; return false; }
                if (!p.WaitForExit(10000))
                {
                    // A run still going after ten seconds is killed so no stray osascript process
                    // is left behind.
                    try { p.Kill(); } catch { }
                    LastError = "osascript timeout";
                    return false;
                }
                if (p.ExitCode != 0) { LastError = "osascript exit " + p.ExitCode; return false; }
                return true;
            }
        }
        catch (Exception e) { LastError = e.GetType().Name + ": " + e.Message; return false; }
    }

    public void Clear() { }
}
