/*
 * Turns a server's batch read result into local files. Each per-file JSON object is matched to its
 * requested local path and checked for errors, flags, size and write refusal. It is then either
 * written and recorded as a saved entry in okSb, or recorded in failedItems as a failure with advice and
 * a retry kind. The counters okN, redattiN and sostituitiN and the residuo flag are state shared
 * across the items va handles. The classes eo, ep and er post line-range requests to the
 * file_versions bridge endpoint, each closing a prebuilt JSON prefix with start_line and an
 * optional end_line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

#pragma warning disable IDE0005
#pragma warning restore IDE0005

namespace GalsaTra;

internal static partial class AgentMcpServer
{
    private sealed partial class em
    {
        // The state va shares across items (the captured locals of its caller).
        public Dictionary<string, string> byPath = new Dictionary<string, string>(StringComparer.Ordinal);
        public HashSet<string> served = new HashSet<string>(StringComparer.Ordinal);
        public int redN0, redSz0, okN, redattiN, sostituitiN;
        public string redSha0;
        public bool dlKeep, residuo;
        public System.Text.StringBuilder okSb = new System.Text.StringBuilder();
        public List<string[]> failedItems = new List<string[]>();

        /// <summary>
        /// Walks each top-level object in resultJson; cause and detail are used only to build the
        /// advice for budget-skipped files.
        /// </summary>
        internal void va(string resultJson, string cause, string detail)
        {
            foreach (string item in SplitTopLevelObjects(resultJson))
            {
                string remotePath = JStr(item, "path");
                string localPath;
                // Skips items whose path was not requested or was already handled. Because of the
                // short-circuit, served records only paths found in byPath, so a repeated entry
                // for one path is processed once.
                if (!byPath.TryGetValue(remotePath, out localPath) || !served.Add(remotePath))
                {
                    continue;
                }

                string error = null;
                // An item without ok:true fails with its own error field, or read_failed when that
                // field is empty. An ok item is still refused when flagged credentials_withheld or
                // content_omitted.
                if (item.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    error = JStr(item, "error");
                    if (error == "")
                    {
                        error = "read_failed";
                    }
                }
                else if (item.IndexOf("\"credentials_withheld\":true", StringComparison.Ordinal) >= 0)
                {
                    error = "credentials_withheld";
                }
                else if (item.IndexOf("\"content_omitted\":true", StringComparison.Ordinal) >= 0)
                {
                    error = "content_omitted";
                }

                if (error == null)
                {
                    bool writing = false;
                    try
                    {
                        string contentB64 = JStr(item, "content_b64");
                        int declaredSize = JInt(item, "size", -1);
                        // Empty content yields a zero-length array, so an empty file is still
                        // written rather than failing.
                        byte[] bytes = contentB64 == "" ? new byte[0] : Convert.FromBase64String(contentB64);
                        string redactedFields = null;
                        bool wasRedacted = ReadWasRedacted(item, out redN0, out redSha0, out redSz0);
                        // Size is compared only when the item was not redacted and declares a
                        // size. For example, a declared size of 10 with 8 decoded bytes gives
                        // "size_mismatch: the server declared 10 bytes and the response carried
                        // 8".
                        if (!wasRedacted && declaredSize >= 0 && declaredSize != bytes.Length)
                        {
                            error = "size_mismatch: the server declared " + declaredSize.ToString()
                                + " bytes and the response carried " + bytes.Length.ToString();
                        }
                        else if ((error = AgentIo.KeepWriteRefusal(localPath, dlKeep)) == null)
                        {
                            // A null return means RedactedDownloadFields has set error. A non-null
                            // return is a JSON fragment, possibly empty, appended to the saved
                            // entry.
                            if ((redactedFields = RedactedDownloadFields(item, bytes, out error)) != null)
                            {
                                if (wasRedacted)
                                {
                                    redattiN++;
                                }
                                // Runs before the write so it can still see the file being
                                // overwritten; null means there was nothing to replace.
                                string replaced = SostituzioneLocale(localPath, bytes);
                                writing = true;
                                File.WriteAllBytes(localPath, bytes);
                                McpDiag.Log("download_path[batch]: " + remotePath + " -> " + localPath + " (" + bytes.Length.ToString() + " bytes)");
                                // Entries are comma-joined only after the first, so okSb holds the
                                // body of a JSON array.
                                if (okN > 0)
                                {
                                    okSb.Append(",");
                                }
                                okN++;
                                okSb.Append("{\"remote_path\":\"").Append(JEsc(remotePath))
                                    .Append("\",\"path\":\"").Append(JEsc(remotePath))
                                    .Append("\",\"saved_to\":\"").Append(JEsc(localPath))
                                    .Append("\",\"size\":").Append(bytes.Length)
                                    .Append(",\"sha256\":\"").Append(JEsc(JStr(item, "sha256"))).Append("\"")
                                    .Append(redactedFields);
                                if (replaced != null)
                                {
                                    // The replacement record is "hash|size". The hash is written
                                    // as a JSON string and the size as a bare number.
                                    string[] previous = replaced.Split('|', StringSplitOptions.None);
                                    okSb.Append(",\"replaced_local\":{\"previous_sha256\":\"").Append(previous[0])
                                        .Append("\",\"previous_size\":").Append(previous[1]).Append("}");
                                    sostituitiN++;
                                }
                                okSb.Append("}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in decoding or writing, including invalid Base64, leads
                        // here. Once the write has begun, the local file is deleted if possible,
                        // and residuo is set when even that fails.
                        bool removed = true;
                        try
                        {
                            if (writing)
                            {
                                File.Delete(localPath);
                            }
                        }
                        catch
                        {
                            removed = false;
                        }
                        error = "local_write_failed: " + ex.Message;
                        if (!removed)
                        {
                            residuo = true;
                            error = error + " - and the local file could NOT be removed either, so whatever is at " + localPath + " now is NOT this download: it may be a truncated write or your earlier copy. Read it or delete it before you use it, and never upload it back as if it were the server's file.";
                        }
                    }
                }

                if (error != null)
                {
                    // Unrecognised errors are passed on verbatim as advice with an empty retry
                    // kind.
                    string advice = error;
                    string retry = "";
                    if (error == "not_found")
                    {
                        advice = "not found at this path on the server - nothing was written locally; check the path with list_dir";
                    }
                    else if (error.StartsWith("denied", StringComparison.Ordinal))
                    {
                        advice = "refused by GalsaTra's read perimeter (a control / .sync / .galsatra / gateway-secret file) - no tool can fetch it";
                    }
                    else if (error == "too_large")
                    {
                        advice = "over the 25MB per-file limit of the batch form - fetch this one ALONE with remote_path/local_path, which uses the single-file path and does not have that limit";
                        // A retry kind of "solo" marks a file to fetch on its own. "lotto" marks
                        // one that can go again in a batch.
                        retry = "solo";
                    }
                    else if (error.StartsWith("too_large", StringComparison.Ordinal))
                    {
                        advice = "not fetched in the batch: " + error;
                        retry = "solo";
                    }
                    else if (error == "credentials_withheld")
                    {
                        advice = "not saved: this file holds credentials (a credentials file name or a private key), and such a file is not delivered when it is reached by walking a folder - nothing was written locally; name it in files[] with its remote_path if you really need it";
                    }
                    else if (error == "content_omitted"
                        || error.IndexOf("skipped_total_budget", StringComparison.Ordinal) >= 0
                        || error.IndexOf("skipped_time_budget", StringComparison.Ordinal) >= 0)
                    {
                        advice = AgentMcpFolderDownload.BudgetSkipAdvice(error, cause, detail);
                        retry = error == "content_omitted" ? "solo" : "lotto";
                        // A total-budget skip is moved to solo when its declared size exceeds
                        // 9437184 bytes. For example, size 10000000 gives solo and 5000000 stays
                        // lotto; a missing size reads as -1 and stays lotto.
                        if (retry == "lotto"
                            && error.StartsWith("skipped_total_budget", StringComparison.Ordinal)
                            && JInt(item, "size", -1) > 9437184)
                        {
                            retry = "solo";
                        }
                    }
                    // Each failure is stored as remote path, advice and retry kind, in that order.
                    failedItems.Add(new string[] { remotePath, advice, retry });
                }
            }
        }
    }

    private sealed class eo
    {
        public string cvBase;

        /// <summary>
        /// Clamps start_line to at least 1, so 0 or -5 become 1, and adds end_line only when it is
        /// positive. The closing brace is appended here, so cvBase must be an unclosed JSON object.
        /// Returns Forward's success flag with the raw response.
        /// </summary>
        internal KeyValuePair<bool, string> vb(int startLine, int endLine)
        {
            bool ok;
            string response = Forward("POST", "/mcp/bridge/file_versions",
                cvBase + ",\"start_line\":" + Math.Max(1, startLine).ToString()
                + (endLine > 0 ? ",\"end_line\":" + endLine.ToString() : "") + "}", out ok);
            return new KeyValuePair<bool, string>(ok, response);
        }
    }

    private sealed class ep
    {
        public string fvGid;
        public string fvPn;
        public bool red4;

        internal KeyValuePair<bool, string> vc(string path, string version, string localPath)
        {
            string confinedPath, reason;
            // The local path is confined before any request. On refusal, an ERR_LOCAL_PATH result
            // with the reason is returned and nothing is sent.
            if (!ConfineAgentIo(localPath, true, fvGid, out confinedPath, out reason))
            {
                return new KeyValuePair<bool, string>(false, "{\"ok\":false,\"error\":\"ERR_LOCAL_PATH\",\"reason\":\"" + JEsc(reason) + "\"}");
            }
            // grant_id and project_id are left out when empty. The prefix stays unclosed so the
            // lambda can add the line range and the brace.
            string requestBase = "{"
                + (fvGid != "" ? "\"grant_id\":\"" + JEsc(fvGid) + "\"," : "")
                + (fvPn != "" ? "\"project_id\":\"" + JEsc(fvPn) + "\"," : "")
                + "\"path\":\"" + JEsc(path) + "\",\"version\":\"" + JEsc(version) + "\"";
            bool saved;
            // The lambda builds the same range body as eo.vb over requestBase. The returned pair
            // carries the saved flag from FileVersionSave, not the HTTP outcome.
            string result = FileVersionSave(
                (int startLine, int endLine) =>
                {
                    bool ok;
                    string response = Forward("POST", "/mcp/bridge/file_versions",
                        requestBase + ",\"start_line\":" + Math.Max(1, startLine).ToString()
                        + (endLine > 0 ? ",\"end_line\":" + endLine.ToString() : "") + "}", out ok);
                    return new KeyValuePair<bool, string>(ok, response);
                },
                path, version, confinedPath, fvGid, red4, out saved);
            return new KeyValuePair<bool, string>(saved, result);
        }
    }

    private sealed class er
    {
        public string fvBase;

        /// <summary>
        /// Same range handling as vb, over fvBase, which must likewise be an unclosed JSON object.
        /// </summary>
        internal KeyValuePair<bool, string> ve(int startLine, int endLine)
        {
            bool ok;
            string response = Forward("POST", "/mcp/bridge/file_versions",
                fvBase + ",\"start_line\":" + Math.Max(1, startLine).ToString()
                + (endLine > 0 ? ",\"end_line\":" + endLine.ToString() : "") + "}", out ok);
            return new KeyValuePair<bool, string>(ok, response);
        }
    }

    internal enum BridgeWait
    {
        Answered = 0,
        TimedOut = 1,
        Silent = 2,
    }
}
