/*
 * Fetches and parses, for one project, the server's pool of contributors and the spare capacity of
 * their computers. CoreContributorsCapacityService takes the session token and installation id,
 * builds the request with ContributorsCapacityJson.Url, calls RemoteApi.GetJson on a worker thread
 * and hands the response to Parse. Parse turns a failure into a ContributorsCapacity with Ok
 * false, and a success into People, WithoutPeople and one CapPc per computer. Every JSON value
 * goes through Num, Int or Bool, which turn a missing, mistyped or out-of-range value into null
 * rather than zero, so an unknown value stays distinct from a real zero. Nothing is thrown to the
 * caller: transport and parse exceptions both come back as failed results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Workspace
{
    /// <summary>El pool de capacidad de quienes contribuyen a un proyecto: cada persona con su Mac
    /// conectada y lo que tiene para prestar, más cuántas personas no tienen Mac conectada.
    ///
    /// El contrato es <c>coord/capacity/contributors.php</c>. La autoridad sobre el proyecto es el
    /// servidor: este lado solo informa.</summary>
    internal interface IContributorsCapacityService
    {
        /// <summary>
        /// Returns the pool without per-minute history; CoreContributorsCapacityService routes this
        /// through its two-argument overload with withHistory false.
        /// </summary>
        Task<ContributorsCapacity> GetAsync(string project);

        /// <summary>El mismo pool, pero con historia por Mac: por minuto, el promedio de CPU, el mínimo
        /// de RAM libre y el máximo de GPU.</summary>
        Task<ContributorsCapacity> GetAsync(string project, bool withHistory)
        {
            // This default body ignores withHistory, so an implementation that supplies only the
            // one-argument method never returns history; CoreContributorsCapacityService supplies
            // both.
            return GetAsync(project);
        }
    }

    /// <summary>El punto por minuto de una Mac: cuántos heartbeats hubo en el minuto, el promedio de CPU,
    /// el mínimo de RAM libre y la carga máxima de GPU.
    ///
    /// Trae el MÍNIMO de RAM libre porque un promedio esconde el minuto en que se quedó sin memoria.
    /// Salen de la propia respuesta del servidor: no es un cálculo del cliente.</summary>
    internal sealed class CapPoint
    {
        public DateTime MinuteUtc = DateTime.MinValue;
        public int Heartbeats;
        public double? CpuAvg;
        public double? RamAvailableMinMb;
        public double? GpuMax;
    }

    /// <summary>
    /// Result of one request. Ok is true only when the object comes from ParseData; Failed and
    /// Nothing both leave it false, and Nothing marks the result as not offered rather than as an
    /// error.
    /// </summary>
    internal sealed class ContributorsCapacity
    {
        public bool Ok;
        public string Error = "";
        public string Code = "";
        /// <summary>
        /// The status seen by Parse, with 404 put in place of a control-plane miss. It is 200 from
        /// ParseJson, and 0 when the request threw or no session existed.
        /// </summary>
        public int HttpStatus;

        /// <summary>Cuándo lo armó el servidor, en UTC.</summary>
        public DateTime GeneratedUtc = DateTime.MinValue;
        /// <summary>
        /// Stays 30 when online_window_s is missing, negative, not a number or not finite.
        /// </summary>
        public int OnlineWindowS = 30;

        /// <summary>
        /// Forbidden is set only for a failed 403. NotOffered is set for a failed 401 or 404, and
        /// by Nothing.
        /// </summary>
        public bool Forbidden;
        public bool NotOffered;
        public readonly List<CapPerson> People = new List<CapPerson>();
        /// <summary>
        /// People holds contributors with at least one computer, and WithoutPeople holds the
        /// people_without_connected_computer entries. WithoutComputer is read separately from
        /// members_without_connected_computer and is never checked against WithoutPeople.Count.
        /// </summary>
        public readonly List<CapPerson> WithoutPeople = new List<CapPerson>();
        public int WithoutComputer;
        public bool RequiresGpu;

        /// <summary>
        /// A null error or code becomes an empty string, so readers need no null checks.
        /// </summary>
        internal static ContributorsCapacity Failed(string error, string code, int http)
        {
            return new ContributorsCapacity
            {
                Ok = false,
                Error = error ?? "",
                Code = code ?? "",
                HttpStatus = http,
            };
        }

        /// <summary>
        /// Returned when there is no session token or no project; HttpStatus stays 0 and no request
        /// is made.
        /// </summary>
        internal static ContributorsCapacity Nothing()
        {
            return new ContributorsCapacity { Ok = false, NotOffered = true };
        }
    }

    internal sealed class CapPerson
    {
        public bool IsYou;
        public string Label = "";
        public string PersonRef = "";
        public string FullName = "";

        /// <summary>Si esa persona deja poner su Mac a disposición del equipo: <c>null</c> cuando no lo
        /// dijo, y <c>false</c> cuando lo ha apagado — esas dos no son la misma cara.</summary>
        public bool? CoworkingOn;
        /// <summary>
        /// Never empty for entries in People, because ParseData drops people with no parsed
        /// installation; always empty for entries in WithoutPeople.
        /// </summary>
        public readonly List<CapPc> Pcs = new List<CapPc>();
    }

    internal sealed class CapPc
    {
        public bool ThisInstallation;
        public string Installation = "";

        /// <summary>El estado de presencia, en mayúsculas: <c>ONLINE</c>, <c>STALE</c> u
        /// <c>OFFLINE</c>.</summary>
        public string State = "";

        public string WorkstationName = "";

        /// <summary>
        /// From most_available; false when that key is absent or not a boolean, the same rule as
        /// ThisInstallation.
        /// </summary>
        public bool MostAvailable;
        public DateTime LastSeenUtc = DateTime.MinValue;

        /// <summary>Segundos desde el último heartbeat, tal como los manda el servidor.</summary>
        public Nullable<int> SecondsSince;
        public string NotSharingReason = "";

        /// <summary>Si la respuesta trae el bloque de capacidad de la Mac. «No lo ha mandado» NO es
        /// «cero libre» —las dos han de verse distintas.</summary>
        public bool HasCapacity;

        /// <summary>
        /// These stay null when the capacity block is missing, and also when a single key is
        /// missing, negative or non-numeric; HasCapacity tells those two cases apart.
        /// </summary>
        public Nullable<double> CpuPercent;
        public Nullable<int> LogicalCores;
        public Nullable<double> RamTotalMb;
        public Nullable<double> RamAvailableMb;
        public string Pressure = "";
        public Nullable<bool> OnAc;
        public Nullable<double> BatteryPercent;
        public Nullable<double> IdleSeconds;
        /// <summary>
        /// Both are rounded from the JSON number by Int, so 2.4 sessions reads as 2.
        /// </summary>
        public Nullable<int> AgentSessions;
        public Nullable<int> WorkUnits;

        /// <summary>Las tres vienen del bloque de capacidad.</summary>
        public string OsFamily = "";
        public string OsVersion = "";
        public string Architecture = "";

        /// <summary>Si el bloque trae la clave: una lista vacía es «esta Mac no tiene GPU», una ausente
        /// es que no se sabe — y la columna ha de callar en vez de decir un cero.</summary>
        public bool GpusKnown;

        public readonly List<CapGpu> Gpus = new List<CapGpu>();
        public readonly List<CapProvider> Providers = new List<CapProvider>();

        /// <summary>
        /// Score is null when there is no score block or when its value is invalid. ScoreMax stays
        /// 100 unless the block gives a valid max.
        /// </summary>
        public Nullable<int> Score;
        public int ScoreMax = 100;
        public string ExcludedReason = "";
        public readonly List<CapScorePart> ScoreParts = new List<CapScorePart>();
        /// <summary>
        /// Only the non-empty strings from the score's missing array.
        /// </summary>
        public readonly List<string> Missing = new List<string>();

        /// <summary>La historia por minuto de esta Mac, tal como llega del servidor.</summary>
        public readonly List<CapPoint> History = new List<CapPoint>();

        /// <summary>
        /// An exact match on the uppercased state, so STALE, OFFLINE, an empty state or any other
        /// value all count as not online. Pc uppercases the server value, so a lowercase online
        /// also qualifies.
        /// </summary>
        internal bool Online { get { return State == "ONLINE"; } }
    }

    /// <summary>Una GPU de la Mac, con su uso y su memoria cuando se conocen.</summary>
    internal sealed class CapGpu
    {
        public string Model = "";
        public string Vendor = "";
        /// <summary>
        /// Both flags default to false when absent or not booleans.
        /// </summary>
        public bool UnifiedMemory;
        public bool SharedMemory;
        public Nullable<double> Utilization;
        public Nullable<double> VramUsedMb;
        public Nullable<double> VramTotalMb;
    }

    internal sealed class CapProvider
    {
        public string Id = "";
        public bool Available;
        public string Version = "";
        public string State = "";
        public string StateReason = "";
        /// <summary>
        /// Maps the ids claude and codex to display names and shows any other id unchanged. The
        /// match is case-sensitive, so Claude with a capital letter falls through to the raw id.
        /// </summary>
        internal string Name { get { return Id == "claude" ? "Claude Code" : Id == "codex" ? "Codex" : Id; } }
    }

    /// <summary>Una fila por componente del puntaje, con su peso, su valor y los puntos que aporta.</summary>
    internal sealed class CapScorePart
    {
        public string Key = "";

        /// <summary>
        /// Weight and Points fall back to 0 when missing while Value stays null, so a part with no
        /// measured value still shows its weight.
        /// </summary>
        public int Weight;
        public Nullable<double> Value;
        public double Points;
        public string Why = "";
    }

    internal static class ContributorsCapacityJson
    {
        public const string Path = "/coord/capacity/contributors.php";

        /// <summary>
        /// Builds a relative URL. Example: Url("my site", "abc", true) gives
        /// /coord/capacity/contributors.php?site_name=my%20site&amp;history=1&amp;installation_id=abc,
        /// and a null site is sent as an empty site_name.
        /// </summary>
        internal static string Url(string site, string installationId, bool history = false)
        {
            // history=1 pide además la historia por minuto de cada Mac.
            string url = Path + "?site_name=" + Uri.EscapeDataString(site ?? "") + (history ? "&history=1" : "");
            // installation_id is added only when present; a null or empty id sends the request
            // without it.
            if (!string.IsNullOrEmpty(installationId)) url += "&installation_id=" + Uri.EscapeDataString(installationId);
            return url;
        }

        internal static ContributorsCapacity Parse(ApiResponse r)
        {
            string code, msg;
            // Data yields the payload dictionary, or null along with a message and a code that are
            // passed on to Failed.
            Dictionary<string, object> d = CoreSeamBridge.Json.Data(r, out msg, out code);
            // A null response counts as status 0.
            int http = r != null ? r.HttpStatus : 0;
            if (d == null)
            {
                // Una ruta que no existe NO es la misma cara que un JSON mal formado: si el host contesta
                // 404 fuera del plano de control, la función no está ahí todavía y se trata como 404.
                if (r != null && r.TransportError && r.TransportKind == "not_control_plane" && r.HostHttpStatus == 404)
                {
                    http = 404;
                }

                ContributorsCapacity f = ContributorsCapacity.Failed(msg, code, http);
                // Example: a failed 401 gives Forbidden false and NotOffered true, while a failed
                // 500 sets neither and carries only Error and Code.
                f.Forbidden = http == 403;
                f.NotOffered = http == 401 || http == 404;
                return f;
            }

            ContributorsCapacity o = ParseData(d);
            // ParseData assumes 200, so the status actually received replaces it here.
            o.HttpStatus = http;
            return o;
        }

        internal static ContributorsCapacity ParseJson(string dataJson)
        {
            Dictionary<string, object> d = CoreSeamBridge.Json.ParseObject(dataJson ?? "");
            // Unreadable JSON is reported with code parse and status 200, since no HTTP failure is
            // involved.
            if (d == null) return ContributorsCapacity.Failed("The answer of the server could not be read.", "parse", 200);
            return ParseData(d);
        }

        internal static ContributorsCapacity ParseData(Dictionary<string, object> d)
        {
            ContributorsCapacity o = new ContributorsCapacity
            {
                Ok = true,
                HttpStatus = 200,
                GeneratedUtc = CoreSeamBridge.Json.Utc(CoreSeamBridge.Json.Str(d, "generated_at_utc")),
            };
            // Invalid or missing top-level values fall back: the online window to 30, the count
            // without a computer to 0, requires_gpu to false.
            o.OnlineWindowS = Int(d, "online_window_s") ?? 30;
            o.WithoutComputer = Int(d, "members_without_connected_computer") ?? 0;
            o.RequiresGpu = Bool(d, "requires_gpu") ?? false;

            List<object> contributors = CoreSeamBridge.Json.Arr(d, "contributors");
            // A missing contributors array leaves People empty while Ok stays true.
            if (contributors != null)
            {
                foreach (object co in contributors)
                {
                    Dictionary<string, object> c = co as Dictionary<string, object>;
                    // Entries that are not objects are skipped without error.
                    if (c == null) continue;
                    Dictionary<string, object> person = CoreSeamBridge.Json.Obj(c, "person");
                    CapPerson p = new CapPerson
                    {
                        Label = CoreSeamBridge.Json.Str(person, "label"),
                        PersonRef = CoreSeamBridge.Json.Str(person, "person_ref"),
                        FullName = CoreSeamBridge.Json.Str(person, "full_name"),
                        IsYou = Bool(c, "is_you") ?? false,
                        CoworkingOn = Bool(c, "coworking_on"),
                    };
                    // An empty label is replaced with Someone; the loop over people without a
                    // computer applies the same rule.
                    if (p.Label.Length == 0) p.Label = "Someone";

                    List<object> installations = CoreSeamBridge.Json.Arr(c, "installations");
                    if (installations != null)
                    {
                        foreach (object io in installations)
                        {
                            // Pc returns null for an entry that is not an object, and that entry
                            // is skipped, so it does not count toward the Pcs.Count check below.
                            CapPc pc = Pc(io as Dictionary<string, object>);
                            if (pc != null) p.Pcs.Add(pc);
                        }
                    }
                    // Una persona sin ninguna Mac enlazada no entra en la lista de contribuyentes.
                    if (p.Pcs.Count > 0) o.People.Add(p);
                }
            }

            // Unlike the contributors loop, these people are kept even though they have no
            // computers.
            List<object> without = CoreSeamBridge.Json.Arr(d, "people_without_connected_computer");
            if (without != null)
            {
                foreach (object wo in without)
                {
                    Dictionary<string, object> w = wo as Dictionary<string, object>;
                    if (w == null) continue;
                    CapPerson p = new CapPerson
                    {
                        Label = CoreSeamBridge.Json.Str(w, "label"),
                        PersonRef = CoreSeamBridge.Json.Str(w, "person_ref"),
                        FullName = CoreSeamBridge.Json.Str(w, "full_name"),
                        IsYou = Bool(w, "is_you") ?? false,
                        CoworkingOn = Bool(w, "coworking_on"),
                    };
                    if (p.Label.Length == 0) p.Label = "Someone";
                    o.WithoutPeople.Add(p);
                }
            }
            return o;
        }

        private static CapPc Pc(Dictionary<string, object> o)
        {
            if (o == null) return null;
            CapPc pc = new CapPc
            {
                Installation = CoreSeamBridge.Json.Str(o, "installation"),
                State = CoreSeamBridge.Json.Str(o, "state").ToUpperInvariant(),
                WorkstationName = CoreSeamBridge.Json.Str(o, "workstation_name"),
                MostAvailable = Bool(o, "most_available") ?? false,
                ThisInstallation = Bool(o, "this_installation") ?? false,
                LastSeenUtc = CoreSeamBridge.Json.Utc(CoreSeamBridge.Json.Str(o, "last_seen_utc")),
                SecondsSince = Int(o, "seconds_since_heartbeat"),
                NotSharingReason = CoreSeamBridge.Json.Str(o, "not_sharing_reason"),
            };

            Dictionary<string, object> cap = CoreSeamBridge.Json.Obj(o, "capacity");
            // The capacity object's presence alone sets HasCapacity, so an empty object still
            // counts as sent, with every metric null.
            if (cap != null)
            {
                pc.HasCapacity = true;
                pc.CpuPercent = Num(cap, "cpu_percent");
                pc.LogicalCores = Int(cap, "logical_cores");
                pc.RamTotalMb = Num(cap, "ram_total_mb");
                pc.RamAvailableMb = Num(cap, "ram_available_mb");
                pc.Pressure = CoreSeamBridge.Json.Str(cap, "memory_pressure");
                pc.OnAc = Bool(cap, "on_ac_power");
                pc.BatteryPercent = Num(cap, "battery_percent");
                pc.IdleSeconds = Num(cap, "user_idle_seconds");
                pc.AgentSessions = Int(cap, "agent_sessions_open");
                pc.WorkUnits = Int(cap, "work_units_running");
                pc.OsFamily = CoreSeamBridge.Json.Str(cap, "os_family");
                pc.OsVersion = CoreSeamBridge.Json.Str(cap, "os_version");
                pc.Architecture = CoreSeamBridge.Json.Str(cap, "architecture");

                List<object> gpus = CoreSeamBridge.Json.Arr(cap, "gpus");
                if (gpus != null)
                {
                    // GpusKnown follows the array, not its contents. An empty array gives
                    // GpusKnown true with no Gpus, and entries that are not objects are skipped
                    // without clearing it.
                    pc.GpusKnown = true;
                    foreach (object go in gpus)
                    {
                        Dictionary<string, object> g = go as Dictionary<string, object>;
                        if (g == null) continue;
                        pc.Gpus.Add(new CapGpu
                        {
                            Model = CoreSeamBridge.Json.Str(g, "model"),
                            Vendor = CoreSeamBridge.Json.Str(g, "vendor"),
                            UnifiedMemory = Bool(g, "unified_memory") ?? false,
                            SharedMemory = Bool(g, "shared_memory") ?? false,
                            Utilization = Num(g, "utilization_percent"),
                            VramUsedMb = Num(g, "vram_used_mb"),
                            VramTotalMb = Num(g, "vram_total_mb"),
                        });
                    }
                }

                // Providers have no known flag, so a missing array and an empty one both leave
                // Providers empty.
                List<object> providers = CoreSeamBridge.Json.Arr(cap, "providers");
                if (providers != null)
                {
                    foreach (object po in providers)
                    {
                        Dictionary<string, object> p = po as Dictionary<string, object>;
                        if (p == null) continue;
                        pc.Providers.Add(new CapProvider
                        {
                            Id = CoreSeamBridge.Json.Str(p, "provider"),
                            Available = Bool(p, "available") ?? false,
                            Version = CoreSeamBridge.Json.Str(p, "version"),
                            State = CoreSeamBridge.Json.Str(p, "state"),
                            StateReason = CoreSeamBridge.Json.Str(p, "state_reason"),
                        });
                    }
                }
            }

            // History is read outside the capacity block, so a computer can carry history without
            // HasCapacity. It is filled only when the response includes a history array.
            List<object> history = CoreSeamBridge.Json.Arr(o, "history");
            if (history != null)
            {
                foreach (object ho in history)
                {
                    Dictionary<string, object> h = ho as Dictionary<string, object>;
                    if (h == null) continue;
                    pc.History.Add(new CapPoint
                    {
                        MinuteUtc = CoreSeamBridge.Json.Utc(CoreSeamBridge.Json.Str(h, "minute_utc")),
                        Heartbeats = Int(h, "heartbeats") ?? 0,
                        CpuAvg = Num(h, "cpu_percent_avg"),
                        RamAvailableMinMb = Num(h, "ram_available_mb_min"),
                        GpuMax = Num(h, "gpu_utilization_percent_max"),
                    });
                }
            }

            Dictionary<string, object> score = CoreSeamBridge.Json.Obj(o, "score");
            if (score != null)
            {
                pc.Score = Int(score, "value");
                // A missing or invalid max keeps the default of 100, even when value is present.
                pc.ScoreMax = Int(score, "max") ?? 100;
                pc.ExcludedReason = CoreSeamBridge.Json.Str(score, "excluded_reason");

                Dictionary<string, object> parts = CoreSeamBridge.Json.Obj(score, "components");
                if (parts != null)
                {
                    // Each entry of the components object becomes one part, keyed by its property
                    // name and added in the order the dictionary yields them; values that are not
                    // objects are skipped.
                    foreach (KeyValuePair<string, object> kv in parts)
                    {
                        Dictionary<string, object> part = kv.Value as Dictionary<string, object>;
                        if (part == null) continue;
                        pc.ScoreParts.Add(new CapScorePart
                        {
                            Key = kv.Key,
                            Weight = Int(part, "weight") ?? 0,
                            Value = Num(part, "value"),
                            Points = Num(part, "points") ?? 0,
                            Why = CoreSeamBridge.Json.Str(part, "why"),
                        });
                    }
                }

                List<object> missing = CoreSeamBridge.Json.Arr(score, "missing");
                if (missing != null)
                {
                    foreach (object mo in missing)
                    {
                        string name = mo as string;
                        // Only non-empty strings are kept; numbers, nulls and empty names in
                        // missing are dropped.
                        if (!string.IsNullOrEmpty(name)) pc.Missing.Add(name);
                    }
                }
            }
            return pc;
        }

        internal static Nullable<double> Num(Dictionary<string, object> d, string k)
        {
            object v;
            // Only a value already stored as double is accepted. Any other type, a missing key or
            // a null dictionary gives null.
            if (d == null || !d.TryGetValue(k, out v) || !(v is double)) return null;
            double x = (double)v;
            // NaN, infinities and negatives are rejected too, so -5 becomes null rather than a
            // negative CPU or RAM figure, while 0 is kept.
            return (double.IsNaN(x) || double.IsInfinity(x) || x < 0) ? null : x;
        }

        internal static Nullable<int> Int(Dictionary<string, object> d, string k)
        {
            Nullable<double> x = Num(d, k);
            // Num applies the same rejections first. The value is then rounded with Math.Round's
            // default midpoint-to-even rule: 41.6 gives 42 and 2.5 gives 2. A value above
            // int.MaxValue gives null instead of overflowing in the cast.
            return x.HasValue && x.Value <= int.MaxValue ? (int)Math.Round(x.Value) : null;
        }

        private static Nullable<bool> Bool(Dictionary<string, object> d, string k)
        {
            object v;
            // Only a real boolean counts; the string true or the number 1 gives null.
            return d != null && d.TryGetValue(k, out v) && v is bool ? (bool)v : null;
        }
    }

    /// <summary>Pide el pool por <see cref="RemoteApi.GetJson"/> con el Bearer de la sesión. Sin Core
    /// cargado, sin sesión o sin proyecto devuelve «no ofrecido» sin llamar a nada.</summary>
    internal sealed class CoreContributorsCapacityService : IContributorsCapacityService
    {
        /// <summary>
        /// Fifteen seconds, passed as the request timeout to RemoteApi.GetJson.
        /// </summary>
        public const int TimeoutMs = 15000;

        public Task<ContributorsCapacity> GetAsync(string project)
        {
            // Delegates with withHistory false, so both overloads share one request path.
            return GetAsync(project, false);
        }

        public Task<ContributorsCapacity> GetAsync(string project, bool withHistory)
        {
            string bearer = null;
            string inst = null;
            // Any exception while reading the Core state is swallowed and leaves bearer null, so
            // the call ends as not offered.
            try
            {
                if (CoreBoot.IsLoaded)
                {
                    AuthState session = CoreBoot.Session;
                    bearer = session != null ? session.Token : null;
                    // The installation id may stay null, and Url then leaves out installation_id.
                    inst = CoreBoot.InstallIdValue;
                }
            }
            catch
            {
            }

            // When either value is missing, the result is returned at once, without a worker
            // thread or a request.
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(project))
            {
                return Task.FromResult(ContributorsCapacity.Nothing());
            }

            // The blocking GetJson call runs on the thread pool, so the caller's thread is not
            // held for up to the timeout.
            return Task.Run(() =>
            {
                ApiResponse r = null;
                try
                {
                    r = RemoteApi.GetJson(ContributorsCapacityJson.Url(project, inst, withHistory), bearer, TimeoutMs);
                }
                catch (Exception e)
                {
                    // A transport exception gives code exception and status 0, with the exception
                    // message added to the error text.
                    return ContributorsCapacity.Failed(
                        "GalsaTra could not read the capacity of the contributors: " + e.Message,
                        "exception",
                        0);
                }

                try
                {
                    return ContributorsCapacityJson.Parse(r);
                }
                catch (Exception e)
                {
                    // A parse exception keeps the HTTP status of the response that arrived, which
                    // sets it apart from a transport failure with status 0.
                    return ContributorsCapacity.Failed(
                        "GalsaTra could not read the capacity of the contributors: " + e.Message,
                        "exception",
                        r != null ? r.HttpStatus : 0);
                }
            });
        }
    }
}
