/*
 * STAND-IN, not the real service. Carries out one /agent/ftp/exec.php operation on the FTP server
 * a project's stored credentials name, with FluentFTP: paths are taken below the credential's
 * root and may not climb out of it. Each call logs in, does its work and logs out; a refused login
 * or an unreachable server answers 502 with ERR_FTP_LOGIN / ERR_FTP_CONNECT.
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
        internal static Reply Run(JsonObject cred, string op, JsonObject body)
        {
            string root = "/" + Str(cred, "root").Trim('/');
            using var ftp = new FtpClient(Str(cred, "host"), Str(cred, "user"), Str(cred, "password"), (int)Num(cred, "port", 21));
            ftp.Config.ConnectTimeout = 10000;
            ftp.Config.ReadTimeout = 30000;
            ftp.Config.DataConnectionType = FtpDataConnectionType.AutoPassive;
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
                        return Ok(new JsonObject { ["path"] = path, ["size"] = bytes.Length, ["sha256"] = Sha(bytes), ["content_b64"] = Convert.ToBase64String(bytes) });
                    }
                    case "STOR":
                    {
                        byte[] bytes = Convert.FromBase64String(Str(body, "content_b64"));
                        FtpExecOps.Keep(ftp, cred, P(path), path, "overwrite");
                        var st = ftp.UploadBytes(bytes, P(path), FtpRemoteExists.Overwrite, true);
                        if (st == FtpStatus.Failed) return Err(502, "ERR_FTP_WRITE", "the FTP server did not take the file");
                        return Ok(new JsonObject { ["path"] = path, ["size"] = bytes.Length, ["sha256"] = Sha(bytes) });
                    }
                    case "STAT": return Ok(Stat(ftp, P(path), path, false));
                    case "DELE":
                        if (!ftp.FileExists(P(path))) return Err(404, "ERR_NOT_FOUND", "no such file: " + path);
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
                            string rel = n?.GetValue<string>() ?? "";
                            if (op == "STAT_BATCH") { rows.Add(Stat(ftp, P(rel), rel, Bool(body, "want_sha256") || Bool(body, "sha256"))); continue; }
                            if (ftp.DownloadBytes(out byte[] b, P(rel)))
                                rows.Add(new JsonObject { ["path"] = rel, ["ok"] = true, ["size"] = b.Length, ["sha256"] = Sha(b), ["content_b64"] = Convert.ToBase64String(b) });
                            else rows.Add(new JsonObject { ["path"] = rel, ["ok"] = false, ["error"] = "ERR_NOT_FOUND" });
                        }
                        return Ok(new JsonObject { ["results"] = rows });
                    }
                    case "STOR_BATCH":
                    {
                        var rows = new JsonArray();
                        foreach (var f in (body["files"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        {
                            string rel = Str(f, "path");
                            byte[] b = f["content_b64"] != null ? Convert.FromBase64String(Str(f, "content_b64")) : System.Text.Encoding.UTF8.GetBytes(Str(f, "content"));
                            FtpExecOps.Keep(ftp, cred, P(rel), rel, "overwrite");
                            var st = ftp.UploadBytes(b, P(rel), FtpRemoteExists.Overwrite, true);
                            rows.Add(new JsonObject { ["path"] = rel, ["ok"] = st != FtpStatus.Failed, ["size"] = b.Length, ["sha256"] = Sha(b) });
                        }
                        return Ok(new JsonObject { ["results"] = rows });
                    }
                    default:
                        return FtpExecOps.Run(ftp, cred, P, op, body) ?? Err(400, "ERR_OP_NOT_ALLOWED", "the stand-in does not carry out " + op, new JsonObject { ["field"] = "op" });
                }
            }
            catch (ArgumentException ex) { return Err(400, "ERR_INVALID_FIELD", ex.Message, new JsonObject { ["field"] = "path" }); }
            catch (Exception ex) { return Err(502, "ERR_FTP", ex.Message); }
            finally { try { ftp.Disconnect(); } catch { } }
        }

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
