/*
 * Remembers which inventory batches of a snapshot the server confirmed, and under which digest, so
 * a run that restarts on the same snapshot does not resend an unchanged batch. Begin keeps only
 * the confirmations of the same snapshot that the server still holds; with a file path the record
 * is kept on disk between runs, one "seq digest" line under the snapshot id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra.App.Services.Harvest;

public sealed class HarvestResume
{
    private readonly string? _path;
    private string _snap = "";
    private readonly Dictionary<int, string> _confirmed = new();

    public HarvestResume(string? path) { _path = path; }

    public static string Digest(string itemsJson) =>
        HarvestScanner.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(itemsJson ?? "")));

    public void Begin(string snapshotId, ISet<int> held)
    {
        _confirmed.Clear();
        _snap = snapshotId ?? "";
        if (_path == null) return;
        try
        {
            if (!File.Exists(_path)) return;
            var lines = File.ReadAllLines(_path);
            if (lines.Length == 0 || lines[0] != _snap) return;
            foreach (var l in lines.Skip(1))
            {
                var p = l.Split(' ');
                if (p.Length == 2 && int.TryParse(p[0], out int seq) && held.Contains(seq)) _confirmed[seq] = p[1];
            }
        }
        catch { _confirmed.Clear(); }
    }

    public bool Confirmed(int seq, string digest) =>
        _confirmed.TryGetValue(seq, out var d) && d == digest;

    public void Confirm(int seq, string digest) { _confirmed[seq] = digest; Save(); }

    public void Forget(int seq) { if (_confirmed.Remove(seq)) Save(); }

    public void Clear()
    {
        _confirmed.Clear();
        if (_path == null) return;
        try { File.Delete(_path); } catch { }
    }

    private void Save()
    {
        if (_path == null) return;
        try
        {
            var sb = new StringBuilder(_snap).Append('\n');
            foreach (var kv in _confirmed.OrderBy(k => k.Key)) sb.Append(kv.Key).Append(' ').Append(kv.Value).Append('\n');
            File.WriteAllText(_path, sb.ToString());
        }
        catch { }
    }
}
