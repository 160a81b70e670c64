/*
 * The scan routes of the loopback bridge: the reads of the exec plane that search or sum up the
 * project's files instead of returning them (grep_batch = GREP, php_symbols = PHPMAP, error_log =
 * LOGSCAN, inspect_data = DATASCAN, leftovers = LEFTOVERS, file_versions = VERSIONS, the read ops
 * RemoteApi.PacerReadOps names), and code_map, which AgentMcpCodeMap relays to the cloud's map.
 * Like the other reads they run with grant_id or with project_name alone; every path named must
 * stay inside the project.
 */
using System.Collections.Generic;
using System.Net;

namespace GalsaTra
{
    internal static partial class AgentControlBridge
    {
        /// <summary>The exec-plane op behind each scan route.</summary>
        static readonly Dictionary<string, string> _scanOpOf = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "grep_batch", "GREP" }, { "php_symbols", "PHPMAP" }, { "error_log", "LOGSCAN" },
            { "inspect_data", "DATASCAN" }, { "leftovers", "LEFTOVERS" }, { "file_versions", "VERSIONS" },
        };

        /// <summary>One scan: the body, less the bridge's own keys, as the op's request.</summary>
        static void ScanRoute(HttpListenerContext ctx, string op, string body)
        {
            AgentGrant g;
            string project = CallProject(ctx, body, out g);
            if (project == null) return;
            var paths = new List<string>();
            if (JStr(body, "path") != "") paths.Add(JStr(body, "path"));
            if (MiniJson.Parse(TopLevelArray(body, "paths") ?? "") is List<object> arr)
                foreach (object o in arr) if (o is string s) paths.Add(s);
            foreach (string p in paths)
                if (AgentAuthorizationCore.ReadPathAllowedRel(p) == null)
                {
                    Respond(ctx, 403, "{\"ok\":false,\"error\":\"PATH_DENIED\",\"path\":\"" + JEsc(p) + "\",\"reason\":\"path escapes the project root, or is a .sync / .galsatra control file: nothing was read\"}");
                    return;
                }
            string tok = AgentToken(ctx, g, project, false);
            if (tok == null) return;
            string payload = WithoutTopKeys(body, "grant_id", "project_name", "site_name", "out_file", "environment", "local_dir").Trim();
            string cloudBody = "{\"project_id\":" + MiniJson.Q(ProjectRef.Wire(project)) + ",\"op\":\"" + op + "\""
                + (payload.Length > 2 ? "," + payload.Substring(1) : "}");
            RelayExec(ctx, AgentExecutorClient.CoordPost(tok, "/agent/ftp/exec.php", cloudBody, 600000), op + "_FAILED", false);
        }

        /// <summary>code_map: the body AgentMcpCodeMap.BridgeBody built, relayed to the cloud's map.</summary>
        static void CodeMapRoute(HttpListenerContext ctx, string body)
        {
            AgentGrant g;
            string project = CallProject(ctx, body, out g);
            if (project == null) return;
            string tok = AgentToken(ctx, g, project, false);
            if (tok == null) return;
            KeyValuePair<int, string> r = AgentMcpCodeMap.BridgeRelay(ProjectRef.Wire(project), body, tok);
            Respond(ctx, r.Key, r.Value);
        }
    }
}
