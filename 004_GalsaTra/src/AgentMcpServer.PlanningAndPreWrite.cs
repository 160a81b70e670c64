using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GalsaTra {
    // El cliente MCP conoce su herramienta (Edit, Write...) pero no sabe que edita
    // por GalsaTra ni como avisarnos: este proceso es ese cable.
    internal static partial class AgentMcpServer {

        internal static string PlanEnvDigest(string pr) {
            try {
                Dictionary<string, object> o = MiniJson.ParseObject(pr ?? ""), data = MiniJson.Obj(o, "data");
                if (data == null) data = o;
                Dictionary<string, object> pe = MiniJson.Obj(data, "planning_environment");
                if (pe == null) return null;
                string rt = MiniJson.Str(pe, "rules_text"); // 95.4
                StringBuilder sb = new StringBuilder(
                    (rt.Length > 0 ? "RULES & PLANNING for these files (rules revision " : "PLANNING & ENVIRONMENT for these files (environment revision ")
                    + (int)MiniJson.Num(pe, "environment_revision", 0) + ", planning revision "
                    + (int)MiniJson.Num(pe, "planning_revision", 0) + (rt.Length > 0 ? "). Your change must follow the rules and stay compatible with the planning:\n" : "). Your change must fit the environment and stay compatible with the planning:\n"));
                if (rt.Length > 0) sb.Append(rt.TrimEnd('\n')).Append("\n");
                else { // retrocompat: servidor sin rules_text → línea por línea
                List<object> env = MiniJson.Arr(pe, "environment");
                int envN = 0;
                if (env != null) foreach (object ev in env) { Dictionary<string, object> d = ev as Dictionary<string, object>; if (d == null) continue; envN++;
                    sb.Append("- ENV [").Append(MiniJson.Str(d, "scope")).Append("] ").Append(MiniJson.Str(d, "category")).Append(" ").Append(MiniJson.Str(d, "name")).Append(" = ").Append(OneLine(MiniJson.Str(d, "value"), 140));
                    string ver = MiniJson.Str(d, "version"); if (ver != "") sb.Append(" " + ver);
                    sb.Append(" (").Append(MiniJson.Str(d, "source")).Append(")");
                    string av = MiniJson.Str(d, "availability"); if (av != "") sb.Append(" " + av);
                    List<object> inc = MiniJson.Arr(d, "incompatible");
                    if (inc != null && inc.Count > 0) { List<string> incs = new List<string>(); foreach (object x in inc) if (x is string) incs.Add((string)x); sb.Append(" - INCOMPATIBLE: ").Append(string.Join(", ", incs.ToArray())); }
                    sb.Append("\n"); }
                int envTot = (int)MiniJson.Num(pe, "environment_total", envN);
                if (envN == 0) sb.Append("- ENVIRONMENT: none declared for these files - runtime, versions and constraints are UNKNOWN: verify before relying on them (get_environment).\n");
                else if (envTot > envN) sb.Append("- (").Append(envTot - envN).Append(" more environment items: get_environment)\n");
                }
                List<object> dn = MiniJson.Arr(pe, "do_not_edit");
                if (dn != null) foreach (object dv in dn) { Dictionary<string, object> d = dv as Dictionary<string, object>; if (d == null) continue;
                    sb.Append("- DO NOT EDIT ").Append(MiniJson.Str(d, "touches")).Append(" (").Append(MiniJson.Str(d, "id")).Append(": ").Append(MiniJson.Str(d, "name")).Append(")");
                    string no = MiniJson.Str(d, "notes"); if (no != "") sb.Append(" - ").Append(OneLine(no, LIVE_LINE_PATHS));
                    sb.Append("\n"); }
                string ts = MiniJson.Str(pe, "target_state");
                if (ts != "") sb.Append("- PLANNING target state: ").Append(OneLine(ts, 220)).Append("\n");
                List<object> plan = MiniJson.Arr(pe, "planning");
                int planN = 0;
                if (plan != null) foreach (object pv in plan) { Dictionary<string, object> d = pv as Dictionary<string, object>; if (d == null) continue; planN++;
                    string cat = MiniJson.Str(d, "category");
                    string ap = MiniJson.Str(d, "applies_to");
                    long votes = MiniJson.Num(d, "votes", 0);
                    string vtxt = votes > 0 ? ", " + votes + (votes == 1 ? " vote" : " votes") : "";
                    sb.Append("- PLANNING ").Append(WithCode(MiniJson.Str(d, "id"), MiniJson.Str(d, "short_code")))
                      .Append(" (").Append(MiniJson.Str(d, "status")).Append(cat != "" ? ", " + cat : "")
                      .Append(ap != "" ? ", applies to " + ap : "").Append(vtxt).Append(") ")
                      .Append(OneLine(MiniJson.Str(d, "title"), 120));
                    string obj = MiniJson.Str(d, "objective");
                    if (obj != "") sb.Append(" -> ").Append(OneLine(obj, LIVE_LINE_PATHS));
                    List<object> dnAspects = MiniJson.Arr(d, "do_not");
                    if (dnAspects != null && dnAspects.Count > 0) {
                        List<string> aspects = new List<string>();
                        foreach (object a in dnAspects) { if (a is string) aspects.Add((string)a); }
                        sb.Append(" | DO NOT: ").Append(OneLine(string.Join("; ", aspects.ToArray()), 240)); // 99.2
                    }
                    sb.Append("\n");
                }
                if (planN == 0) sb.Append("- PLANNING: no open planning item touches these files (search_planning for the rest).\n");
                return sb.ToString().TrimEnd('\n');
            } catch { return null; }
        }

        // Recuerda que contexto de entorno y de planificacion ya recibio la sesion.
        // fwd es la respuesta del forward de planning_preflight o el data de un
        // route_result con relevant.planning. Las revisiones van en el program_revisions
        // del forward (o en data para el route_result).
        internal static void RememberPlanningContext(object sessObj, string fwd, DateTime nowUtc) {
            McpSess s = sessObj as McpSess; if (s == null) return;
            Dictionary<string, object> o = MiniJson.ParseObject(fwd ?? ""); if (o == null) return;
            Dictionary<string, object> data = MiniJson.Obj(o, "data") ?? o;
            Dictionary<string, object> rel = MiniJson.Obj(data, "relevant"); if (rel == null) return;
            Dictionary<string, object> rev = MiniJson.Obj(data, "program_revisions");
            Dictionary<string, object> env = MiniJson.Obj(rel, "environment");
            if (env != null && env.ContainsKey("environments") && env["environments"] != null) {
                int er = (int)MiniJson.Num(env, "environment_revision", rev != null ? MiniJson.Num(rev, "environment", -1) : -1);
                if (er >= 0) s.EnvRevSeen = er;
            }
            Dictionary<string, object> planBlk = MiniJson.Obj(rel, "planning");
            if (planBlk != null) {
                int pr = (int)MiniJson.Num(planBlk, "planning_revision", rev != null ? MiniJson.Num(rev, "planning", -1) : -1);
                if (pr >= 0) {
                    if (pr != s.PlanRevSeen) s.PlanIdsSeen.Clear();
                    s.PlanRevSeen = pr;
                    List<string> pids = new List<string>();
                    CollectPlanIds(rel, pids, 0);
                    foreach (string pid in pids) s.PlanIdsSeen.Add(pid);
                }
            }
            s.PlanCtxAt = nowUtc;
        }
        internal static void RememberPlanningContextForTest(string gid, string fwd, DateTime nowUtc) {
            RememberPlanningContext(SessFor("{\"params\":{\"arguments\":{\"grant_id\":\"" + JEsc(gid) + "\"}}}"), fwd, nowUtc);
        }
        // Todo id de planificacion presente bajo un objeto "relevant" (las entradas de
        // planning usan la clave "id" con valor RDM-n/ROADMAP-n).
        private static void CollectPlanIds(object o, List<string> ids, int depth) {
            if (depth > 8 || o == null) return;
            Dictionary<string, object> dict = o as Dictionary<string, object>;
            if (dict != null) {
                foreach (KeyValuePair<string, object> kv in dict) {
                    // El prefijado acepta también el nombre viejo, ROADMAP-{n}, que sigue resolviendo.
                    if (kv.Key == "id" && kv.Value is string &&
                        (((string)kv.Value).StartsWith("RDM-", StringComparison.Ordinal)
                         || ((string)kv.Value).StartsWith("ROADMAP-", StringComparison.Ordinal))) { ids.Add((string)kv.Value); continue; }
                    if (kv.Key == "environment") continue; // los environment no son de planificacion
                    CollectPlanIds(kv.Value, ids, depth + 1);
                }
            } else { List<object> list = o as List<object>; if (list != null) foreach (object v in list) CollectPlanIds(v, ids, depth + 1); }
        }
        // Un pre-write no para por contexto que el agente ya tiene delante: cada hallazgo
        // nuevo del aviso es de contexto (ENVIRONMENT_CONTEXT con revision) o de
        // planificacion (PLANNING_CONTEXT con revision e ids), y planning_preflight ya
        // entrego esa revision y esos ids a la misma sesion. Se construye un texto corto
        // con lo saltado, o null (no se salta).
        internal static string PlanningContextAlreadyDelivered(object sessObj, string pr) {
            McpSess s = sessObj as McpSess;
            if (s == null || s.PlanCtxAt == DateTime.MinValue) return null;
            int warns = 0; List<string> entregado = new List<string>();
            foreach (string f in SplitTopLevelObjects(ExtractJsonArray(pr ?? "", "findings"))) {
                if (!Regex.IsMatch(f, "\"new_to_you\"\\s*:\\s*true")) continue; // 64.14: ya conocidos no son un warn
                if (!Regex.IsMatch(f, "\"warn\"\\s*:\\s*true")) continue;
                warns++;
                string k = JStr(f, "class"), key = JStr(f, "key");
                string[] parts = key.Split('|');
                if (k == "ENVIRONMENT_CONTEXT" && parts.Length >= 2 && parts[0] == "ENVIRONMENT_CONTEXT") {
                    int rev;
                    if (s.EnvRevSeen >= 0 && int.TryParse(parts[1], out rev) && rev == s.EnvRevSeen) entregado.Add("the ENVIRONMENT (revision " + rev + ")");
                    else return null; // contexto que no se sabe entregado: se avisa
                } else if (k == "PLANNING_CONTEXT" && parts.Length >= 3 && parts[0] == "PLANNING_CONTEXT") {
                    int rev;
                    if (s.PlanRevSeen < 0 || !int.TryParse(parts[1], out rev) || rev != s.PlanRevSeen) return null;
                    string[] ids = parts[2].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ids.Length == 0) return null;
                    foreach (string id in ids) if (!s.PlanIdsSeen.Contains(id.Trim())) return null;
                    entregado.Add("the PLANNING items " + string.Join(", ", ids) + " (revision " + rev + ")");
                } else return null; // cualquier otra clase nueva: se avisa
            }
            if (warns == 0 || entregado.Count == 0) return null;
            return "GalsaTra pre-write: the only new context for these files was " + string.Join(" and ", entregado.ToArray())
                + ", which planning_preflight already delivered to this session at " + s.PlanCtxAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC - counted as seen, so the write went ahead without a stop. It is repeated below for these files.";
        }

        // El pre-write en dry run enseña lo que el pre-write real para (es un aviso: un
        // stop repite el mismo informe porque para); se enseña completo y antepone el
        // titular de si pararia o no.
        internal static string WouldHoldText(string pr) {
            return "WOULD_HOLD (dry run) - " + PreWriteHeadline(pr) + "\nThe REAL write of this call would stop here to show you this context; it is shown now instead, and recorded as shown, so the real write will not stop for it. This dry run was not held.\n\n" + SummarizePreWrite(pr);
        }

        // 98.1 — un hallazgo nuevo que no para el write y que el dry run puede acortar a una línea.
        internal static bool DryShortenable(string f) {
            if (string.IsNullOrEmpty(f)) return false;
            if (!Regex.IsMatch(f, "\"new_to_you\"\\s*:\\s*true")) return false; // ya conocido
            if (Regex.IsMatch(f, "\"warn\"\\s*:\\s*true")) return false;        // para el write
            string cl = JStr(f, "class");
            if (cl == "PLANNING_OTHER_ENVIRONMENT") return true;
            if (cl == "ENVIRONMENT_CONTEXT") return JStr(f, "key") == "ENVIRONMENT_CONTEXT|no_program";
            if (Array.IndexOf(_dryKnowledge, cl) < 0) return false;             // otra clase: siempre va entera
            if (cl == "KNOWLEDGE_HISTORY" || cl == "KNOWLEDGE_IN_PASSING") return true;
            if (f.IndexOf("\"needs_revalidation\"", StringComparison.Ordinal) >= 0) return false;
            return f.IndexOf("\"off_change\"", StringComparison.Ordinal) >= 0
                || f.IndexOf("\"deferred_to_write\"", StringComparison.Ordinal) >= 0
                || Regex.IsMatch(f, "\"(listed_before|yours)\"\\s*:\\s*true");
        }

        // 99.3 — el título que repite tras " - " lo que va delante: se queda sólo la parte de detrás.
        private static string DryDedupTitle(string tx) {
            if (string.IsNullOrEmpty(tx)) return tx ?? "";
            for (int p = tx.IndexOf(" - ", StringComparison.Ordinal); p > 0; p = tx.IndexOf(" - ", p + 3, StringComparison.Ordinal)) {
                string a = tx.Substring(0, p), b = tx.Substring(p + 3);
                if (b.StartsWith(a, StringComparison.Ordinal)) return b;
            }
            return tx;
        }

        // El informe del dry run: lo que pararia el write va entero y primero; las notas que
        // nunca lo paran van al final, una línea cada una, hasta DryInfoMaxBytes bytes.
        // fields resume los recuentos (findings_by_kind cuenta cada idea de KNOWLEDGE_HISTORY).
        internal static string WouldHoldTextAndFields(string pr, out string fields) {
            fields = null;
            List<string> findings = SplitTopLevelObjects(ExtractJsonArray(pr ?? "", "findings"));
            List<string> conAvisoYSimbolo = new List<string>(), conAvisoSolo = new List<string>(), paraElWrite = new List<string>(), sePuedeAcortar = new List<string>();
            int yaConocidos = 0;
            foreach (string f in findings) {
                if (!Regex.IsMatch(f, "\"new_to_you\"\\s*:\\s*true")) { yaConocidos++; continue; }
                if (Regex.IsMatch(f, "\"warn\"\\s*:\\s*true")) {
                    if (f.IndexOf("\"touches_symbol\"", StringComparison.Ordinal) >= 0) conAvisoYSimbolo.Add(f);
                    else conAvisoSolo.Add(f);
                    continue;
                }
                if (DryShortenable(f)) { sePuedeAcortar.Add(f); continue; }
                paraElWrite.Add(f);
            }
            // 98.7 — las paths= del hallazgo se omiten cuando, sin blancos, son las mismas
            // que paths_checked del informe.
            string pcRaw = ExtractJsonArray(pr ?? "", "paths_checked");
            string pcN = string.IsNullOrEmpty(pcRaw) ? null : Regex.Replace(pcRaw, @"\s+", "");
            Dictionary<string, string> whyVisti = new Dictionary<string, string>(StringComparer.Ordinal);

            // 99.3 — un renglón por hallazgo; un why igual al de otro ya mostrado se remite a él.
            Func<string, string> renglon = (f) => {
                StringBuilder sbR = new StringBuilder("- ").Append(JStr(f, "class"));
                Match mKi = Regex.Match(f, "\"knowledge_id\"\\s*:\\s*\"([^\"]+)\"");
                string ki = mKi.Success ? mKi.Groups[1].Value : "";
                if (ki != "") sbR.Append(" [").Append(ki).Append("]");
                sbR.Append(" (new_to_you");
                string ts = JStr(f, "touches_symbol"), tc = JStr(f, "touches_change");
                if (ts != "") sbR.Append(", names the symbol ").Append(ts);
                else if (tc != "") sbR.Append(", names ").Append(tc);
                sbR.Append(")");
                string paths = ExtractJsonArray(f, "paths");
                if (!string.IsNullOrEmpty(paths) && paths.Trim() != "[]" && !(pcN != null && Regex.Replace(paths, @"\s+", "") == pcN))
                    sbR.Append(" paths=").Append(OneLine(paths, 300));
                string dedupTitle = DryDedupTitle(FirstField(f, "text"));
                if (dedupTitle != "") sbR.Append(" : ").Append(OneLine(dedupTitle, 4000));
                string why = FirstField(f, "why");
                if (why != "") {
                    string whyKey = ki != "" ? why.Replace(ki, "\u0001") : why;
                    string yaVisto;
                    if (ki != "" && whyVisti.TryGetValue(whyKey, out yaVisto))
                        sbR.Append(" | why: as for [").Append(yaVisto).Append("] above, with ").Append(ki);
                    else {
                        sbR.Append(" | why: ").Append(OneLine(why, SCR95_LONG_LINE));
                        if (ki != "" && !whyVisti.ContainsKey(whyKey)) whyVisti[whyKey] = ki;
                    }
                }
                foreach (string k in new string[]{"does_not_hold", "covered", "needs_revalidation", "deferred_to_write"}) { // 99.2
                    string v = JStr(f, k);
                    if (v != "") sbR.Append(" | ").Append(k).Append(": ").Append(OneLine(v, 600));
                }
                return sbR.Append("\n").ToString();
            };
            int paraElWriteCount = conAvisoYSimbolo.Count + conAvisoSolo.Count;
            List<string> nombran = new List<string>();
            foreach (string f in conAvisoYSimbolo) { string s = JStr(f, "touches_symbol"); if (s != "" && !nombran.Contains(s)) nombran.Add(s); }
            SortedDictionary<string, int> notaPorClase = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (string f in sePuedeAcortar) {
                string cl = JStr(f, "class");
                Dictionary<string, object> kh = MiniJson.ParseObject(f);
                if (cl == "KNOWLEDGE_HISTORY" && kh != null && MiniJson.Obj(kh, "by_class") != null) {
                    foreach (KeyValuePair<string, object> bk in MiniJson.Obj(kh, "by_class"))
                        if (bk.Value is double) { int prev2; notaPorClase.TryGetValue(bk.Key, out prev2); notaPorClase[bk.Key] = prev2 + (int)(double)bk.Value; }
                } else if (cl == "KNOWLEDGE_IN_PASSING" && kh != null) {
                    string ofClass = MiniJson.Str(kh, "of_class"); int classCount = (int)MiniJson.Num(kh, "count", 1);
                    if (ofClass == "") ofClass = cl;
                    int prev3; notaPorClase.TryGetValue(ofClass, out prev3); notaPorClase[ofClass] = prev3 + Math.Max(1, classCount);
                } else { int prev4; notaPorClase.TryGetValue(cl, out prev4); notaPorClase[cl] = prev4 + 1; }
            }
            PreWriteConti ctw = CountPreWrite(pr);
            StringBuilder sb = new StringBuilder("WOULD_HOLD (dry run) - ");
            sb.Append(ctw.Nuovi).Append(" new finding(s) about these files: ").Append(paraElWriteCount).Append(" would hold the real write, listed IN FULL and first");
            if (conAvisoYSimbolo.Count > 0) sb.Append(" (").Append(conAvisoYSimbolo.Count).Append(" of them name a symbol your change touches: ").Append(string.Join(", ", nombran.ToArray())).Append(" - those come first)");
            if (paraElWrite.Count > 0) sb.Append("; ").Append(paraElWrite.Count).Append(" that do not hold it but are not project notes, in full after them");
            if (sePuedeAcortar.Count > 0) sb.Append("; ").Append(sePuedeAcortar.Count).Append(" that never hold it (project notes about other things, or listed only in passing) shortened to one line each at the end");
            if (ctw.Noti > 0) {
                sb.Append("; ").Append(ctw.Noti).Append(" you already know are not repeated (").Append(PerClasse(ctw.NotiPerClasse));
                if (ctw.Tuoi > 0) sb.Append("; ").Append(ctw.Tuoi).Append(" of them written by you");
                sb.Append(")");
            }
            sb.Append(". Every finding in full: this same dry run with all_findings:true, or preflight with only_new:false.");
            sb.Append("\nThe REAL write of this call would stop here to show you this context; it is shown now instead, and recorded as shown, so the real write will not stop for it. This dry run was not held.\n\n");
            string nw = Regex.Match(pr ?? "", "\"new_warnings\"\\s*:\\s*(\\d+)").Groups[1].Value;
            sb.Append("new_warnings: ").Append(nw == "" ? "?" : nw).Append("\n");
            if (pcN != null) sb.Append("paths: ").Append(OneLine(pcRaw, 300)).Append(" (a line without paths= is about these)\n");
            if (conAvisoYSimbolo.Count > 0) {
                sb.Append("WOULD HOLD - NAMES A SYMBOL YOUR CHANGE TOUCHES:\n");
                foreach (string f in conAvisoYSimbolo) sb.Append(renglon(f));
            }
            if (conAvisoSolo.Count > 0) {
                sb.Append(conAvisoYSimbolo.Count > 0 ? "WOULD HOLD - the others (each names a word your change uses, or is not a project note):\n" : "WOULD HOLD:\n");
                foreach (string f in conAvisoSolo) sb.Append(renglon(f));
            }
            if (paraElWrite.Count > 0) { sb.Append("NEW, NOT HOLDING, IN FULL:\n"); foreach (string f in paraElWrite) sb.Append(renglon(f)); }

            // Las notas acortadas tienen techo duro de DryInfoMaxBytes bytes; las que no caben
            // se cuentan en findings_not_shown.
            int omitidos = 0;
            if (sePuedeAcortar.Count > 0) {
                List<string> dig = new List<string>();
                foreach (KeyValuePair<string, int> cn in notaPorClase) dig.Add(cn.Key + " " + cn.Value);
                sb.Append("NOT ABOUT YOUR CHANGE - ").Append(sePuedeAcortar.Count).Append(" new finding(s) that never hold this write, one line each, at most ").Append(DryInfoMaxBytes).Append(" bytes (findings_by_kind: ").Append(string.Join(", ", dig.ToArray())).Append("):\n");
                int bytesAcort = 0;
                foreach (string f in sePuedeAcortar) {
                    Match mK = Regex.Match(f, "\"knowledge_id\"\\s*:\\s*\"([^\"]+)\"");
                    string nota = "- " + JStr(f, "class") + (mK.Success ? " [" + mK.Groups[1].Value + "]" : "") + ": "
                        + OneLine(DryDedupTitle(JStr(f, "text")), LIVE_LINE_PATHS);
                    string porQue = FirstField(f, "off_change", "deferred_to_write", "does_not_hold");
                    if (porQue != "") nota += " (" + OneLine(porQue, 90) + ")";
                    int ext = Encoding.UTF8.GetByteCount(nota) + 1;
                    if (bytesAcort + ext > DryInfoMaxBytes) { omitidos++; continue; }
                    bytesAcort += ext;
                    sb.Append(nota).Append("\n");
                }
                if (omitidos > 0) sb.Append("findings_not_shown: ").Append(omitidos).Append(" more of these (they never hold this write) - all_findings:true prints every one in full, preflight with only_new:false lists them too.\n");
            }
            string wn = ExtractJsonArray(pr ?? "", "what_this_does_not_know");
            if (!string.IsNullOrEmpty(wn)) sb.Append("what_this_does_not_know: ").Append(OneLine(wn, 900)).Append("\n");
            Match mSc = Regex.Match(pr ?? "", "\"strategic_context\"\\s*:\\s*\\{\\s*\"code\"\\s*:\\s*\"([A-Z_]+)\"");
            if (mSc.Success) sb.Append("strategic_context: ").Append(mSc.Groups[1].Value).Append(" - the program moved since you planned; call planning_preflight to realign.\n");
            string pdg = PlanEnvDigest(pr);
            if (pdg != null) sb.Append(pdg).Append("\n");
            string omis = PreflightServerOmissions(pr);
            if (omis != null) sb.Append(omis).Append("\n");
            string mySynd = SyndicationHints(pr, false);
            if (mySynd != null) sb.Append(mySynd).Append("\n");
            string dd = JStr(pr ?? "", "deep_dive");
            sb.Append("Full detail: ").Append(dd != "" ? dd : "project_memory PREFLIGHT:<path>").Append(" - every line of what would hold is complete; only the notes that never hold it are shortened.");
            StringBuilder fl = new StringBuilder("{\"would_hold_in_full\":").Append(paraElWriteCount).Append(",\"naming_a_symbol\":").Append(conAvisoYSimbolo.Count)
                .Append(",\"other_new_in_full\":").Append(paraElWrite.Count).Append(",\"shortened\":").Append(sePuedeAcortar.Count).Append(",\"findings_not_shown\":").Append(omitidos).Append(",\"findings_by_kind\":{");
            int fk = 0; foreach (KeyValuePair<string, int> cn in notaPorClase) { if (fk++ > 0) fl.Append(","); fl.Append(MiniJson.Q(cn.Key)).Append(":").Append(cn.Value); }
            fl.Append("},\"shortened_cap_bytes\":").Append(DryInfoMaxBytes).Append(",\"see_all\":\"all_findings:true (or preflight with only_new:false)\"}");
            fields = fl.ToString();
            return sb.ToString();
        }

        // 98.2 — edit_file/edit_files en dry run usan el informe acortado salvo con
        // all_findings:true; el resto, el informe entero.
        private static string DryNota(string tool, string args, string pr) {
            if (tool == "edit_file" || tool == "edit_files") {
                if (!AllFindings(args)) {
                    string fld;
                    string txt = WouldHoldTextAndFields(pr, out fld);
                    _dryFindings = fld;
                    return txt;
                }
            }
            return WouldHoldText(pr);
        }
        internal static bool AllFindings(string args) { return TopLevelRaw(args ?? "", "all_findings") == "true"; }

        // El pre-write de más de PREWRITE_CHUNK archivos va por partes; basta una parte que
        // pare para que pare el write entero. Las partes que no responden se declaran en partiNota.
        private static string PreWriteInParts(int n, Func<int, int, string> corpo, out bool pok, out List<string> altre, out string partiNota) {
            altre = new List<string>();
            partiNota = null;
            if (n <= PREWRITE_CHUNK) return Forward("POST", "/mcp/bridge/prewrite", corpo(0, n), out pok);
            string para = null; pok = false; int parti = 0, nokParti = 0; string nokCuerpo = null;
            for (int off = 0; off < n; off += PREWRITE_CHUNK) {
                parti++;
                bool pokParte;
                string parte = Forward("POST", "/mcp/bridge/prewrite", corpo(off, Math.Min(PREWRITE_CHUNK, n - off)), out pokParte);
                if (!pokParte || parte == null || parte.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) {
                    nokParti++;
                    if (nokCuerpo == null) nokCuerpo = parte;
                    continue;
                }
                if (Regex.IsMatch(parte, "\"hold_suggested\"\\s*:\\s*true")) { // MPR-47: basta una para el prewrite entero
                    if (para != null) altre.Add(para);
                    para = parte; pok = true; break;
                }
                if (para == null) { para = parte; pok = true; } else altre.Add(parte);
            }
            if (para == null) para = nokCuerpo;
            partiNota = "GalsaTra pre-write: " + n + " files are more than one pre-write takes (" + PREWRITE_CHUNK + "), so they were checked in " + parti + " parts" + (nokParti > 0 ? "; " + nokParti + " part(s) did NOT answer, so what the project knows about THOSE files was NOT checked" : "") + ".";
            return para;
        }
        // La nota de un pre-write por partes: partiNota y la nota sin paro de cada parte,
        // deduplicadas.
        private static string PreWritePartsNote(string tool, string partiNota, string pr, List<string> altre) {
            List<string> lineas = new List<string>(); lineas.Add(partiNota);
            List<string> respuestas = new List<string>(); respuestas.Add(pr); respuestas.AddRange(altre);
            foreach (string rsp in respuestas) {
                string n = ScrNoStopNote(tool, rsp);
                if (n == null) n = PreWriteNoStopNote(rsp, PlanEnvDigestForWrite(rsp));
                if (!string.IsNullOrEmpty(n) && !lineas.Contains(n)) lineas.Add(n);
            }
            return string.Join("\n", lineas.ToArray());
        }
        private const int PREWRITE_CHUNK = 500;

#region item 25 - el servidor no entrega lo que su propio presupuesto prometia (99.1)

        // De prueba: vuelve a activar el pre-write de diferidas.
        internal static void PwResetForTest() { Interlocked.Exchange(ref _pwOffTicks, 0L); _pwLive = null; }
        internal static bool PwOffNowForTest() { return DateTime.UtcNow.Ticks < Interlocked.Read(ref _pwOffTicks); }

        // El payload del pre-write de diferidas para una herramienta de escritura, o null
        // (dry run, all_or_nothing, ack_findings, sin grant_id, sin rutas o más de PREWRITE_CHUNK).
        internal static string PwBodyFor(string tool, string line) {
            if (Array.IndexOf(_pwTools, tool) < 0) return null;
            if (ForwardHookForTest != null && !PwForTest) return null;
            if (DateTime.UtcNow.Ticks < Interlocked.Read(ref _pwOffTicks)) return null; // forward antiguo visto
            string arg = _argOnly(line);
            if (TopLevelRaw(arg ?? "", "dry_run") == "true" || TopLevelRaw(arg ?? "", "all_or_nothing") == "true"
                || TopLevelRaw(arg ?? "", "ack_findings") == "true") return null;
            string gid = JStr(arg, "grant_id");
            if (gid == "") return null;
            List<string> paths = WritePaths(tool, arg);
            if (paths.Count == 0 || paths.Count > PREWRITE_CHUNK) return null; // >500: el camino partido
            return BalancedAfter(PreWriteCorpo(tool, arg, gid, paths)(0, paths.Count), "payload", '{', '}');
        }

        // El combined_99 de una respuesta del forward, y la respuesta sin él.
        internal static string CombinedOf(string fwd) { return RemoteApi.PwCombinedOf(fwd); }
        internal static string StripCombined(string fwd) {
            string contenido = RemoteApi.PwCombinedOf(fwd);
            if (contenido == null) return fwd;
            int at = fwd.LastIndexOf("\"combined_99\":", StringComparison.Ordinal);
            if (at < 0) return fwd;
            int start = fwd.IndexOf(contenido, at, StringComparison.Ordinal);
            if (start < 0) return fwd;
            int end = start + contenido.Length;
            // Quita tambien la coma de campo: la de delante o, si no la hay, la de detras.
            int cut = at;
            int q = cut - 1; while (q >= 0 && char.IsWhiteSpace(fwd[q])) q--;
            if (q >= 0 && fwd[q] == ',') cut = q;
            else {
                while (end < fwd.Length && char.IsWhiteSpace(fwd[end])) end++;
                if (end < fwd.Length && fwd[end] == ',') end++;
            }
            return fwd.Substring(0, cut) + fwd.Substring(end);
        }

        private static string PwNoteTail(string line, string nota) {
            // Una línea ya conocida por la sesión no se repite; los hints de syndication van
            // después, en una línea aparte si ya hay nota.
            try { nota = KnownLineOnce(nota, SessionKey(line)); } catch { }
            string hints;
            try { hints = _ultimoPreWrite != null ? SyndicationHints(_ultimoPreWrite, true) : null; } catch (Exception ex) { McpDiag.Log("syndication hints: " + ex.GetType().Name); hints = null; }
            if (hints != null) nota = nota == null ? hints : nota + "\n" + hints;
            return nota;
        }

        // El pre-write tardío: devuelve la respuesta que para el write, o null y deja la nota en preNota.
        private static string PreWriteLate(string tool, string line, string id, ref string preNota) {
            string nota = null;
            string para = null;
            try {
                para = PreWrite(tool, line, id, out nota, null);
            } catch (Exception ex) {
                nota = "GalsaTra pre-write check could not run (" + ex.Message + "): what the project knows about these files was NOT checked for this write.";
            }
            if (para != null) return para;
            preNota = PwNoteTail(line, nota);
            return null;
        }
#endregion
    }
}
