/*
 * Checks a JSON list of version-save requests, hands each valid entry in order to the salva
 * callback, and builds one JSON summary of the outcomes. The callback gets path, version and
 * local_path and returns a success flag with the bridge's reply text. After validation, every
 * entry is tried even when earlier ones fail. The caller reads the summary, ok and err together:
 * err is set only when the input was rejected.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalsaTra {

// TOOL MCP `file_versions`: salva copie-versione di file cloud tramite il bridge.
static class AgentMcpVersionSaves {

    // `saves` = una lista di 1..50 oggetti {path, version, local_path}. Tutte le
    // voci si validano prima di toccare il bridge; poi ogni voce va al bridge e il
    // suo esito torna in `results`, con `saved` = quante sono andate a buon fine.
    internal static string Saves(string raw,
                                 Func<string, string, string, KeyValuePair<bool, string>> salva,
                                 out bool ok, out string err) {
        ok = false;
        err = null;
        object radice = MiniJson.Parse(raw ?? "");
        List<object> voci = radice as List<object>;
        // A result that is not a list, an empty list, or more than 50 entries all give a null
        // return, ok false and err set.
        if (voci == null || voci.Count == 0 || voci.Count > 50) {
            err = "file_versions: 'saves' must be a list of 1 to 50 objects {path, version, local_path}. Nothing was saved.";
            return null;
        }
        List<string[]> cosa = new List<string[]>();
        HashSet<string> visti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < voci.Count; i++) {
            Dictionary<string, object> v = voci[i] as Dictionary<string, object>;
            string path = MiniJson.Str(v, "path").Trim();
            string version = MiniJson.Str(v, "version").Trim();
            string localPath = MiniJson.Str(v, "local_path").Trim();
            if (v == null || path == "" || version == "" || localPath == "") {
                err = "file_versions: saves[" + i + "] needs path, version and local_path. Nothing was saved.";
                return null;
            }
            // Backslashes become slashes before the case-insensitive set check, so "C:\out\a.txt"
            // and "c:/OUT/a.txt" count as the same target and are rejected as a duplicate.
            string chiave = localPath.Replace('\\', '/'); // la minus/maius non contano
            if (!visti.Add(chiave)) {
                err = "file_versions: two saves write the same local_path '" + localPath + "'. Nothing was saved.";
                return null;
            }
            cosa.Add(new[] { path, version, localPath });
        }

        int fatti = 0;
        StringBuilder esito = new StringBuilder();
        for (int i = 0; i < cosa.Count; i++) {
            KeyValuePair<bool, string> r;
            // An exception from salva becomes a failed entry with a BRIDGE_UNREACHABLE JSON result
            // carrying the message, so the remaining entries are still tried.
            try { r = salva(cosa[i][0], cosa[i][1], cosa[i][2]); }
            catch (Exception e) { r = new KeyValuePair<bool, string>(false, "{\"ok\":false,\"error\":\"BRIDGE_UNREACHABLE\",\"reason\":" + MiniJson.Q(e.Message) + "}"); }
            if (r.Key) fatti++;
            if (i > 0) esito.Append(',');
            esito.Append("{\"path\":").Append(MiniJson.Q(cosa[i][0]))
                 .Append(",\"version\":").Append(MiniJson.Q(cosa[i][1]))
                 .Append(",\"ok\":").Append(r.Key ? "true" : "false")
                 // Risposta del bridge: inline se e' JSON, altrimenti come stringa escapata.
                 .Append(",\"result\":");
            KeyValuePair<bool, string> arriva = r;
            object anteprima = MiniJson.ParseObject(arriva.Value);
            string scritto;
            // A null reply is written as an empty JSON string.
            if (anteprima != null) scritto = arriva.Value; else scritto = MiniJson.Q(arriva.Value ?? "");
            esito.Append(scritto).Append('}');
        }
        // ok is true only when every entry succeeded, and then partial is left out; otherwise
        // partial tells whether at least one entry succeeded.
        ok = fatti == cosa.Count;
        // pAperta always has 8 pieces, so parti[8] receives the results and parti[9] closes the
        // array and object. Example: 3 asked, 2 saved gives
        // {"ok":false,"saved":2,"asked":3,"partial":true,"results":[...]}.
        string[] parti = new string[10];
        string[] pAperta = new[] { "{\"ok\":", ok ? "true" : "false", ",\"saved\":", fatti.ToString(), ",\"asked\":", cosa.Count.ToString(), ok ? "" : ",\"partial\":" + (fatti > 0 ? "true" : "false"), ",\"results\":[" };
        Array.Copy(pAperta, parti, pAperta.Length);
        parti[pAperta.Length] = esito.ToString();
        parti[parti.Length - 1] = "]}";
        return String.Join("", parti);
    }
}
}
