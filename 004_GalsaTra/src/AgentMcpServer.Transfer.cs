/*
 * The tools that move files between the project and the transfer sandbox (AgentIo, agent_io)
 * without their bytes passing through the agent's context, joined to the batches the bridge
 * already relays. download_path reads the named files (or a folder, through AgentMcpFolderDownload's folder
 * body and pairs) with read_batch and em writes them into the sandbox; upload_path reads the local files and sends them with write_batch; compare_file reads
 * the remote files with read_batch for AgentMcpRewrites.CompareFilesReport (the single remote_path /
 * local_path form answers its file's line, a changed file with DiffReport's line range), or compares the live file
 * with a kept version (file_versions) through AgentMcpConfronto; file_versions with local_path
 * or saves[] saves kept versions into the sandbox. files_from lists are expanded before
 * (AgentMcpRewrites.ExpandFilesFrom, in HandleToolCall).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    internal static partial class AgentMcpServer
    {
        /// <summary>The (remote_path, local_path) pairs of a transfer call: files[], or the single
        /// remote_path / local_path; an absent local_path is the remote path under the sandbox.</summary>
        private static List<string[]> TransferPairs(string args)
        {
            var pairs = new List<string[]>();
            var list = MiniJson.Parse(ExtractJsonArray(args, "files") ?? "") as List<object>;
            if (list != null)
                foreach (object o in list)
                    if (o is Dictionary<string, object> d && MiniJson.Str(d, "remote_path") != "")
                        pairs.Add(new[] { MiniJson.Str(d, "remote_path"), MiniJson.Str(d, "local_path"), MiniJson.Str(d, "if_match") });
            if (pairs.Count == 0 && JStr(args, "remote_path") != "")
                pairs.Add(new[] { JStr(args, "remote_path"), JStr(args, "local_path"), JStr(args, "if_match") });
            foreach (string[] p in pairs) if (p[1] == "") p[1] = p[0].Replace('\\', '/').TrimStart('/');
            return pairs;
        }

        /// <summary>The project keys of a call (grant_id, project_name) as the first members of a bridge body.</summary>
        private static string TransferProjectKeys(string args)
        {
            string gid = JStr(args, "grant_id"), pn = JStr(args, "project_name");
            return (gid != "" ? "\"grant_id\":" + MiniJson.Q(gid) + "," : "") + (pn != "" ? "\"project_name\":" + MiniJson.Q(pn) + "," : "");
        }

        /// <summary>read_batch of the remote paths of the pairs, as the bridge answers it.</summary>
        private static string TransferRead(string args, List<string[]> pairs, out bool ok)
        {
            return Forward("POST", "/mcp/bridge/read_batch", AgentMcpFolderDownload.DownloadBatchBody(JStr(args, "grant_id"), JStr(args, "project_name"), pairs.ConvertAll(p => p[0])), out ok);
        }

        /// <summary>download_path, upload_path and compare_file: the answer to give, ok when it is no error.</summary>
        private static string TransferCall(string tool, string args, out bool ok)
        {
            ok = false;
            string gid = JStr(args, "grant_id");
            List<string[]> pairs = TransferPairs(args);
            if (tool == "compare_file" && pairs.Count == 0 && JStr(args, "version") + JStr(args, "version_id") != "" && JStr(args, "remote_path") != "")
                pairs.Add(new[] { JStr(args, "remote_path"), "", "" });
            if (tool == "download_path" && pairs.Count == 0 && JStr(args, "folder") != "") return DownloadFolder(args, gid, out ok);
            if (pairs.Count == 0)
                return "{\"ok\":false,\"error\":\"NO_FILES\",\"reason\":" + MiniJson.Q(tool + " needs files:[{remote_path, local_path}] or remote_path. Nothing was done.") + "}";
            if (tool == "upload_path") return Upload(args, gid, pairs, out ok);
            if (tool == "compare_file") return Compare(args, gid, pairs, out ok);
            return Download(args, gid, pairs, out ok);
        }

        /// <summary>file_versions with local_path or saves[]: the kept versions saved into the
        /// sandbox, slice by slice, through ep (FileVersionSave) and AgentMcpVersionSaves.Saves.</summary>
        private static string VersionSaves(string args, out bool ok)
        {
            var saver = new ep { fvGid = JStr(args, "grant_id"), fvPn = JStr(args, "project_name"), red4 = TopLevelRaw(args, "allow_redacted") == "true" };
            string saves = TopLevelRaw(args, "saves");
            if (saves == null)
            {
                KeyValuePair<bool, string> one = saver.vc(JStr(args, "path"), JStr(args, "version"), JStr(args, "local_path"));
                ok = one.Key;
                return one.Value;
            }
            string err;
            string answer = AgentMcpVersionSaves.Saves(saves, saver.vc, out ok, out err);
            return answer ?? "{\"ok\":false,\"error\":\"BAD_SAVES\",\"reason\":" + MiniJson.Q(err) + "}";
        }

        private static string Download(string args, string gid, List<string[]> pairs, out bool ok)
        {
            bool keep = TopLevelRaw(args, "keep") == "true";
            var writer = new em { dlKeep = keep };
            var asked = new List<string[]>();
            foreach (string[] p in pairs)
            {
                string abs, why;
                if (!AgentIo.ConfineDownload(p[1], SandboxGrantId(gid), keep, out abs, out why)) writer.failedItems.Add(new[] { p[0], "local_path " + p[1] + ": " + why, "" });
                else { writer.byPath[p[0]] = abs; asked.Add(p); }
            }
            if (asked.Count > 0)
            {
                string fwd = TransferRead(args, asked, out ok);
                if (!ok) return fwd;
                writer.va(ExtractJsonArray(fwd, "results") ?? "[]", "", "");
            }
            foreach (string[] p in asked) if (!writer.served.Contains(p[0])) writer.failedItems.Add(new[] { p[0], "the server returned no result for this path", "" });
            ok = writer.okN > 0 || writer.failedItems.Count == 0;
            if (pairs.Count == 1 && TopLevelRaw(args, "remote_path") != null && writer.okN == 1)
                return DownloadSavedToFirst(writer.okSb.ToString(), writer.byPath[pairs[0][0]], SandboxGrantId(gid), keep, null);
            return DownloadAnswer(writer, null);
        }

        /// <summary>download_path's folder form: the folder read with read_batch (FolderReadBody), its
        /// files picked by FolderPairs (prefix, depth, name_glob) and saved like named files.</summary>
        private static string DownloadFolder(string args, string gid, out bool ok)
        {
            ok = false;
            string glob = JStr(args, "name_glob"), err, info;
            bool recursive = TopLevelRaw(args, "recursive") == "true", keep = TopLevelRaw(args, "keep") == "true";
            string folder = AgentMcpFolderDownload.NormFolder(JStr(args, "folder"), glob, out err);
            if (folder == null) return "{\"ok\":false,\"error\":\"BAD_FOLDER\",\"reason\":" + MiniJson.Q(err) + "}";
            string localBase = JStr(args, "local_path") != "" ? JStr(args, "local_path") : folder == "/" ? AgentMcpFolderDownload.RootFolderLocalDefault : folder.TrimStart('/');
            string fwd = Forward("POST", "/mcp/bridge/read_batch", AgentMcpFolderDownload.FolderReadBody(gid, JStr(args, "project_name"), folder, glob, recursive, JStr(args, "continue_from"), TopLevelRaw(args, "exclude_globs")), out ok);
            if (!ok) return fwd;
            List<string[]> refused;
            List<string[]> found = AgentMcpFolderDownload.FolderPairs(fwd, folder, localBase, glob, recursive, SandboxGrantId(gid), keep, out refused, out info);
            if (found == null) { ok = false; return fwd; }
            var writer = new em { dlKeep = keep };
            foreach (string[] p in found) writer.byPath[p[0]] = p[1];
            foreach (string[] p in refused) writer.failedItems.Add(new[] { p[0], p[1], "" });
            writer.va(ExtractJsonArray(fwd, "results") ?? "[]", "", "");
            foreach (string[] p in found) if (!writer.served.Contains(p[0])) writer.failedItems.Add(new[] { p[0], "the server returned no result for this path", "" });
            ok = writer.okN > 0 || writer.failedItems.Count == 0;
            return DownloadAnswer(writer, info);
        }

        /// <summary>The batch answer of download_path: what was saved and what was not (with the folder_info of a folder).</summary>
        private static string DownloadAnswer(em writer, string folderInfo)
        {
            var sb = new StringBuilder("{\"ok\":").Append(writer.failedItems.Count == 0 ? "true" : "false").Append(",\"op\":\"DOWNLOAD\",\"saved\":").Append(writer.okN);
            if (folderInfo != null) sb.Append(",\"folder_info\":").Append(folderInfo);
            sb.Append(",\"files\":[").Append(writer.okSb).Append("],\"not_saved\":[");
            for (int i = 0; i < writer.failedItems.Count; i++)
                sb.Append(i > 0 ? "," : "").Append("{\"remote_path\":").Append(MiniJson.Q(writer.failedItems[i][0])).Append(",\"reason\":").Append(MiniJson.Q(writer.failedItems[i][1])).Append("}");
            return sb.Append("]}").ToString();
        }

        private static string Upload(string args, string gid, List<string[]> pairs, out bool ok)
        {
            ok = false;
            var files = new StringBuilder("[");
            for (int i = 0; i < pairs.Count; i++)
            {
                string abs, why;
                if (!ConfineAgentIo(pairs[i][1], false, gid, out abs, out why) || abs == null || !File.Exists(abs))
                    return "{\"ok\":false,\"error\":\"ERR_LOCAL_PATH\",\"local_path\":" + MiniJson.Q(pairs[i][1]) + ",\"reason\":" + MiniJson.Q((why ?? "no such file in the transfer sandbox") + ". Nothing was sent.") + "}";
                files.Append(i > 0 ? "," : "").Append("{\"path\":").Append(MiniJson.Q(pairs[i][0]))
                     .Append(",\"content_b64\":").Append(MiniJson.Q(Convert.ToBase64String(File.ReadAllBytes(abs))));
                if (pairs[i][2] != "") files.Append(",\"if_match\":").Append(MiniJson.Q(pairs[i][2]));
                files.Append("}");
            }
            return Forward("POST", "/mcp/bridge/write_batch", "{" + TransferProjectKeys(args) + "\"files\":" + files.Append("]") + "}", out ok);
        }

        private static string Compare(string args, string gid, List<string[]> pairs, out bool ok)
        {
            string version = JStr(args, "version") != "" ? JStr(args, "version") : JStr(args, "version_id");
            if (version != "")
            {
                string remote = pairs[0][0], sha, kept, err;
                long total;
                string text = AgentMcpConfronto.VersioneTesto((from, to) =>
                {
                    bool fok;
                    string ans = Forward("POST", "/mcp/bridge/file_versions", "{" + TransferProjectKeys(args) + "\"path\":" + MiniJson.Q(remote) + ",\"version\":" + MiniJson.Q(version)
                        + ",\"start_line\":" + Math.Max(1, from) + (to > 0 ? ",\"end_line\":" + to : "") + "}", out fok);
                    return new KeyValuePair<bool, string>(fok, ans);
                }, out sha, out total, out kept, out err);
                if (text == null) { ok = false; return err; }
                string live = TransferRead(args, pairs.GetRange(0, 1), out ok);
                if (!ok) return live;
                List<string> rows = SplitTopLevelObjects(ExtractJsonArray(live, "results") ?? "");
                return AgentMcpConfronto.Rapporto(remote, version, rows.Count > 0 ? rows[0] : "{}", text, sha, total, kept);
            }
            var local = new List<string[]>();
            foreach (string[] p in pairs)
            {
                string abs, why;
                local.Add(new[] { p[0], ConfineAgentIo(p[1], false, gid, out abs, out why) && abs != null ? abs : p[1] });
            }
            string fwd = TransferRead(args, local, out ok);
            if (!ok) return fwd;
            string report = AgentMcpRewrites.CompareFilesReport(fwd, local);
            if (pairs.Count > 1 || TopLevelRaw(args, "remote_path") == null) return report;
            // The single remote_path / local_path form: that file's line, with the line diff of a changed file.
            string line = SplitTopLevelObjects(ExtractJsonArray(report, "files") ?? "")[0];
            if (JStr(line, "status") != "changed") return line;
            string remoteB64 = JStr(SplitTopLevelObjects(ExtractJsonArray(fwd, "results") ?? "")[0], "content_b64");
            return line.Substring(0, line.Length - 1) + DiffReport(Convert.FromBase64String(remoteB64), File.ReadAllBytes(local[0][1])) + "}";
        }
    }
}
