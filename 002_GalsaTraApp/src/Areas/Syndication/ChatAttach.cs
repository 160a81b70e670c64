/*
 * Checks picked files against server limits before upload, and checks and names downloaded files.
 * BaseName feeds the other helpers: RefusedExtension reads extensions from it, Add uses it as the
 * display name while building the pick list, and Check runs the limits again over the whole list
 * before sending. Sha256Hex and ShaMatches compare a download with the hashes from the attachment
 * and the header, and SafeFileName turns a host name into one Windows accepts. An empty string
 * always means no problem, and null limits become a new ChatModel.Limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra.App.Areas.Syndication;

/// <summary>
/// Filenames and paths, measured the same way the server measures them.
///
/// Extensions are refused <b>case-insensitively</b>, and the total counted is the sum of the file sizes.
/// </summary>
public static class ChatAttach
{
    /// <summary>
    /// Cuts at the last slash or backslash, whichever comes later: "C:\\a\\b.txt" gives "b.txt",
    /// and "dir/" gives "".
    /// </summary>
    public static string BaseName(string p)
    {
        p ??= "";
        var s = Math.Max(p.LastIndexOf('/'), p.LastIndexOf('\\'));
        return s < 0 ? p : p[(s + 1)..];
    }

    /// <summary>The refused extension the name carries, or "".</summary>
    public static string RefusedExtension(string name, ChatModel.Limits? l)
    {
        l ??= new ChatModel.Limits();
        // Every extension counts, from the last one back, case-insensitive: "shell.PHP" is refused.
        var fs = BaseName(name ?? "").Trim().TrimEnd('.', ' ').Split('.');
        // Stops at index 1, so the part before the first dot is never treated as an extension:
        // "php" alone passes, while ".htaccess" is checked as "htaccess".
        for (var i = fs.Length - 1; i >= 1; i--)
        {
            var e = fs[i].Trim().ToLowerInvariant();
            if (e.Length > 0 && l.Refused.Contains(e)) return e;
        }
        return "";
    }

    /// <summary>Adds paths (a file, a drop group, a paste) to <paramref name="chosen"/>, capped.
    /// Returns the reasons files were skipped, or "".
    /// <paramref name="sizeOf"/> returns the size on disk, negative if it cannot be read.</summary>
    public static string Add(List<ChatModel.Pick> chosen, IList<string> paths, Func<string, long> sizeOf, ChatModel.Limits? l)
    {
        l ??= new ChatModel.Limits();
        var skipped = new List<string>();
        var capped = false;
        long sum = 0;
        // The running sum starts from files already chosen, so project space used by earlier picks
        // counts against new ones.
        foreach (var c in chosen) sum += c.Size;
        foreach (var raw in paths ?? [])
        {
            if (string.IsNullOrEmpty(raw)) continue;
            var dup = false;
            foreach (var c in chosen)
                if (string.Equals(c.Path, raw, StringComparison.OrdinalIgnoreCase)) dup = true;
            if (dup) continue; // the same file twice: nothing changes
            var name = BaseName(raw);
            // Once the cap is reached, every later path is skipped too, but only one TooMany
            // message is added, at the front.
            if (chosen.Count >= l.MaxFiles) { capped = true; continue; }
            var ext = RefusedExtension(name, l);
            if (ext.Length > 0) { skipped.Add(ChatText.RefusedType(name, ext)); continue; }
            long size;
            // A sizeOf that throws is treated like one that returns a negative size, so the file
            // is reported as unreadable.
            try { size = sizeOf(raw); } catch { size = -1; }
            if (size < 0) { skipped.Add(ChatText.Unreadable(name)); continue; }
            if (size == 0) { skipped.Add(ChatText.EmptyFile(name)); continue; }
            if (size > l.FileBytes) { skipped.Add(ChatText.TooLarge(name, size, l.FileBytes)); continue; }
            // A negative used count is taken as zero. With ProjectBytes 100 and 60 used, 40 is
            // left; if 30 is already chosen, a 15-byte file makes 45 and is skipped.
            var left = l.ProjectBytes - Math.Max(0L, l.ProjectUsedBytes);
            if (sum + size > left) { skipped.Add(ChatText.ProjectFull(l.ProjectBytes)); continue; }
            chosen.Add(new ChatModel.Pick { Path = raw, Name = name, Size = size });
            sum += size;
        }
        if (capped) skipped.Insert(0, ChatText.TooMany(l.MaxFiles));
        if (skipped.Count == 0) return "";
        // Show the first two problems, then how many more there are.
        var shown = skipped[0];
        if (skipped.Count > 1) shown += " " + skipped[1];
        // Five problems show the first two followed by "(and 3 more)".
        if (skipped.Count > 2) shown += " (and " + (skipped.Count - 2).ToString(CultureInfo.InvariantCulture) + " more)";
        return shown;
    }

    /// <summary>The first reason the chosen files cannot be sent, or "".</summary>
    public static string Check(List<ChatModel.Pick>? chosen, ChatModel.Limits? l)
    {
        l ??= new ChatModel.Limits();
        if (chosen == null || chosen.Count == 0) return "";
        // Runs the limits again over the whole list and returns only the first failure in list
        // order; empty and unreadable files are not checked here.
        if (chosen.Count > l.MaxFiles) return ChatText.TooMany(l.MaxFiles);
        long sum = 0;
        foreach (var c in chosen)
        {
            var ext = RefusedExtension(c.Name, l);
            if (ext.Length > 0) return ChatText.RefusedType(c.Name, ext);
            if (c.Size > l.FileBytes) return ChatText.TooLarge(c.Name, c.Size, l.FileBytes);
            sum += c.Size;
        }
        if (sum > l.ProjectBytes - Math.Max(0L, l.ProjectUsedBytes)) return ChatText.ProjectFull(l.ProjectBytes);
        return "";
    }

    /// <summary>The lowercase hex SHA-256 of a file's bytes.</summary>
    public static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        // A null array hashes as empty input instead of throwing.
        var h = sha.ComputeHash(data ?? []);
        var sb = new StringBuilder(h.Length * 2);
        foreach (var b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>True when a downloaded file is the one the host described, so it is safe to save.</summary>
    public static bool ShaMatches(ChatModel.Attachment? a, byte[] data, string? headerSha)
    {
        if (a == null || data == null) return false;
        var mine = Sha256Hex(data);
        // Each check runs only when its hash is present, and hex case is ignored; with neither
        // hash given, any bytes match.
        if (a.Sha256.Length > 0 && !string.Equals(a.Sha256, mine, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrEmpty(headerSha) && !string.Equals(headerSha.Trim(), mine, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    private static readonly char[] Bad = ['"', '<', '>', '|', ':', '*', '?', '\\', '/'];

    /// <summary>A host name stripped of path pieces and characters Windows refuses in a filename.</summary>
    public static string SafeFileName(string? name)
    {
        var s = BaseName(name ?? "").Trim();
        var sb = new StringBuilder(s.Length);
        // Control characters below space are replaced with '_' along with the listed characters.
        foreach (var c in s) sb.Append(Array.IndexOf(Bad, c) >= 0 || c < ' ' ? '_' : c);
        // Trailing dots and spaces are dropped, so "..\\rep:ort?.txt." becomes "rep_ort_.txt", and
        // a name left empty becomes "attachment".
        var o = sb.ToString().Trim().TrimEnd('.', ' ');
        return o.Length > 0 ? o : "attachment";
    }
}
