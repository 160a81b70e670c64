/*
 * STAND-IN, not the real service. Carries out one /agent/ftp/exec.php operation on the FTP server
 * a project's stored credentials name, with FluentFTP: paths are taken below the credential's
 * root and may not climb out of it. Each call logs in, does its work and logs out; a refused login
 * or an unreachable server answers 502 with ERR_FTP_LOGIN / ERR_FTP_CONNECT. PATCH / PATCH_BATCH
 * edit files in place (FtpEdits), MOVE_BATCH renames (destination folders made), and the delete
 * walk of /agent/ftp/delete.php removes whole trees; the batch reads take a path or {path}, and
 * RETR_BATCH reads a folder (a path ending in "/") as every file below it, and a {path, start_line,
 * end_line} by lines (Slice). In an agent session (its baselines: the sha256 of each file it read
 * whole or by lines, stat'ed with sha256, or wrote) a write that replaces, moves over or deletes an
 * existing file needs that file's baseline or an if_match, at the sha256 the file has now (Unsafe:
 * BASELINE_REQUIRED, STALE_CONTEXT); a new file needs nothing.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using FluentFTP;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class FtpWork
    {
        /// <summary>An FTP client for the project's stored credential, not yet connected.</summary>
        internal static FtpClient Client(JsonObject cred)
        {
            var ftp = new FtpClient(Str(cred, "host"), Str(cred, "user"), Str(cred, "password"), (int)Num(cred, "port", 21));
            ftp.Config.ConnectTimeout = 10000;
            ftp.Config.ReadTimeout = 30000;
            ftp.Config.DataConnectionType = FtpDataConnectionType.AutoPassive;
            return ftp;
        }

        internal static Reply Run(JsonObject cred, string op, JsonObject body, JsonObject baselines = null)
        {
            string root = "/" + Str(cred, "root").Trim('/');
            using var ftp = Client(cred);
            try { ftp.Connect(); }
            catch (FluentFTP.Exceptions.FtpAuthenticationException ex) { return Err(502, "ERR_FTP_LOGIN", "the FTP server refused the login: " + ex.Message); }
            catch (Exception ex) { return Err(502, "ERR_FTP_CONNECT", "could not reach the FTP server: " + ex.Message); }
            try
            {
                string P(string rel)
                {
                    var parts = new List<string>();
                    foreach (var seg in (rel ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (seg == ".") continue;
                        if (seg == "..") throw new ArgumentException("the path climbs out of the project's root");
                        parts.Add(seg);
                    }
                    return (root == "/" ? "" : root) + "/" + string.Join("/", parts);
                }
                string path = Str(body, "path");
                switch (op)
                {
                    case "LIST":
                    {
                        var names = new JsonArray();
                        foreach (var it in ftp.GetListing(P(path.Length > 0 ? path : "/")))
                            names.Add(it.Name + (it.Type == FtpObjectType.Directory ? "/" : ""));
                        return Ok(new JsonObject { ["path"] = path, ["entries"] = names });
                    }
                    case "RETR":
                    {
                        if (!ftp.DownloadBytes(out byte[] bytes, P(path))) return Err(404, "ERR_NOT_FOUND", "no such file: " + path);
                        Known(baselines, path, Sha(bytes));
                        return Ok(new JsonObject { ["path"] = path, ["size"] = bytes.Length, ["sha256"] = Sha(bytes), ["content_b64"] = Convert.ToBase64String(bytes) });
                    }
                    case "STOR":
                    {
                        byte[] bytes = Convert.FromBase64String(Str(body, "content_b64"));
                        if (Unsafe(ftp, P(path), path, Str(body, "if_match"), baselines) is JsonObject refused) return Err(409, Str(refused, "error"), Str(refused, "message"), refused);
                        FtpExecOps.Keep(ftp, cred, P(path), path, "overwrite");
                        var st = ftp.UploadBytes(bytes, P(path), FtpRemoteExists.Overwrite, true);
                        if (st == FtpStatus.Failed) return Err(502, "ERR_FTP_WRITE", "the FTP server did not take the file");
                        Known(baselines, path, Sha(bytes));
                        return Ok(new JsonObject { ["path"] = path, ["size"] = bytes.Length, ["sha256"] = Sha(bytes) });
                    }
                    case "STAT": return Ok(Stat(ftp, P(path), path, false));
                    case "DELE":
                        if (!ftp.FileExists(P(path))) return Err(404, "ERR_NOT_FOUND", "no such file: " + path);
                        if (Unsafe(ftp, P(path), path, Str(body, "if_match"), baselines) is JsonObject notRead) return Err(409, Str(notRead, "error"), Str(notRead, "message"), notRead);
                        FtpExecOps.Keep(ftp, cred, P(path), path, "delete");
                        ftp.DeleteFile(P(path));
                        return Ok(new JsonObject { ["path"] = path, ["deleted"] = true });
                    case "RMD":
                        if (!ftp.DirectoryExists(P(path))) return Err(404, "ERR_NOT_FOUND", "no such folder: " + path);
                        ftp.DeleteDirectory(P(path));
                        return Ok(new JsonObject { ["path"] = path, ["deleted"] = true });
                    case "MKD":
                        ftp.CreateDirectory(P(path), true);
                        return Ok(new JsonObject { ["path"] = path, ["created"] = true });
                    case "RENAME":
                        if (!ftp.FileExists(P(path)) && !ftp.DirectoryExists(P(path))) return Err(404, "ERR_NOT_FOUND", "no such file: " + path);
                        ftp.Rename(P(path), P(Str(body, "dest")));
                        return Ok(new JsonObject { ["path"] = path, ["dest"] = Str(body, "dest") });
                    case "RETR_BATCH":
                    case "STAT_BATCH":
                    {
                        var rows = new JsonArray();
                        foreach (var n in body["paths"] as JsonArray ?? new JsonArray())
                        {
                            string rel = n is JsonObject item ? Str(item, "path") : n?.GetValue<string>() ?? "";
                            if (op == "STAT_BATCH") { rows.Add(Stat(ftp, P(rel), rel, Bool(body, "want_sha256") || Bool(body, "sha256"))); continue; }
                            if (rel.EndsWith('/') && ftp.DirectoryExists(P(rel)))
                            {
                                // A folder (its path ends in "/"): every file below it, by its project path.
                                string folder = "/" + rel.Trim('/');
                                foreach (var it in ftp.GetListing(P(rel), FtpListOption.Recursive).Where(x => x.Type == FtpObjectType.File))
                                    if (ftp.DownloadBytes(out byte[] fb, it.FullName))
                                        rows.Add(new JsonObject { ["path"] = folder.TrimEnd('/') + "/" + it.FullName.Substring(P(rel).Length).TrimStart('/'), ["ok"] = true, ["size"] = fb.Length, ["sha256"] = Sha(fb), ["content_b64"] = Convert.ToBase64String(fb) });
                                continue;
                            }
                            if (ftp.FileExists(P(rel)) && ftp.DownloadBytes(out byte[] b, P(rel)))
                                rows.Add(n is JsonObject want && (want["start_line"] != null || want["end_line"] != null)
                                    ? Slice(rel, b, want, body)
                                    : new JsonObject { ["path"] = rel, ["ok"] = true, ["size"] = b.Length, ["sha256"] = Sha(b), ["content_b64"] = Convert.ToBase64String(b) });
                            else rows.Add(new JsonObject { ["path"] = rel, ["ok"] = false, ["error"] = "not_found" });
                        }
                        // In a session a file read whole or by lines (file_sha256 is the whole file's), or stat'ed with its sha256, is its baseline.
                        foreach (var row in rows.OfType<JsonObject>().Where(x => baselines != null && Str(x, Bool(x, "is_slice") ? "file_sha256" : "sha256").Length > 0))
                        {
                            Known(baselines, Str(row, "path"), Str(row, Bool(row, "is_slice") ? "file_sha256" : "sha256"));
                            if (op == "RETR_BATCH") row["session_observation"] = "recorded: this read is the session's baseline for the whole file";
                        }
                        var read = new JsonObject { ["results"] = rows };
                        if ((body["paths"] as JsonArray)?.OfType<JsonObject>().Any(x => x["start_line"] != null || x["end_line"] != null) == true) read["slice_mode"] = "lf";
                        return Ok(read);
                    }
                    case "STOR_BATCH":
                    {
                        var rows = new JsonArray();
                        foreach (var f in (body["files"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        {
                            string rel = Str(f, "path");
                            byte[] b = f["content_b64"] != null ? Convert.FromBase64String(Str(f, "content_b64")) : System.Text.Encoding.UTF8.GetBytes(Str(f, "content"));
                            if (Unsafe(ftp, P(rel), rel, Str(f, "if_match"), baselines) is JsonObject refused) { rows.Add(refused); continue; }
                            FtpExecOps.Keep(ftp, cred, P(rel), rel, "overwrite");
                            var st = ftp.UploadBytes(b, P(rel), FtpRemoteExists.Overwrite, true);
                            rows.Add(new JsonObject { ["path"] = rel, ["ok"] = st != FtpStatus.Failed, ["size"] = b.Length, ["sha256"] = Sha(b) });
                            if (st != FtpStatus.Failed) Known(baselines, rel, Sha(b));
                        }
                        return Ok(new JsonObject { ["results"] = rows, ["written"] = rows.Count(x => Bool(x as JsonObject, "ok")), ["total"] = rows.Count });
                    }
                    case "PATCH":
                    {
                        var row = Edit(ftp, P(path), path, body, baselines, out byte[] final);
                        if (!Bool(row, "ok")) return Err(Str(row, "error") == "ERR_NOT_FOUND" ? 404 : 409, Str(row, "error"), Str(row, "message"), row);
                        if (Bool(body, "dry_run")) row["dry_run"] = true;
                        else
                        {
                            FtpExecOps.Keep(ftp, cred, P(path), path, "overwrite");
                            if (ftp.UploadBytes(final, P(path), FtpRemoteExists.Overwrite, true) == FtpStatus.Failed) return Err(502, "ERR_FTP_WRITE", "the FTP server did not take the file");
                            Known(baselines, path, Str(row, "sha256"));
                        }
                        return Ok(row);
                    }
                    case "PATCH_BATCH":
                    {
                        // Every file is edited first; all_or_nothing writes none when one does not fit.
                        var rows = new JsonArray();
                        var finals = new List<byte[]>();
                        foreach (var f in (body["files"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        {
                            rows.Add(Edit(ftp, P(Str(f, "path")), Str(f, "path"), f, baselines, out byte[] final));
                            finals.Add(final);
                        }
                        bool dry = Bool(body, "dry_run");
                        bool none = dry || Bool(body, "all_or_nothing") && rows.Any(x => !Bool(x as JsonObject, "ok"));
                        int written = 0;
                        for (int i = 0; i < rows.Count && !none; i++)
                        {
                            var row = (JsonObject)rows[i]!;
                            if (!Bool(row, "ok")) continue;
                            FtpExecOps.Keep(ftp, cred, P(Str(row, "path")), Str(row, "path"), "overwrite");
                            if (ftp.UploadBytes(finals[i], P(Str(row, "path")), FtpRemoteExists.Overwrite, true) == FtpStatus.Failed)
                            { row["ok"] = false; row["error"] = "ERR_FTP_WRITE"; row["message"] = "the FTP server did not take the file"; }
                            else { written++; Known(baselines, Str(row, "path"), Str(row, "sha256")); }
                        }
                        var answer = new JsonObject { ["results"] = rows, ["written"] = written, ["total"] = rows.Count };
                        if (dry) answer["dry_run"] = true;
                        return Ok(answer);
                    }
                    case "MOVE_BATCH":
                    {
                        var rows = new JsonArray();
                        int moved = 0;
                        foreach (var m in (body["moves"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        {
                            string from = Str(m, "from"), to = Str(m, "to");
                            var row = new JsonObject { ["from"] = from, ["to"] = to, ["ok"] = false };
                            rows.Add(row);
                            bool dir = ftp.DirectoryExists(P(from));
                            if (!dir && !ftp.FileExists(P(from))) { row["error"] = "ERR_NOT_FOUND"; row["message"] = "no such file: " + from; continue; }
                            // Only an existing destination needs its baseline (or if_match).
                            if (Unsafe(ftp, P(to), to, Str(m, "if_match"), baselines) is JsonObject refused)
                            { row["error"] = Str(refused, "error"); row["message"] = Str(refused, "message"); continue; }
                            string dest = P(to);
                            ftp.CreateDirectory(dest.LastIndexOf('/') > 0 ? dest.Substring(0, dest.LastIndexOf('/')) : "/", true);
                            bool done = dir ? ftp.MoveDirectory(P(from), dest, FtpRemoteExists.Overwrite) : ftp.MoveFile(P(from), dest, FtpRemoteExists.Overwrite);
                            if (done) { row["ok"] = true; moved++; }
                            else { row["error"] = "ERR_FTP"; row["message"] = "the FTP server did not move it"; }
                        }
                        return Ok(new JsonObject { ["results"] = rows, ["moved"] = moved, ["total"] = rows.Count });
                    }
                    case DeleteWalk:
                    {
                        // /agent/ftp/delete.php: whole trees in one login; dry_run counts the same without deleting.
                        bool dry = Bool(body, "dry_run");
                        long files = 0, dirs = 0, bytes = 0;
                        var gone = new JsonArray(); var notFound = new JsonArray(); var refused = new JsonArray();
                        foreach (var n in body["paths"] as JsonArray ?? new JsonArray())
                        {
                            string rel = n?.GetValue<string>() ?? "", full = P(rel);
                            string want = body["if_match"] is JsonObject byPath ? Str(byPath, rel) : Str(body, "if_match");
                            if (full.TrimEnd('/') == root.TrimEnd('/')) { refused.Add(new JsonObject { ["path"] = rel, ["reason"] = "the project's root folder is not deleted" }); continue; }
                            if (ftp.DirectoryExists(full))
                            {
                                // Each file below needs its baseline: without all of them the folder stays.
                                var listing = ftp.GetListing(full, FtpListOption.Recursive);
                                var unreadBelow = listing.Where(it => it.Type == FtpObjectType.File)
                                    .Select(it => rel.TrimEnd('/') + "/" + it.FullName.Substring(full.TrimEnd('/').Length).TrimStart('/'))
                                    .Select(below => Unsafe(ftp, P(below), below, body["if_match"] is JsonObject each ? Str(each, below) : "", baselines)).OfType<JsonObject>().ToList();
                                if (unreadBelow.Count > 0) { foreach (var u in unreadBelow) refused.Add(new JsonObject { ["path"] = Str(u, "path"), ["code"] = Str(u, "error"), ["reason"] = Str(u, "message") }); continue; }
                                foreach (var it in listing)
                                    if (it.Type == FtpObjectType.File) { files++; bytes += Math.Max(0, it.Size); }
                                    else if (it.Type == FtpObjectType.Directory) dirs++;
                                dirs++;
                                if (!dry) ftp.DeleteDirectory(full);
                            }
                            else if (ftp.FileExists(full))
                            {
                                if (Unsafe(ftp, full, rel, want, baselines) is JsonObject unread)
                                { refused.Add(new JsonObject { ["path"] = rel, ["code"] = Str(unread, "error"), ["reason"] = Str(unread, "message") }); continue; }
                                files++;
                                bytes += Math.Max(0, ftp.GetFileSize(full));
                                if (!dry) { FtpExecOps.Keep(ftp, cred, full, rel, "delete"); ftp.DeleteFile(full); }
                            }
                            else { notFound.Add(rel); continue; }
                            gone.Add(rel);
                        }
                        return Ok(new JsonObject
                        {
                            ["walk_id"] = Str(body, "walk_id"), ["dry_run"] = dry, ["complete"] = true, ["paths"] = gone,
                            ["deleted_files"] = files, ["removed_dirs"] = dirs, ["remaining"] = 0, ["bytes"] = bytes, ["files_size_unknown"] = 0,
                            ["not_found"] = notFound, ["refused"] = refused,
                        });
                    }
                    default:
                        return FtpExecOps.Run(ftp, cred, P, op, body) ?? Err(400, "ERR_OP_NOT_ALLOWED", "the stand-in does not carry out " + op, new JsonObject { ["field"] = "op" });
                }
            }
            catch (ArgumentException ex) { return Err(400, "ERR_INVALID_FIELD", ex.Message, new JsonObject { ["field"] = "path" }); }
            catch (Exception ex) { return Err(502, "ERR_FTP", ex.Message); }
            finally { try { ftp.Disconnect(); } catch { } }
        }

        /// <summary>Run's name for the delete walk of /agent/ftp/delete.php (no exec op: those are upper case).</summary>
        internal const string DeleteWalk = "/agent/ftp/delete.php";

        /// <summary>One file's edits (PATCH, a PATCH_BATCH entry) worked out without writing: the
        /// row, and the bytes to write when it is ok. A missing file is created only by insert_at edits.</summary>
        static JsonObject Edit(FtpClient ftp, string full, string rel, JsonObject spec, JsonObject baselines, out byte[] final)
        {
            final = null;
            var edits = spec["edits"] as JsonArray;
            bool exists = ftp.FileExists(full);
            byte[] had = new byte[0];
            if (exists && !ftp.DownloadBytes(out had, full)) return Refused(rel, "ERR_FTP", "the file could not be read");
            if (!exists && !FtpEdits.OnlyInsertAt(edits)) return Refused(rel, "ERR_NOT_FOUND", "no such file: " + rel);
            string before = exists ? Sha(had) : "";
            // An append (append_file: text added at the end) replaces nothing, so it needs no baseline.
            bool append = FtpEdits.OnlyInsertAt(edits) && edits.OfType<JsonObject>().All(e => Str(e, "insert_at") == "end");
            if (exists && Unsafe(ftp, full, rel, Str(spec, "if_match"), append ? null : baselines, before) is JsonObject unread) return unread;
            string text = FtpEdits.Apply(System.Text.Encoding.UTF8.GetString(had), edits, out string code, out string reason);
            if (text == null) return Refused(rel, code, reason);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            string after = Sha(bytes);
            if (Str(spec, "expect_final_sha256").Length > 0 && Str(spec, "expect_final_sha256") != after) return Refused(rel, "FINAL_HASH_MISMATCH", "the edits give another final_sha256 than expect_final_sha256");
            final = bytes;
            return new JsonObject
            {
                ["path"] = rel, ["ok"] = true, ["created"] = !exists, ["sha256_before"] = before, ["sha256"] = after, ["final_sha256"] = after,
                ["size"] = bytes.Length, ["edits_applied"] = edits!.Count,
            };
        }

        /// <summary>One RETR_BATCH path read by lines: start_line to end_line (from 1, inclusive; a line ends at
        /// LF), each line cut at max_line_len (the item's, else the request's) and marked; sha256 is the
        /// slice's, file_sha256 the whole file's. The text comes as content with encoding utf8, else as content_b64.</summary>
        static JsonObject Slice(string rel, byte[] bytes, JsonObject want, JsonObject body)
        {
            string text = System.Text.Encoding.UTF8.GetString(bytes);
            var lines = text.Split('\n').ToList();
            if (text.EndsWith('\n')) lines.RemoveAt(lines.Count - 1);
            int total = lines.Count;
            int from = Math.Max(1, (int)Num(want, "start_line", 1)), to = Math.Min(total, (int)Num(want, "end_line", total));
            int max = (int)Num(want, "max_line_len", Num(body, "max_line_len", 0)), cut = 0;
            var slice = new System.Text.StringBuilder();
            for (int i = from; i <= to; i++)
            {
                string line = lines[i - 1];
                if (max > 0 && line.Length > max) { line = line.Substring(0, max) + "...[+" + (line.Length - max) + " chars]"; cut++; }
                slice.Append(line).Append(i < total || text.EndsWith('\n') ? "\n" : "");
            }
            byte[] part = System.Text.Encoding.UTF8.GetBytes(slice.ToString());
            var row = new JsonObject
            {
                ["path"] = rel, ["ok"] = true, ["is_slice"] = true, ["size"] = part.Length, ["sha256"] = Sha(part),
                ["file_size"] = bytes.Length, ["file_sha256"] = Sha(bytes), ["lines_truncated"] = cut,
                ["range_applied"] = new JsonObject { ["start_line"] = from, ["end_line"] = to, ["total_lines"] = total },
            };
            if (Str(body, "encoding") == "utf8") { row["encoding"] = "utf8"; row["content"] = slice.ToString(); }
            else { row["encoding"] = "base64"; row["content_b64"] = Convert.ToBase64String(part); }
            if (from > total) row["range_note"] = "start_line " + from + " is past the end: the file has " + total + " lines";
            return row;
        }

        /// <summary>The write-safety rule over a file that exists (a new file needs nothing): an if_match must be
        /// the file's sha256 now; without one an agent session must hold the file's baseline at that sha256. The
        /// refused row (BASELINE_REQUIRED, STALE_CONTEXT), or null. A caller that has just read the existing
        /// file gives its sha256 as liveSha, so it is not looked up and read again.</summary>
        static JsonObject Unsafe(FtpClient ftp, string full, string rel, string ifMatch, JsonObject baselines, string liveSha = null)
        {
            if (ifMatch.Length == 0 && baselines == null || liveSha == null && !ftp.FileExists(full)) return null;
            string known = ifMatch.Length > 0 ? ifMatch : Str(baselines, Key(rel));
            if (known.Length == 0) return Refused(rel, "BASELINE_REQUIRED", "this session has not read " + rel + " (whole or by lines, with its grant_id) and no if_match was given: nothing was changed");
            if (liveSha == null)
            {
                if (!ftp.DownloadBytes(out byte[] live, full)) return Refused(rel, "ERR_FTP", "the file could not be read");
                liveSha = Sha(live);
            }
            return liveSha == known ? null : Refused(rel, "STALE_CONTEXT", "the file is no longer the one " + (ifMatch.Length > 0 ? "if_match names" : "this session read") + " (live sha256 " + liveSha + "): nothing was changed");
        }

        /// <summary>Keeps a file's sha256 as the session's baseline (a read, a stat with sha256, a write).</summary>
        static void Known(JsonObject baselines, string rel, string sha)
        {
            if (baselines != null && sha.Length > 0) baselines[Key(rel)] = sha;
        }

        static string Key(string rel) => rel.Replace('\\', '/').Trim('/');

        static JsonObject Refused(string rel, string code, string message) =>
            new JsonObject { ["path"] = rel, ["ok"] = false, ["error"] = code, ["message"] = message };

        static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

        static JsonObject Stat(FtpClient ftp, string full, string rel, bool sha)
        {
            if (ftp.DirectoryExists(full)) return new JsonObject { ["path"] = rel, ["exists"] = true, ["type"] = "dir" };
            if (!ftp.FileExists(full)) return new JsonObject { ["path"] = rel, ["exists"] = false };
            var o = new JsonObject { ["path"] = rel, ["exists"] = true, ["type"] = "file", ["size"] = ftp.GetFileSize(full) };
            try { o["mtime_utc"] = ftp.GetModifiedTime(full).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"); } catch { }
            if (sha && ftp.DownloadBytes(out byte[] b, full)) o["sha256"] = Sha(b);
            return o;
        }
    }
}
