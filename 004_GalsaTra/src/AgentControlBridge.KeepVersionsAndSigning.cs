/*
 * Gathers the keep-version fields of one or more server answers into one JSON fragment, and runs
 * the signed coworking order exchange with the cloud. ProposeSigned posts a prepare request that
 * carries the order bytes. It checks the signing payload the cloud returns against what was sent
 * and against this computer's identities, has the injected Signer sign it, then posts a commit
 * with the signature. The signing hooks are static delegates set from outside, and Ready stays
 * false until Signer and DevcertId are both set. The small JSON readers and writers below search
 * raw text rather than parse it, and every failure becomes a JSON error string plus an HTTP-style
 * status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace GalsaTra
{
    internal static partial class AgentControlBridge
    {
        internal sealed partial class KeepVersionsAcc
        {
            /// <summary>
            /// Entry lists are capped at 500 kept, 100 not kept and 200 would-not-keep, while the
            /// matching counters keep summing every answer, so a count can exceed the entries
            /// listed: two answers of 300 kept each give a count of 600 with 500 entries.
            /// </summary>
            readonly List<string> _kept = new List<string>();
            readonly List<string> _not = new List<string>();
            readonly List<string> _wouldNot = new List<string>();
            /// <summary>
            /// An answer with neither count key is ignored entirely and does not mark the
            /// accumulator as seen. An answer with one of them adds its counts to the running
            /// totals and appends its array objects until each list reaches its cap. A later
            /// non-empty note replaces an earlier one.
            /// </summary>
            internal void Add(string raw)
            {
                if (string.IsNullOrEmpty(raw)) return;
                if (raw.IndexOf("\"kept_versions_count\"", StringComparison.Ordinal) < 0
                    && raw.IndexOf("\"versions_would_keep\"", StringComparison.Ordinal) < 0) return;
                // Json uses this flag to tell a server that reported nothing apart from one that
                // reported zero kept versions.
                _seen = true;
                _keptN += JInt(raw, "kept_versions_count", 0);
                _notN += JInt(raw, "versions_not_kept_count", 0);
                _would += JInt(raw, "versions_would_keep", 0);
                foreach (string e in AgentMcpServer.SplitTopLevelObjectsForBridge(ExtractJsonArray(raw, "kept_versions"))) if (_kept.Count < 500) _kept.Add(e);
                foreach (string e in AgentMcpServer.SplitTopLevelObjectsForBridge(ExtractJsonArray(raw, "versions_not_kept"))) if (_not.Count < 100) _not.Add(e);
                _wouldNotN += JInt(raw, "versions_would_not_keep_count", 0);
                foreach (string e in AgentMcpServer.SplitTopLevelObjectsForBridge(ExtractJsonArray(raw, "versions_would_not_keep"))) if (_wouldNot.Count < 200) _wouldNot.Add(e);
                string nt = JStr(raw, "keep_version_note");
                if (nt != "") _note = nt;
            }
            /// <summary>
            /// Returns a fragment that starts with a comma and has no braces, so the caller splices
            /// it into an object it already opened. When nothing was seen, it reports
            /// keep_version_unsupported with a fixed warning. Otherwise a dry run reports what
            /// would be kept and a real run reports what was kept.
            /// </summary>
            internal string Json(bool dryRun)
            {
                if (!_seen)
                {
                    return ",\"keep_version_unsupported\":true,\"keep_version_note\":\"" + JEsc("The GalsaTra server did not report any kept version (a server older than 13.2.49.79 ignores keep_version): treat these files as deleted WITHOUT a version, and check file_versions before relying on one.") + "\"";
                }
                StringBuilder s = new StringBuilder();
                if (dryRun) s.Append(",\"versions_would_keep\":").Append(_would);
                else
                {
                    // A real run always lists kept_versions, even when empty; the not-kept pair
                    // appears only when at least one file had no version.
                    s.Append(",\"kept_versions_count\":").Append(_keptN).Append(",\"kept_versions\":[").Append(string.Join(",", _kept.ToArray())).Append("]");
                    if (_notN > 0) s.Append(",\"versions_not_kept_count\":").Append(_notN).Append(",\"versions_not_kept\":[").Append(string.Join(",", _not.ToArray())).Append("]");
                }
                // The would-not-keep pair is written only for a dry run with a positive count.
                if (dryRun && _wouldNotN > 0) s.Append(",\"versions_would_not_keep_count\":").Append(_wouldNotN).Append(",\"versions_would_not_keep\":[").Append(string.Join(",", _wouldNot.ToArray())).Append("]");
                // A dry run uses the last note the server sent and falls back to a built sentence;
                // a real run ignores the server note and always builds its own from the counts.
                if (dryRun)
                    s.Append(",\"keep_version_note\":\"").Append(JEsc(_note ?? ("DRY RUN: nothing was kept. The real delete_path with keep_version:true would keep the last version of " + _would + " file(s)."))).Append("\"");
                else
                    s.Append(",\"keep_version_note\":\"").Append(JEsc("The last version of " + _keptN + " deleted file(s) is kept in the GalsaTra version store: restore_version with the path and the version string puts a file back where it was (file_versions lists them). " + (_notN > 0 ? _notN + " deleted file(s) have NO kept version (versions_not_kept says why)." : "Every deleted file has its version."))).Append("\"");
                return s.ToString();
            }
        }

        /// <summary>
        /// At starts at DateTime.MinValue and the strings start empty, so a fresh state compares
        /// earlier than any recorded time and never holds null strings.
        /// </summary>
        private sealed class PromptBeatState
        {
            public DateTime At = DateTime.MinValue;
            public string Outcome = "";
            public string Raw = "";
        }

        internal sealed class OldToolsCaller
        {
            public int Pid;
            public DateTime FirstUtc;
            public DateTime LastUtc;
            public DateTime ToldUtc;
            public bool ToldFull;
            public int Opens;
            public string Version = "";
            public string Runtime = "";
            public string Project = "";
        }

        /// <summary>
        /// Post has the same parameters and result as DispatchSigning.Poster, so it can be handed
        /// to ProposeSigned as the poster once Bearer is set.
        /// </summary>
        private sealed class CoordPoster
        {
            public string Bearer;
            internal bool Post(string path, string body, out int status, out string raw)
            {
                AgentExecutorClient.BatchResult r = AgentExecutorClient.CoordPost(Bearer, path, body, 150000);
                // With no result from CoordPost, status becomes 0 and raw becomes null.
                status = r != null ? r.HttpStatus : 0;
                raw = r != null ? r.RawData : null;
                // True only when an answer arrived with a positive status and a non-empty body;
                // ProposeSigned treats false as the cloud not answering.
                return r != null && r.HttpStatus > 0 && !string.IsNullOrEmpty(r.RawData);
            }
        }
    }

    /// <summary>
    /// The hooks are filled in from outside before use: Signer and DevcertId are required by Ready,
    /// while Register and AgentHostVersion may stay null.
    /// </summary>
    public static class DispatchSigning
    {
        /// <summary>
        /// The transport's shape: false means no usable answer was received, and status and raw
        /// then hold whatever the transport set.
        /// </summary>
        public delegate bool Poster(
            string pathPhp, string body, out int status, out string raw);
        /// Signs the payload: the devcert id at 0 and the signature at 1.
        public static Func<byte[], string[]> Signer;
        /// The id of this computer's certificate.
        public static Func<string> DevcertId;
        /// Registers this computer at the cloud for the site; true when
        /// it was registered.
        public static Func<string, bool> Register;
        /// The version of the host, sent with the prepare request.
        public static Func<string> AgentHostVersion;

        /// <summary>
        /// Both the prepare and the commit requests are posted to this one route; their action
        /// field tells them apart.
        /// </summary>
        public const string Route = "/agent/coworking.php";
        public const string NotSignableCode = "DISPATCH_SIGNING_UNAVAILABLE";
        public const string MismatchCode = "DISPATCH_PREPARE_MISMATCH";
        public const string NotSignableText = "This GalsaTra cannot sign the "
            + "order: the task was not proposed. Coworking needs the GalsaTra "
            + "app (13.2.49.94 or later) running on this computer and "
            + "signed in: it registers the order (who asked, your agent, "
            + "this computer, the exact prompt) and signs it with this "
            + "computer's key before anything is sent. Do the task yourself, "
            + "or open the GalsaTra app and try again.";
        public static bool Ready => Signer != null && DevcertId != null;

        /// The whole signing protocol: prepare, check, sign, commit. A
        /// problem becomes a structured JSON error: 409 when nothing was
        /// sent, 502 when the cloud did not answer.
        public static int ProposeSigned(
            Poster post, string site, string sessionId, string args,
            string installationId, string clientVersion, out string raw)
        {
            // Without both required hooks nothing is posted at all; 409 marks a refusal where no
            // request left this computer.
            if (!Ready)
            {
                raw = Err(NotSignableCode, NotSignableText, false);
                return 409;
            }
            // The installation id is sent and also hashed into the check of the returned payload,
            // so an empty one stops the call before any request.
            if (string.IsNullOrEmpty(installationId))
            {
                raw = Err(NotSignableCode, "This GalsaTra has no installation "
                    + "id: the order cannot be signed. Nothing was sent.", false);
                return 409;
            }

            // A computer without a certificate is registered first.
            string did = null;
            // A throwing DevcertId counts as a missing certificate. Registration is tried once
            // here in that case and its result is ignored, because the prepare below runs either
            // way.
            try { did = DevcertId(); } catch (Exception) { did = null; }
            if (string.IsNullOrEmpty(did) && Register != null)
            {
                try { Register(site); } catch (Exception) { }
            }

            // Empty arguments are sent as the two bytes of {}. These exact bytes are hashed, keyed
            // and base64url-encoded, so the fingerprint the cloud returns can be compared with
            // what was really sent.
            byte[] dir = Encoding.UTF8.GetBytes(
                string.IsNullOrEmpty(args) ? "{}" : args);
            string dirSha = Sha256Hex(dir);
            // The same session and the same argument bytes give the same key, so repeating a
            // proposal sends an identical idempotency_key.
            string key = IdempotencyKey(sessionId, dir);
            string host = null;
            // The host version is optional: when it is missing, or when the hook throws, the field
            // is left out of the body rather than sent empty.
            try { host = AgentHostVersion != null ? AgentHostVersion() : null; } catch (Exception) { host = null; }
            string prepBody = "{\"site_name\":\"" + Esc(site)
                + "\",\"action\":\"prepare\",\"session_id\":\"" + Esc(sessionId)
                + "\",\"installation_id\":\"" + Esc(installationId)
                + "\",\"client_version\":\"" + Esc(clientVersion)
                + "\",\"idempotency_key\":\"" + key + "\""
                + (string.IsNullOrEmpty(host) ? "" : ",\"agent_host_version\":\"" + Esc(host) + "\"")
                + ",\"source_directive_b64\":\"" + B64u(dir) + "\"}";

            int st; string raw0;
            // A false from the poster is reported as unreachable with 502 and the retryable flag,
            // since there is no answer to read.
            if (!post(Route, prepBody, out st, out raw0))
            {
                raw = Unreachable(); return 502;
            }
            // The cloud does not know this computer yet: register now and
            // prepare once more before giving up.
            if (!IsOk(st, raw0) && Str(raw0, "code") == "ERR_DX_DEVICE_NOT_ENROLLED" && Register != null)
            {
                // Only a successful registration leads to a second prepare; when registration
                // fails, the first refusal falls through to the check below and is passed on.
                bool reg = false;
                try { reg = Register(site); } catch (Exception) { reg = false; }
                if (reg && !post(Route, prepBody, out st, out raw0))
                {
                    raw = Unreachable(); return 502;
                }
            }
            // A refusal from the cloud is returned with its own body and status; a body-less
            // answer is replaced by the unreachable message, and a non-positive status by 502.
            if (!IsOk(st, raw0))
            {
                raw = string.IsNullOrEmpty(raw0) ? Unreachable() : raw0;
                return st > 0 ? st : 502;
            }
            // The same request was already committed: its answer is
            // passed on as it is.
            if (raw0.IndexOf("\"already_committed\":true", StringComparison.Ordinal) >= 0)
            {
                // The earlier answer is returned unchanged with 200, and nothing is signed or
                // committed.
                raw = raw0;
                return 200;
            }

            string dsp = Str(raw0, "dispatch_id");
            string paySig = Str(raw0, "signing_payload");
            string respSha = Str(raw0, "source_directive_sha256");
            int rev = Int(raw0, "revision");
            // B64uDec gives null for an absent or malformed payload, and Check rejects that first.
            byte[] pae = B64uDec(paySig);
            // Check returns null when every field matches and otherwise returns a short reason,
            // which is placed inside the mismatch message; nothing is signed in that case.
            string bad = Check(pae, dsp, rev, dirSha, respSha, installationId, sessionId);
            if (bad != null)
            {
                raw = Err(MismatchCode, "GalsaTra did not sign the prepared "
                    + "order (" + bad + "): nothing was recorded and nothing "
                    + "runs. Try again; if it repeats, tell the people of the project.", false);
                return 409;
            }
            string[] s = null;
            // The signer must return at least two non-empty strings, the certificate id and then
            // the signature; anything less, or an exception, becomes a refusal with 409.
            try { s = Signer(pae); } catch (Exception) { s = null; }
            if (s == null || s.Length < 2 || string.IsNullOrEmpty(s[0])
                || string.IsNullOrEmpty(s[1]))
            {
                raw = Err(NotSignableCode, "This computer could not sign the "
                    + "order: nothing was sent.", false);
                return 409;
            }
            // The commit names the prepared dispatch and revision and carries the signature pair;
            // the revision is written with the invariant culture so it stays plain digits.
            string comBody = "{\"site_name\":\"" + Esc(site)
                + "\",\"action\":\"commit\",\"session_id\":\"" + Esc(sessionId)
                + "\",\"installation_id\":\"" + Esc(installationId)
                + "\",\"dispatch_id\":\"" + Esc(dsp)
                + "\",\"revision\":" + rev.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ",\"signature\":{\"devcert_id\":\"" + Esc(s[0])
                + "\",\"sig\":\"" + Esc(s[1]) + "\"}}";
            if (!post(Route, comBody, out st, out raw0))
            {
                raw = Unreachable(); return 502;
            }
            // Whatever the commit answers, success or refusal, is passed on with its status; only
            // an empty body becomes the unreachable message, and only a non-positive status
            // becomes 502.
            raw = string.IsNullOrEmpty(raw0) ? Unreachable() : raw0;
            return st > 0 ? st : 502;
        }
        /// <summary>
        /// Hashes the prefix text, the session id and the argument bytes together, then keeps the
        /// first 40 of the 64 hex digits behind an auto: prefix. A null session id or directive
        /// adds nothing, so it hashes like an empty one.
        /// </summary>
        public static string IdempotencyKey(string sessionId, byte[] directive)
        {
            List<byte> all = new List<byte>(
                Encoding.UTF8.GetBytes("dxa-bridge-idem|" + sessionId + "|"));
            all.AddRange(directive ?? new byte[0]);
            return "auto:" + Sha256Hex(all.ToArray()).Substring(0, 40);
        }
        /// <summary>
        /// Null for an empty grant; otherwise ags: followed by the first 16 hex digits of a hash of
        /// the grant, which is the form Check expects in assigning_agent_session_id.
        /// </summary>
        public static string AgentSessionRef(string grant)
        {
            return string.IsNullOrEmpty(grant) ? null
                : "ags:" + Sha256Hex(Encoding.UTF8.GetBytes(
                      "dxa-agent-session|" + grant)).Substring(0, 16);
        }
        /// <summary>
        /// The tests run in a fixed order and return the first failure as a reason phrase. They
        /// cover the fingerprints, strict UTF-8 text, the dsr.v1 schema, the same dispatch with a
        /// revision of at least 1, and the installation hash. They also cover this computer's
        /// certificate id, the agent session when one is given, and a creation time within Skew of
        /// UtcNow. A null result means the payload may be signed.
        /// </summary>
        internal static string Check(byte[] payload, string dsp, int rev,
            string dirSha, string respDirSha, string installationId,
            string sessionId = null)
        {
            if (payload == null || payload.Length == 0)
                return "no signing payload";
            if (!string.Equals(respDirSha, dirSha, StringComparison.Ordinal))
                return "the server fingerprint of the request is not the "
                     + "one of the bytes sent";
            string txt;
            // The decoder is built to throw on invalid bytes, so malformed UTF-8 is refused
            // instead of being read with substitute characters.
            try { txt = new UTF8Encoding(false, true).GetString(payload); }
            catch (Exception) { return "the signing payload is not UTF-8"; }
            if (Str(txt, "schema") != "dsr.v1") return "unknown signing payload";
            // An empty dispatch id or a revision below 1 fails even when both sides agree, so a
            // payload with missing fields, which read as empty and 0, cannot pass as matching.
            if (Str(txt, "dispatch_id") != dsp || dsp == "" || Int(txt, "revision") != rev || rev < 1)
                return "the payload is for another order";
            if (Str(txt, "source_directive_sha256") != dirSha)
                return "the payload does not carry the fingerprint of the request";
            // The payload carries the hashed form, so the local id goes through InstallationHash
            // before the comparison.
            if (Str(txt, "sending_installation_hash") != InstallationHash(installationId))
                return "the payload names another computer";
            string did = null;
            try { did = DevcertId(); } catch (Exception) { did = null; }
            if (string.IsNullOrEmpty(did) || Str(txt, "devcert_id") != did)
                return "the payload names another device certificate";
            // Without a session id this test is skipped; with one, the payload must hold its
            // AgentSessionRef rather than the raw id.
            if (sessionId != null && Str(txt, "assigning_agent_session_id") != AgentSessionRef(sessionId))
                return "the payload names another agent session";
            DateTime when;
            // Times without an offset are read as UTC and times with one are converted to UTC, so
            // the gap below compares like with like.
            if (!DateTime.TryParse(Str(txt, "created_at"),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal, out when))
                return "the payload has no time";
            TimeSpan gap = UtcNow() - when;
            // The window is symmetric and inclusive: a payload stamped exactly 5 minutes ago
            // passes, one stamped 5 minutes and 1 second ago fails, and the same holds for times
            // ahead of the clock.
            if (gap > Skew || gap < -Skew)
                return "the payload time is more than 5 minutes away from this "
                     + "computer's clock";
            return null;
        }
        /// <summary>
        /// Trims and lowercases before hashing, so ' AB12 ' and 'ab12' give the same hash; null
        /// hashes like an empty id.
        /// </summary>
        public static string InstallationHash(string installationId)
        {
            return Sha256Hex(Encoding.UTF8.GetBytes(
                "galsatra-installation|"
                + (installationId ?? "").Trim().ToLowerInvariant()));
        }
        /// <summary>
        /// Lowercase hex of the SHA-256 digest, always 64 characters; null is hashed as empty
        /// input.
        /// </summary>
        public static string Sha256Hex(byte[] b)
        {
            using (System.Security.Cryptography.SHA256 x =
                   System.Security.Cryptography.SHA256.Create())
            {
                byte[] h = x.ComputeHash(b ?? new byte[0]);
                System.Text.StringBuilder s =
                    new System.Text.StringBuilder(64);
                foreach (byte z in h) s.Append(z.ToString("x2"));
                return s.ToString();
            }
        }
        /// <summary>
        /// Base64url without padding: '+' becomes '-', '/' becomes '_' and the trailing '=' are
        /// dropped, so the two bytes of {} encode as e30 instead of e30=.
        /// </summary>
        public static string B64u(byte[] b)
        {
            return Convert.ToBase64String(b ?? new byte[0])
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        /// <summary>
        /// Reverses B64u and returns null for anything it cannot decode instead of throwing.
        /// </summary>
        public static byte[] B64uDec(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Only the url-safe alphabet is accepted, so standard base64 containing '+', '/' or
            // padding is refused here.
            foreach (char ch in s)
                if (!(ch >= 'A' && ch <= 'Z') && !(ch >= 'a' && ch <= 'z')
                    && !(ch >= '0' && ch <= '9') && ch != '-' && ch != '_')
                    return null;
            string t = s.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length, so e30 has length 3 and becomes e30=. A length
            // one above a multiple of four cannot come from whole bytes and gives null.
            switch (t.Length % 4) { case 2: t += "=="; break;
                                    case 3: t += "="; break;
                                    case 1: return null; }
            try { return Convert.FromBase64String(t); }
            catch (FormatException) { return null; }
        }
        /// <summary>
        /// Needs status 200 and the exact text "ok":true, with no spaces, somewhere in the body.
        /// </summary>
        static bool IsOk(int st, string raw)
        {
            return st == 200 && !string.IsNullOrEmpty(raw)
                && raw.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
        }
        /// <summary>
        /// Marked retryable, unlike the refusals built by Err, which all pass false.
        /// </summary>
        static string Unreachable()
        {
            return "{\"ok\":false,\"error\":\"CLOUD_UNREACHABLE\",\"retryable\":true,"
                 + "\"reason\":\"The GalsaTra cloud did not answer. Check "
                 + "coworking_task_status before proposing again.\"}";
        }
        /// <summary>
        /// The code goes into both the error field and the code field without escaping; only the
        /// reason is escaped.
        /// </summary>
        static string Err(string code, string reason, bool retry)
        {
            return "{\"ok\":false,\"error\":\"" + code + "\",\"code\":\"" + code
                 + "\",\"retryable\":" + (retry ? "true" : "false")
                 + ",\"reason\":\"" + Esc(reason) + "\"}";
        }
        static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') { b.Append('\\').Append(c); }
                else if (c < 0x20) { b.Append("\\u").Append(((int)c).ToString("x4")); }
                else b.Append(c);
            }
            return b.ToString();
        }
        /// <summary>
        /// Finds the first occurrence of the quoted key anywhere in the text, at any depth, skips
        /// colons and whitespace, and reads a quoted string. A missing key, a value that is not a
        /// string or an unterminated string gives an empty string. The escapes n, t and r become
        /// their characters, and for any other escape the character after the backslash is kept.
        /// </summary>
        static string Str(string j, string key)
        {
            if (string.IsNullOrEmpty(j)) return "";
            int i = j.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return "";
            i += key.Length + 2;
            while (i < j.Length && (j[i] == ' ' || j[i] == ':' || j[i] == '\t' || j[i] == '\r' || j[i] == '\n')) i++;
            if (i >= j.Length || j[i] != '"') return "";
            StringBuilder b = new StringBuilder();
            for (int k = i + 1; k < j.Length; k++)
            {
                char c = j[k];
                if (c == '\\' && k + 1 < j.Length)
                {
                    char e = j[++k];
                    b.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e);
                }
                else if (c == '"') return b.ToString();
                else b.Append(c);
            }
            return "";
        }
        /// <summary>
        /// Reads an unsigned run of digits after the key. A missing key, a sign, a quoted number or
        /// a value too large for int gives 0. Only spaces and colons are skipped here, not tabs or
        /// line breaks.
        /// </summary>
        static int Int(string j, string key)
        {
            if (string.IsNullOrEmpty(j)) return 0;
            int i = j.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return 0;
            i += key.Length + 2;
            while (i < j.Length && (j[i] == ' ' || j[i] == ':')) i++;
            int s = i;
            while (i < j.Length && j[i] >= '0' && j[i] <= '9') i++;
            int v;
            return i > s && int.TryParse(j.Substring(s, i - s), out v) ? v : 0;
        }
        /// <summary>
        /// A replaceable clock read by Check, so the time window can be tested against a fixed
        /// moment.
        /// </summary>
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;
        public static readonly TimeSpan Skew = TimeSpan.FromMinutes(5);
}
}
