/*
 * Keeps a pinned lease key on disk and decides whether a key the server presents is accepted. It
 * also turns pause switches into capacity answers and caches per-site switch reads for a short
 * time. Accept first checks that the presented kid matches its key. It then learns the key
 * silently on first sight, keeps a matching pin, or replaces the pin only when a rotation
 * signature from the pinned key verifies. CoworkingProjectSwitch resolves a project to a site
 * through ids passed to Learn, then asks its reader at most once per freshness window. The options
 * and notice types only carry settings and data for the runner.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GalsaTra.App.Services.AgentHost;

/// <summary>
/// Reconoce la llave de un pool y recuerda la última. La fijación es por INSTALACIÓN (operador), no por
/// proyecto: si el servidor presenta una llave distinta, solo acepta un paso que firma la llave pineada,
/// y eso se escala a humano — nunca es silencioso. Vive sola para poder probarla.
/// </summary>
public sealed class LeaseKeyPin
{
    /// <summary>
    /// Path of the JSON pin file, which holds kid, public_key_pem and pinned_utc.
    /// </summary>
    private readonly string _file;
    public LeaseKeyPin(string file) => _file = file;

    /// <summary>
    /// Each access reads and parses the file again. A missing file, unreadable JSON or a non-object
    /// root gives null.
    /// </summary>
    public string? PinnedKid => Read()?["kid"]?.GetValue<string>();
    public string? PinnedPem => Read()?["public_key_pem"]?.GetValue<string>();

    private JsonObject? Read()
    {
        // Any read or parse failure becomes null. Accept refuses a key when the file exists but gives no pin.
        try { return File.Exists(_file) ? JsonNode.Parse(File.ReadAllText(_file)) as JsonObject : null; }
        catch { return null; }
    }
    private void Write(string kid, string pem)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // Writes a sibling .tmp file and moves it over the target, so the pin is replaced in one
        // step rather than rewritten in place.
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, new JsonObject
        {
            ["kid"] = kid, ["public_key_pem"] = pem,
            ["pinned_utc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        }.ToJsonString(), new UTF8Encoding(false));
        File.Move(tmp, _file, overwrite: true);
    }

    /// <summary>Mensaje del aviso de rotación que ambos firman (ver el modelo de amenaza).</summary>
    public static string RotationText(string fromKid, string toKid, string toPem) =>
        "galsatra-lease-key-rotation|" + fromKid + "|" + toKid + "|" + (toPem ?? "").Replace("\r", "");

    /// <summary>
    /// Aceptar la llave que trae el pool en una respuesta. Devuelve la llave pineada, o null si hay que escalar
    /// a humano. Primera vez: se aprende en silencio. Cambio: solo con <c>key_rotation</c> firmado por la pineada.
    /// </summary>
    public string? Accept(CoworkingKeyInfo k, out string? why)
    {
        why = null;
        // A null info, an empty kid or an empty PEM is refused with a reason and never reaches the
        // pin file.
        if (k is null || string.IsNullOrEmpty(k.Kid) || string.IsNullOrEmpty(k.PublicKeyPem)) { why = "no key"; return null; }
        // el kid tiene que corresponder a la llave — si no, podrían presentar una llave buena bajo un kid falso
        using (var probe = ECDsa.Create())
        {
            // A PEM that ECDsa cannot import is refused before any comparison with the pin.
            try { probe.ImportFromPem(k.PublicKeyPem); } catch (Exception) { why = "unreadable key"; return null; }
            // The kid must be the one AgentLeaseVerifier.KidOf derives from the imported key, so a
            // valid key cannot stand under another key's kid.
            if (AgentLeaseVerifier.KidOf(probe) != k.Kid) { why = "the kid does not match the key"; return null; }
        }
        // The two values come from two separate reads of the file. Existence is looked at first,
        // so a pin another call writes meanwhile is read, not taken for an unreadable one.
        var existed = File.Exists(_file);
        var pinnedKid = PinnedKid; var pinnedPem = PinnedPem;
        // First sight: the presented key is written as the pin and returned, with no human step.
        if (pinnedKid is null && existed) { why = "the pinned key cannot be read"; return null; }
        if (pinnedKid is null) { Write(k.Kid, k.PublicKeyPem); return k.PublicKeyPem; }   // visto por primera vez
        // Same kid: the stored PEM is returned. The presented PEM was already shown to match this
        // kid.
        if (pinnedKid == k.Kid) return pinnedPem;                                          // la misma llave

        // llave nueva: solo con un rotation firmado por la que ya teníamos
        if (k.RotationFromKid == pinnedKid && k.RotationToKid == k.Kid && !string.IsNullOrEmpty(k.RotationSig))
        {
            // If B64u gives null, ok stays false and the change falls through to escalation.
            byte[]? sig = AgentLeaseVerifier.B64u(k.RotationSig);
            using var pinned = ECDsa.Create();
            // The pin only exists if a kid was read, so a PEM is expected beside it.
            pinned.ImportFromPem(pinnedPem!);
            bool ok = false;
            // Example: pin A and server key B need RotationFromKid A, RotationToKid B and an ECDSA
            // SHA-256 DER signature from A over "galsatra-lease-key-rotation|A|B|" plus B's PEM
            // with carriage returns removed. CRLF and LF PEMs therefore sign the same text.
            try { ok = sig is not null && pinned.VerifyData(Encoding.UTF8.GetBytes(RotationText(pinnedKid!, k.Kid, k.PublicKeyPem)), sig,
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence); }
            catch (CryptographicException) { }
            // A verified rotation replaces the pin, so later calls compare against the new kid.
            if (ok) { Write(k.Kid, k.PublicKeyPem); return k.PublicKeyPem; }
        }
        // Every other change leaves the pin untouched, returns null and gives the KEY_CHANGED
        // reason for escalation.
        why = "KEY_CHANGED: the server shows another lease key without a rotation signed by the pinned one";
        return null;
    }
}

/// <summary>
/// Pausa y encendido por proyecto EN CALIENTE para el modo Cowork. A diferencia de la política autónoma (máquina
/// entera, encendida por política del moderador), esto es operacional: lo pausa o lo enciende cualquiera con
/// permiso de agente en el proyecto, al instante, sin tocar el servidor.
/// </summary>
public sealed class CoworkingPolicy : IAgentCapacityPolicy
{
    public Func<string, bool>? ProjectSwitch;   // true = PAUSAR ese proyecto
    public Func<bool>? Held;                    // true = PAUSA GLOBAL en COLA: la cola no abre nada, sigue con lo que está en curso

    // Un fallo de lectura DENIEGA: crear una pausa a oscuras NO puede dejarlo todo corriendo.
    public bool Paused { get { try { return Held?.Invoke() ?? false; } catch { return true; } } }
    /// <summary>
    /// Returns the delegate's own answer. No delegate, or a delegate that throws, gives false.
    /// </summary>
    public bool ProjectEnabled(string projectId) { try { return ProjectSwitch?.Invoke(projectId) ?? false; } catch { return false; } }

    // Solo los agentes que el runner sabe invocar.
    public bool ProviderEnabled(string provider) => provider == "CODEX" || provider == "CLAUDE_CODE";
    /// <summary>
    /// At most one task at a time under this policy.
    /// </summary>
    public int MaxConcurrentTasks => 1;
    /// <summary>
    /// No time-of-day window applies.
    /// </summary>
    public bool AllowsTime(DateTime localNow) => true;
}

/// <summary>
/// Pausa y encendido POR PROYECTO sin volver a leerlos por cada paso. El polling corre, cosecha y anuncia en
/// hilos distintos: cada uno consultaba el disco en cada vuelta.
/// </summary>
public sealed class CoworkingProjectSwitch
{
    /// <summary>
    /// The reader returns null when the switch state for a site cannot be known.
    /// </summary>
    private readonly Func<string, bool?> _read;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Counts only cache misses that reached the reader.
    /// </summary>
    public int Reads { get; private set; }
    /// <summary>
    /// Project ids map to sites with exact, case-sensitive matching.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _sites = new(StringComparer.Ordinal);
    /// <summary>
    /// Cached reads are keyed by site, ignoring case, with the time each was read.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool On, DateTime At)> _seen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Cuánto vale una lectura antes de volver a preguntar al disco.</summary>
    public TimeSpan Fresh = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The clock can be injected, so freshness can be tested without waiting.
    /// </summary>
    public CoworkingProjectSwitch(Func<string, bool?> read, Func<DateTime>? utcNow = null)
    { _read = read ?? throw new ArgumentNullException(nameof(read)); _utcNow = utcNow ?? (() => DateTime.UtcNow); }

    /// <summary>Relaciona el proyecto COWORK con la carpeta de la que salió el mensaje.</summary>
    public void Learn(string projectId, string site)
    { if (!string.IsNullOrEmpty(projectId) && !string.IsNullOrEmpty(site)) _sites[projectId] = site; }

    /// <summary>
    /// Drops only the cached reads. The project-to-site map survives, so the next query asks the
    /// reader again.
    /// </summary>
    public void Forget()
    { _seen.Clear(); }
    public bool Enabled(string projectId)
    {
        // A project never passed to Learn counts as off.
        if (string.IsNullOrEmpty(projectId) || !_sites.TryGetValue(projectId, out var site)) return false;
        return EnabledForSite(site);
    }
    public bool EnabledForSite(string site)
    {
        if (string.IsNullOrEmpty(site)) return false;
        var now = _utcNow();
        // With Fresh at 30 seconds, a read at 10:00:00 answers a query at 10:00:29. At 10:00:30
        // the age is not under 30, so the reader is asked again.
        if (_seen.TryGetValue(site, out var hit) && now - hit.At < Fresh) return hit.On;
        Reads++;  // el disco ya no se pregunta por cada tarea reclamada — contarlo lo vuelve prueba a prueba
        bool? on;
        // A throwing reader is treated the same as an unknown state.
        try { on = _read(site); } catch (Exception) { on = null; }
        // Unknown states are not cached, so the next call tries the reader again instead of
        // holding "off" for a full window.
        if (on is null) return false;   // a oscuras no prendas
        // Only real answers are cached, stamped with the time of this call.
        _seen[site] = (on.Value, now);
        return on.Value;
    }
}

// ======================== runner de Cowork ========================

/// <summary>Todo lo que necesita el runner, inyectable (las pruebas no tocan disco, red, crypto ni UI).</summary>
public sealed class CoworkingRunnerOptions
{
    /// <summary>El transporte: login y llamadas a la API de lease.</summary>
    public CoworkingClient? Client;
    /// <summary>Alta, baja y bandejas.</summary>
    public AgentHostService? Host;
    public LeaseKeyPin? Pin;
    public IAgentCapacityPolicy? Policy;
    /// <summary>Firmar con la clave del dispositivo. Inyectable: la identidad de dispositivo vive en el core.</summary>
    public Func<byte[], string?>? Sign;
    public Func<string?>? MachineState;
    /// <summary>Las carpetas COWORK de las que esta máquina inició sesión. Leerlas NO es un privilegio de ejecutor.</summary>
    public Func<IEnumerable<string>> Sites = () => Array.Empty<string>();
    /// <summary>Recordar qué carpeta es cada proyecto: el aviso trae el id del proyecto, no la ruta.</summary>
    public Action<string, string> LearnProject = (_, __) => { };
    /// <summary>¿Esta instalación va a AVISAR de lo que caiga en esa carpeta?</summary>
    public Func<string, bool> Participates = _ => true;
    /// <summary>Los agentes que hay hoy en esta máquina.</summary>
    public Func<IReadOnlyList<DetectedProvider>> Providers = () => Array.Empty<DetectedProvider>();
    /// <summary>El id de esta instalación que acompaña cada anuncio.</summary>
    public Func<string?> InstallationId = () => null;
    public Func<string?> UserRef = () => null;
    /// <summary>
    /// Injectable clock for the runner. It defaults to the system UTC time.
    /// </summary>
    public Func<DateTime> UtcNow = () => DateTime.UtcNow;
    /// <summary>Con qué frecuencia se avisa de vuelta: latido firmado, trabajador, agente y capacidad reales.</summary>
    public TimeSpan AnnounceEvery = TimeSpan.FromMinutes(5);
    /// <summary>Con qué frecuencia se DEFIENDE el lease de la tarea en curso.</summary>
    public TimeSpan HeartbeatEvery = TimeSpan.FromSeconds(30);
    public TimeSpan AnswerPoll = TimeSpan.FromSeconds(10);
    /// <summary>Informativo: el servidor lo guarda en el aviso.</summary>
    public string Os = OperatingSystem.IsMacOS() ? "macos" : "windows";
    public Action<string> Log = _ => { };

    /// <summary>
    /// Defaults to no id.
    /// </summary>
    public Func<string?> DevcertId = () => null;

    /// <summary>
    /// Sin mTLS no hay plano de control mediado: la bandeja del agente no existe y el servidor no puede
    /// auditar sus lecturas (<c>agent_attestation_required</c>). La tarjeta se EMITE AQUÍ, en silencio y sin
    /// correr nada del agente, antes de cada reclamar — no en el arranque: el polling arranca junto a la app y
    /// un proxy local puede tardar. Asistido: sin tarjeta no hay cowork, y por eso falla aquí y no después.
    /// </summary>
    public Func<string, bool> EnsureDevice = _ => false;
}

/// <summary>Aviso de inicio que llega por el plano SIGNED_LEASED (cowork). El evento completo se queda para <c>Start</c>.</summary>
public sealed class AwaitingStartInfo
{
    /// <summary>
    /// The only field the initializer must set. The other strings stay null unless assigned.
    /// </summary>
    public required string TaskId;
    public string Site;
    public string? LeaseId;
    public string Title;
    public string RequestedBy, RequestedVia;
    public string? Mode;             // "WRITE" | "READ_ONLY" | "review"
    public string? Provider;
    public string? QuotaOwner;
    /// <summary>
    /// Kept as the text the notice carried. Nothing here parses it.
    /// </summary>
    public string DeadlineUtc;
    /// <summary>DEBE confirmarlo el usuario, ESCRITO: quien responde por lo que el agente entregue. No es el requester.</summary>
    public string? Accountable;
    /// <summary>Quién lo asignó y en QUÉ runtime — VIENE DECLARADO POR EL AGENTE, no demostrado por esta máquina.</summary>
    public string? AssigningAgent;
    public string? AssigningAgentRuntime;
    /// <summary>MÁQUINA: qué computadora avisó de la tarea. La identidad de la VENTANA de aprobación, no de quien asigna.</summary>
    public string? SendingComputer;
    /// <summary>Origen verificado en el servidor ("direct"/"scheduler"/"dispatch"). El modo ASÍNCRONO solo se ofrece para "direct"; lo demás sale del meta firmado.</summary>
    public string OriginType;
    /// <summary>IDÉNTICO bit a bit a .galsatra/prompt_records/&lt;id&gt;.json. Conservación NO es aprobación: encolarse no basta.</summary>
    public string? PromptRecordId;
    /// <summary>
    /// Internal, so only code in this assembly can attach the lease.
    /// </summary>
    internal CoworkingLease? Lease;
}
/// <summary>Aviso de entrega que llega por el mismo plano (cowork). El detalle de la entrega completa se queda para <c>Release</c>.</summary>
public sealed class AwaitingReleaseInfo
{
    public required string TaskId;
    public string Site, Title, RequestedBy;
    public string Summary;
    /// <summary>
    /// The three lists start empty rather than null.
    /// </summary>
    public List<string> Triggers = new(), Done = new(), Files = new();
}
