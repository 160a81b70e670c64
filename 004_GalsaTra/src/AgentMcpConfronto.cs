/*
 * Builds a read-only JSON report that compares a stored file version with the live file.
 * VersioneTesto pulls the stored version's text through a caller-supplied fetch callback, follows
 * the server's slice hints and joins the slices before any line split. Rapporto takes that text,
 * with its sha256, size and kept date, together with the raw live-file answer. It decides identity
 * from the two hashes and, only when they differ and both sides are small NUL-free text, splits
 * both with Righe and calls Unificato. Unificato trims the common ends and lets Tratto, which
 * recurses on Ancore anchors, build an ordered op list that it then groups into capped hunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra;

internal static class AgentMcpConfronto
{
    /// <summary>
    /// DIFF_CONTEXT is the count of unchanged lines shown on each side of a change, and twice it is
    /// the widest unchanged gap that still merges two changes into one hunk.
    /// </summary>
    internal const int DIFF_MAX_OUT_LINES = 300;
    internal const int DIFF_CONTEXT = 3;
    /// <summary>
    /// Longer lines are cut by Taglia only in the printed text; the added and removed counts are
    /// unaffected.
    /// </summary>
    internal const int DIFF_MAX_LINE_CHARS = 400;
    /// <summary>
    /// This is the largest na*nb handled by exact LCS; the direction table takes (na+1)*(nb+1)
    /// bytes, so it stays near 4 MB.
    /// </summary>
    internal const long DIFF_MAX_CELLS = 4000000;
    /// <summary>
    /// This equals 4 MiB, checked against the live file's byte length and the stored text's char
    /// length.
    /// </summary>
    internal const int MAX_BYTES = 4194304;
    /// <summary>
    /// This caps the rounds of the fetch loop, and each round may call fetch twice.
    /// </summary>
    internal const int VERSION_MAX_PARTS = 40;
    /// <summary>
    /// This caps Tratto's recursion on anchors; a stretch still too large at this depth goes out as
    /// one removed and one added block.
    /// </summary>
    internal const int DIFF_MAX_DEPTH = 48;

    // Splits TEXT into lines: split on '\n', drop a trailing '\r' no matter its line ending
    // (CRLF and LF compare alike). A trailing newline never becomes an extra empty line.
    private static string[] Righe(string? s)
    {
        if (s == null || s.Length == 0) return new string[0];
        // Example: "a\r\nb\r\n" splits into ["a\r","b\r",""], the empty last piece is dropped, and
        // the result is ["a","b"]; "a\n\n" keeps one empty line, giving ["a",""].
        var r = s.Split('\n');
        var n = r.Length;
        if (n > 0 && r[n - 1] == "") n--; // the newline at the end does not start a new line
        var outp = new string[n];
        for (var i = 0; i < n; i++)
        {
            var l = r[i];
            outp[i] = l.Length > 0 && l[l.Length - 1] == '\r' ? l.Substring(0, l.Length - 1) : l;
        }

        return outp;
    }

    /// <summary>
    /// Returns 64 lowercase hex chars, the same form as the server hashes after ToLowerInvariant,
    /// so plain string equality compares them.
    /// </summary>
    private static string Sha(byte[] b)
    {
        using (var h = SHA256.Create())
        {
            var x = h.ComputeHash(b);
            var sb = new StringBuilder();
            foreach (var c in x) sb.Append(c.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Example: a 450-char line becomes its first 400 chars followed by " ...[+50 chars]".
    /// </summary>
    private static string Taglia(string l) =>
        l.Length <= DIFF_MAX_LINE_CHARS ? l : l.Substring(0, DIFF_MAX_LINE_CHARS) + " ...[+" + (l.Length - DIFF_MAX_LINE_CHARS) + " chars]";

    // One mismatching stretch between A[a0,a1) and B[b0,b1). Small stretches go through an
    // exact LCS; a large one is anchored on the lines that appear once on each side and, when
    // there are none (a whole section rewritten), goes out as a flagged block.
    private static void Tratto(
        string[] a, int a0, int a1, string[] b, int b0, int b1,
        List<KeyValuePair<char, int>> ops, ref bool approx, int prof)
    {
        // trim the common prefix and suffix of the stretch: that is most edits
        while (a0 < a1 && b0 < b1 && a[a0] == b[b0]) { ops.Add(new KeyValuePair<char, int>(' ', a0)); a0++; b0++; }
        // The common suffix is only counted here and emitted at the very end, so ops stay in order
        // of position.
        var suf = 0;
        while (a1 - suf > a0 && b1 - suf > b0 && a[a1 - 1 - suf] == b[b1 - 1 - suf]) suf++;
        var na = a1 - suf - a0;
        var nb = b1 - suf - b0;
        // When one side of the middle is empty the change is a pure removal or addition, and
        // removals always come before additions.
        if (na == 0 || nb == 0)
        {
            for (var i = 0; i < na; i++) ops.Add(new KeyValuePair<char, int>('-', a0 + i));
            for (var i = 0; i < nb; i++) ops.Add(new KeyValuePair<char, int>('+', b0 + i));
        }
        else if ((long) na * nb <= DIFF_MAX_CELLS)
        {
            // Cell (i,j) sits at i*(nb+1)+j; the long arithmetic keeps that index from overflowing
            // int.
            var dir = new byte[((long) (na + 1)) * (nb + 1)]; // 1 match, 2 removed, 3 added
            int[] cur = new int[nb + 1], nxt = new int[nb + 1];
            // The rows run backwards: cur holds row i+1, and nxt[j] becomes the LCS length of
            // a[i..] against b[j..] within the stretch.
            for (var i = na - 1; i >= 0; i--)
            {
                for (var j = nb - 1; j >= 0; j--)
                {
                    if (a[a0 + i] == b[b0 + j]) { nxt[j] = cur[j + 1] + 1; dir[(long) i * (nb + 1) + j] = 1; }
                    else if (cur[j] >= nxt[j + 1]) { nxt[j] = cur[j]; dir[(long) i * (nb + 1) + j] = 2; }
                    else { nxt[j] = nxt[j + 1]; dir[(long) i * (nb + 1) + j] = 3; }
                }

                // Swapping reuses the two rows; zeroing nxt keeps its last cell, the empty-suffix
                // base case, at 0.
                var tmp = cur; cur = nxt; nxt = tmp;
                for (var j = 0; j <= nb; j++) nxt[j] = 0;
            }

            // This walks forward from (0,0) along the stored directions. Example: a=[x,y] and
            // b=[y,z] give -x, then y kept, then +z from the trailing loop.
            int ia = 0, ib = 0;
            while (ia < na && ib < nb)
            {
                var d = dir[(long) ia * (nb + 1) + ib];
                if (d == 1) { ops.Add(new KeyValuePair<char, int>(' ', a0 + ia)); ia++; ib++; }
                else if (d == 2) { ops.Add(new KeyValuePair<char, int>('-', a0 + ia)); ia++; }
                else { ops.Add(new KeyValuePair<char, int>('+', b0 + ib)); ib++; }
            }

            // Whatever is left once one side is used up is all removed or all added.
            while (ia < na) { ops.Add(new KeyValuePair<char, int>('-', a0 + ia)); ia++; }
            while (ib < nb) { ops.Add(new KeyValuePair<char, int>('+', b0 + ib)); ib++; }
        }
        else
        {
            // This branch is reached only above DIFF_MAX_CELLS; an empty anchor list is treated
            // the same as null.
            var ancore = prof < DIFF_MAX_DEPTH ? Ancore(a, a0, a0 + na, b, b0, b0 + nb) : null;
            if (ancore == null || ancore.Count == 0)
            {
                approx = true;
                for (var i = 0; i < na; i++) ops.Add(new KeyValuePair<char, int>('-', a0 + i));
                for (var i = 0; i < nb; i++) ops.Add(new KeyValuePair<char, int>('+', b0 + i));
            }
            else
            {
                // Anchors rise strictly in both A and B, so every gap passed to the recursion is a
                // valid, possibly empty, pair of ranges.
                int pa = a0, pb = b0;
                foreach (var p in ancore)
                {
                    Tratto(a, pa, p.Key, b, pb, p.Value, ops, ref approx, prof + 1);
                    // An anchor line is equal on both sides, so it is emitted as kept, using its A
                    // index.
                    ops.Add(new KeyValuePair<char, int>(' ', p.Key));
                    pa = p.Key + 1; pb = p.Value + 1;
                }

                // This handles the gap after the last anchor, up to the end of the middle, which
                // excludes the suffix trimmed earlier.
                Tratto(a, pa, a0 + na, b, pb, b0 + nb, ops, ref approx, prof + 1);
            }
        }

        // These are the suffix lines counted at the start, emitted with their A indices.
        for (var i = 0; i < suf; i++) ops.Add(new KeyValuePair<char, int>(' ', a1 - suf + i));
    }

    // anchors: lines with exactly one occurrence on EACH side inside [a0,a1) x [b0,b1), kept
    // in the A order and LIS-filtered on the B positions. Both sides map one by one, so the
    // dictionary key join can never cross two different lines.
    private static List<KeyValuePair<int, int>>? Ancore(string[] a, int a0, int a1, string[] b, int b0, int b1)
    {
        // ca counts each line's occurrences in the A range, and ia records the last index where it
        // appears.
        var ca = new Dictionary<string, int>(StringComparer.Ordinal);
        var ia = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = a0; i < a1; i++)
        {
            ca.TryGetValue(a[i], out var v);
            ca[a[i]] = v + 1;
            ia[a[i]] = i;
        }

        var cb = new Dictionary<string, int>(StringComparer.Ordinal);
        var ib = new Dictionary<string, int>(StringComparer.Ordinal);
        // For a line that occurs once in B, ib holds its only index, which is the index each pair
        // uses.
        for (var i = b0; i < b1; i++)
        {
            cb.TryGetValue(b[i], out var v);
            cb[b[i]] = v + 1;
            ib[b[i]] = i;
        }

        var pairs = new List<KeyValuePair<int, int>>();
        for (var i = a0; i < a1; i++)
        {
            // Only a line that occurs exactly once on each side becomes a pair, so its B index is
            // unambiguous.
            if (ca.TryGetValue(a[i], out var ua) && ua == 1 && cb.TryGetValue(a[i], out var ub) && ub == 1)
                pairs.Add(new KeyValuePair<int, int>(i, ib[a[i]]));
        }

        // An empty list is returned, not null; Tratto handles both the same way.
        if (pairs.Count == 0) return pairs;

        // longest increasing subsequence on B (patience with binary search + predecessors)
        var tails = new List<int>();
        var prev = new int[pairs.Count];
        // tails[k] is the pair ending the smallest B value among increasing runs of length k+1.
        // Example: B values 5,2,3,9 leave tails holding 2,3,9, and following prev back from 9
        // gives 2,3,9.
        for (var i = 0; i < pairs.Count; i++)
        {
            var v = pairs[i].Value;
            int lo = 0, hi = tails.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                // The B values are distinct, so the strict less-than gives a strictly increasing
                // run with no ties to break.
                if (pairs[tails[mid]].Value < v) lo = mid + 1; else hi = mid;
            }

            prev[i] = lo > 0 ? tails[lo - 1] : -1;
            if (lo == tails.Count) tails.Add(i); else tails[lo] = i;
        }

        var res = new List<KeyValuePair<int, int>>();
        // The chain is read from the last tail back through prev, then reversed into A order.
        var k = tails.Count > 0 ? tails[tails.Count - 1] : -1;
        while (k >= 0)
        {
            res.Add(pairs[k]);
            k = prev[k];
        }

        res.Reverse();
        return res;
    }

    // The unified diff of two line arrays, starting with the two header labels. The output
    // is capped at DIFF_MAX_OUT_LINES lines (header labels included): past that the lines
    // are left out and "tagliato" becomes true. Stretches too large to split even on unique
    // lines go out as one removed block + one added block and "approx" becomes true.
    internal static string? Unificato(string[] a, string[] b, string etA, string etB, out int aggiunte, out int tolte, out int blocchi, out bool tagliato, out bool approx, out int righeTotali)
    {
        aggiunte = tolte = blocchi = righeTotali = 0;
        tagliato = approx = false;
        // The whole arrays' common prefix is trimmed first. The suffix bound of na-pre and nb-pre
        // keeps the suffix from overlapping the prefix.
        int na = a.Length, nb = b.Length, pre = 0;
        while (pre < na && pre < nb && a[pre] == b[pre]) pre++;
        int suf = 0;
        while (suf < na - pre && suf < nb - pre && a[na - 1 - suf] == b[nb - 1 - suf]) suf++;
        var ops = new List<KeyValuePair<char, int>>();
        // Each op is a kind, ' ', '-' or '+', plus an index. That index points into a for ' ' and
        // '-' and into b for '+'.
        for (var i = 0; i < pre; i++) ops.Add(new KeyValuePair<char, int>(' ', i));
        Tratto(a, pre, na - suf, b, pre, nb - suf, ops, ref approx, 0);
        for (var i = 0; i < suf; i++) ops.Add(new KeyValuePair<char, int>(' ', na - suf + i));
        var d = new StringBuilder();
        d.Append("--- ").Append(etA).Append('\n').Append("+++ ").Append(etB).Append('\n');
        var written = 2; // the two header lines count against the cap
        var n = ops.Count;
        // oldN[i] and newN[i] count the old and new lines before op i, which gives each hunk's
        // 1-based start line.
        int[] oldN = new int[n + 1], newN = new int[n + 1];
        int on = 0, nn = 0;
        for (var i = 0; i < n; i++)
        {
            oldN[i] = on; newN[i] = nn;
            var op = ops[i].Key;
            if (op != '+') on++;
            if (op != '-') nn++;
        }

        oldN[n] = on; newN[n] = nn;
        var k = 0;
        while (k < n)
        {
            if (ops[k].Key == ' ') { k++; continue; }

            // A hunk opens at the first change, backed up by up to DIFF_CONTEXT kept lines.
            var start = Math.Max(0, k - DIFF_CONTEXT);
            var end = k;
            while (end < n)
            {
                if (ops[end].Key != ' ') { end++; continue; }

                var j = end;
                while (j < n && ops[j].Key == ' ' && j - end < 2 * DIFF_CONTEXT) j++;
                if (j >= n || ops[j].Key == ' ' || j - end > 2 * DIFF_CONTEXT) break;
                end = j;
            }

            // Trailing context is added after the last change, up to DIFF_CONTEXT lines.
            end = Math.Min(n, end + DIFF_CONTEXT);
            int cA = 0, cB = 0;
            for (var i = start; i < end; i++) { var op = ops[i].Key; if (op != '+') cA++; if (op != '-') cB++; }
            blocchi++;
            // This forms the header from the start positions and line counts on each side, for
            // example "@@ -5,7 +5,8 @@".
            var head = "@@ -" + (oldN[start] + 1) + "," + cA + " +" + (newN[start] + 1) + "," + cB + " @@";
            // righeTotali counts every hunk line, its header included, even past the cap, so the
            // report can give the full size.
            righeTotali += 1 + (end - start);
            // every output line counts against the cap, the hunk header included
            if (written < DIFF_MAX_OUT_LINES)
            {
                d.Append(head).Append('\n');
                written++;
            }
            else
                tagliato = true;

            for (var i = start; i < end; i++)
            {
                var op = ops[i].Key;
                var line = op == '+' ? b[ops[i].Value] : a[ops[i].Value];
                // Added and removed counts cover every hunk line, printed or not, so they are
                // totals.
                if (op == '+') aggiunte++;
                else if (op == '-') tolte++;
                if (written < DIFF_MAX_OUT_LINES)
                {
                    d.Append(op).Append(Taglia(line)).Append('\n');
                    written++;
                }
                else
                    tagliato = true;
            }

            // The next search starts after this hunk's trailing context. With gaps over 6 merged
            // away, hunks never overlap.
            k = end;
        }

        return d.ToString();
    }

    // The stored version fetched slice by slice: its text, its sha256, its full size, its
    // kept date. A version that does not fit in one answer is read again with the line range
    // the server proposes, and the slices are joined BEFORE anything is split into lines.
    // Returns the text, or null with the reason in err.
    internal static string? VersioneTesto(Func<int, int, KeyValuePair<bool, string>> fetch, out string sha, out long total, out string kept, out string err)
    {
        // An empty sha marks the first answer as not yet read; sha, total and kept come from that
        // first answer.
        sha = "";
        total = -1;
        kept = "";
        err = null;
        var parti = new List<string>();
        // linea is the 1-based line where the next request starts.
        var linea = 1;
        int giri = 0;
        for (;;)
        {
            if (++giri > VERSION_MAX_PARTS)
            {
                err = "the stored version needs more than " + VERSION_MAX_PARTS + " slices of the server's per-answer cap: too large to compare here. Save it with file_versions local_path and compare with compare_file local_path.";
                return null;
            }

            // Each round first asks from linea with 0 as the end line. The callback returns a
            // success flag and the raw answer body.
            var pZero = fetch(linea, 0);
            var rZero = pZero.Value ?? "";
            // An answer counts as good only if the flag is true and the body holds the literal
            // "ok":true.
            if (!pZero.Key || rZero.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
            {
                // the server's own refusal (no versions on this account, an id from another
                // account, a bad path): returned the same way the other tools return theirs
                err = rZero;
                return null;
            }

            var qZero = MiniJson.ParseObject(rZero);
            // The fields are read from the "data" object when present, otherwise from the top
            // level.
            var o = MiniJson.Obj(qZero, "data") ?? qZero;
            if (o == null) { err = "the server's answer for the version could not be read"; return null; }
            if (sha == "")
            {
                sha = MiniJson.Str(o, "sha256").ToLowerInvariant();
                total = MiniJson.Num(o, "total_size", -1);
                kept = MiniJson.Str(o, "kept_utc");
            }

            if (o.TryGetValue("content_omitted", out var omitted) && omitted is bool ob && ob)
            {
                // bigger than one answer: the note carries the slice that fits, asked for back
                var m = Regex.Match(MiniJson.Str(o, "note_omitted"), @"start_line\D{0,4}(\d+)\D{1,30}end_line\D{0,4}(\d+)");
                // The note must name a start_line equal to linea and an end_line not below it. For
                // example, start_line 41 with end_line 120 is accepted only when linea is 41.
                if (!m.Success || !int.TryParse(m.Groups[1].Value, out var sFrom) || !int.TryParse(m.Groups[2].Value, out var sTo) || sFrom != linea || sTo < linea)
                {
                    err = "the server did not say which slice of this version fits in one answer";
                    return null;
                }

                // This asks again for exactly that range; if that answer is omitted as well, the
                // whole fetch fails.
                var pSlice = fetch(linea, sTo);
                var rSlice = pSlice.Value ?? "";
                if (!pSlice.Key || rSlice.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    err = rSlice;
                    return null;
                }

                var qSlice = MiniJson.ParseObject(rSlice);
                o = MiniJson.Obj(qSlice, "data") ?? qSlice;
                if (o == null || (o.TryGetValue("content_omitted", out var omittedSlice) && omittedSlice is bool obs && obs))
                {
                    err = "even the slice the server proposed did not fit in one answer";
                    return null;
                }
            }

            var b64 = MiniJson.Str(o, "content_b64");
            string txt;
            if (b64 != "")
            {
                // content_b64 is preferred over content and is decoded leniently, so invalid byte
                // sequences become replacement characters instead of failing.
                try { txt = new UTF8Encoding(false).GetString(Convert.FromBase64String(b64)); }
                catch { err = "content_b64 of the version is not valid base64"; return null; }
            }
            else
                txt = MiniJson.Str(o, "content");

            parti.Add(txt);
            var hasMore = o.TryGetValue("has_more_after", out var mo) && mo is bool mb && mb;
            var endLine = MiniJson.Num(o, "end_line", -1);
            // The loop stops at the first answer without has_more_after; otherwise end_line must
            // reach at least linea before the next start is set past it.
            if (!hasMore) break;
            if (endLine < linea) { err = "the server's slice did not advance"; return null; }
            linea = (int) endLine + 1;
        }

        // Consecutive slices are joined with a single "\n", and only afterwards does Righe split
        // the text into lines.
        return string.Join("\n", parti.ToArray());
    }

    // The compare report: the live file as the server returned it (content_b64, sha256,
    // size) against the text of a stored version. Both texts are split into lines the same
    // way, then diffed.
    internal static string Rapporto(string remotePath, string version, string vivo, string? vTesto, string vSha, long vSize, string kept)
    {
        // vivo is the raw JSON answer for the live file.
        var qf = MiniJson.ParseObject(vivo ?? "");
        var o = MiniJson.Obj(qf, "data") ?? qf;
        var b64vivo = MiniJson.Str(o, "content_b64");
        byte[]? fb;
        // An empty content_b64 yields zero bytes, an empty file, while invalid base64 yields the
        // compare_failed answer.
        try { fb = b64vivo == "" ? new byte[0] : Convert.FromBase64String(b64vivo); }
        catch { fb = null; }
        if (fb == null) return "{\"ok\":false,\"error\":\"compare_failed\",\"reason\":" + MiniJson.Q("the live file could not be decoded (content_b64)") + "}";
        var vivoSha = MiniJson.Str(o, "sha256").ToLowerInvariant();
        // The server's hash is preferred; only when it is missing is one computed from the decoded
        // bytes.
        if (vivoSha == "") vivoSha = Sha(fb);
        var vivoSize = MiniJson.Num(o, "size", fb.Length);
        // Because && binds tighter than ||, the flag is set either by a true "redacted" field in
        // the live answer or by the placeholder marker found in the stored text.
        bool vivoOscurato = o != null && o.TryGetValue("redacted", out var rv) && rv is bool rb && rb || (vTesto ?? "").IndexOf("__GALSATRA_SECRET_", StringComparison.Ordinal) >= 0;
        // If either hash is empty, identical is false and a diff is attempted.
        bool identici = vSha != "" && vivoSha != "" && vSha == vivoSha;
        var jb = new StringBuilder("{\"ok\":true,\"op\":\"COMPARE_VERSION\"");
        jb.Append(",\"remote_path\":").Append(MiniJson.Q(remotePath)).Append(",\"version\":").Append(MiniJson.Q(version));
        if (kept != "") jb.Append(",\"version_kept_utc\":").Append(MiniJson.Q(kept));
        jb.Append(",\"identical\":").Append(identici ? "true" : "false");
        jb.Append(",\"live\":{\"size\":").Append(vivoSize).Append(",\"sha256\":").Append(MiniJson.Q(vivoSha)).Append("}");
        jb.Append(",\"stored_version\":{\"size\":").Append(vSize).Append(",\"sha256\":").Append(MiniJson.Q(vSha)).Append("}");
        if (!identici)
        {
            // Each side up to 4MB is diffed in one go; beyond that only the sha256 comparison
            // says it. A NUL byte in either side = binary, sha256 and size still shown.
            string? motivoNoDiff = null;
            // The live side is measured in bytes and the stored side in chars.
            if (fb.Length > MAX_BYTES || (vTesto ?? "").Length > MAX_BYTES)
                motivoNoDiff = "not computed: one side is over 4MB. The sha256 comparison above is still exact.";
            else if (Array.IndexOf(fb, (byte) 0) >= 0 || (vTesto ?? "").IndexOf('\0') >= 0)
                motivoNoDiff = "not computed: the content is binary (it contains NUL bytes). The sha256 comparison above is still exact.";
            string? vivoTesto = null;
            if (motivoNoDiff == null)
            {
                // Live bytes are decoded strictly, so any invalid sequence throws and the diff is
                // skipped; stored text was decoded leniently in VersioneTesto.
                try { vivoTesto = new UTF8Encoding(false, true).GetString(fb); }
                catch { motivoNoDiff = "not computed: the live file is not valid UTF-8. The sha256 comparison above is still exact."; }
            }

            if (motivoNoDiff != null)
                jb.Append(",\"diff\":").Append(MiniJson.Q(motivoNoDiff));
            else
            {
                // The stored version is the "from" side and the live file the "to" side, so '+'
                // lines exist only in the live file.
                var dif = Unificato(Righe(vTesto), Righe(vivoTesto), "stored version " + version, "live " + remotePath, out var agg, out var tol, out var blk, out var taglio, out var approx, out var righeTot);
                jb.Append(",\"diff\":{\"format\":\"unified\",\"from\":\"stored version\",\"to\":\"live file\",\"lines_added\":").Append(agg).Append(",\"lines_removed\":").Append(tol).Append(",\"hunks\":").Append(blk);
                // The hashes differed, yet after Righe's normalisation no line was added or
                // removed.
                if (blk == 0)
                    jb.Append(",\"note\":").Append(MiniJson.Q("the two have the SAME lines once line endings are normalised: the bytes differ in the line endings (CRLF vs LF) or in a trailing newline."));
                // a changed region too large for a minimal diff, with no line that appears once
                // on each side to split it on, is shown as one block removed + one added
                if (approx) jb.Append(",\"approx\":true,\"approx_note\":").Append(MiniJson.Q("a changed region was too large for a minimal diff here and had no line that appears once on each side to split it on: that region is shown as one block removed and added (the rest of the diff is exact)."));
                // diff_lines_total adds 2 for the two header labels, which righeTotali leaves out.
                if (taglio) jb.Append(",\"diff_truncated\":true,\"diff_lines_total\":").Append(righeTot + 2).Append(",\"max_lines\":").Append(DIFF_MAX_OUT_LINES);
                jb.Append(",\"text\":").Append(MiniJson.Q(dif)).Append("}");
            }
        }

        if (vivoOscurato) jb.Append(",\"redacted\":true,\"redacted_note\":").Append(MiniJson.Q("This file holds secret values: GalsaTra delivered both sides with placeholders instead of the values, the same placeholder for the same value, so the diff never shows a secret and an unchanged secret is not a difference. identical compares the REAL sha256 of both."));
        // This note is always added, whether or not a diff was computed.
        jb.Append(",\"note\":").Append(MiniJson.Q("Read-only: nothing was changed. To put this version back use restore_version (path + version); to keep it on disk, file_versions with local_path."));
        jb.Append("}");
        return jb.ToString();
    }
}
