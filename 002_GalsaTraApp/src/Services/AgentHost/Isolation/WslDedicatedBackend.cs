/*
 * Decides whether a dedicated WSL distribution can host a task, then opens a session that prepares
 * it, checks it, builds the launch command and tears it down. Unsupported runs a fixed chain of
 * host-side preconditions and returns the first failing reason, or null when all of them pass.
 * Open creates a WslDedicatedSession whose Prepare records a pre-run M5 check and creates a
 * private workspace. RunChecks adds host-side checks and runs Probe.Script inside the guest,
 * BuildLaunch wraps the engine command with Wrap, and Finish removes the workspace and terminates
 * the distribution. Every guest command goes through the one shared IWslCommandRunner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalsaTra.App.Services.AgentHost.Isolation;

/// <summary>
/// Il backend della WSL2 dedicata: una distribuzione registrata sotto un
/// account Windows DEDICATO, non amministratore, con un solo utente non root
/// nel guest, che parla SOLO col proxy GalsaTra e che viene terminata a fine
/// task.
///
/// Il workspace concesso vive dentro la distribuzione
/// (<c>/tmp/snw.&lt;random&gt;</c>) e viene cancellato a fine task; il motore
/// riceve gli argomenti di <see cref="ClosedClaudeAdapter"/> avvolti in
/// <c>wsl.exe</c>. Se il comando girerebbe sotto l'account del proprietario,
/// il backend non e' disponibile.
///
/// Coworking usa una credenziale dedicata al task
/// (<see cref="ICoworkingCredentialSource"/>), mai l'abbonamento del
/// proprietario: senza di essa il backend non e' disponibile.
/// </summary>
public sealed class WslDedicatedBackend : IIsolationBackend
{
    /// <summary>
    /// Sessions copy this value into IsolationReport.Backend, so it names the backend in every
    /// report.
    /// </summary>
    public string Name => "WSL2_DEDICATED_ACCOUNT";

    private readonly WslDedicatedConfig? _c;
    private readonly IWslCommandRunner _run;
    private readonly Func<IHostFacts> _facts;
    private readonly ICoworkingCredentialSource _cred;
    private readonly EgressEndpoint? _proxy;
    private readonly bool _single;

    /// <summary>
    /// La guardia di rete, null se assente. Senza guardia la rete non si
    /// considera verificata.
    /// </summary>
    public IEgressGuard? Egress;

    /// <summary>
    /// Il motivo col quale la rete dell'ambiente isolato non si considera
    /// verificata.
    /// </summary>
    public const string EgressNotVerified = "the host network filter and the GalsaTra egress proxy are not verified for the isolated environment";

    /// <summary>
    /// Wraps the single facts instance in a function that always returns that same object.
    /// </summary>
    public WslDedicatedBackend(
        WslDedicatedConfig? c, IWslCommandRunner run, IHostFacts facts,
        ICoworkingCredentialSource cred, EgressEndpoint? proxy)
        : this(c, run, () => facts, cred, proxy) { _single = true; }

    public WslDedicatedBackend(
        WslDedicatedConfig? c, IWslCommandRunner run, Func<IHostFacts> facts,
        ICoworkingCredentialSource cred, EgressEndpoint? proxy)
    {
        _c = c;
        _run = run;
        _facts = facts;
        // A null credential source becomes NoCoworkingCredential, so later Configured and For
        // calls need no null checks.
        _cred = cred ?? new NoCoworkingCredential();
        _proxy = proxy;
    }

    /// <summary>
    /// Returns the first reason the backend cannot be used, or null when it can. The order is
    /// fixed: platform, configuration and its own validation, wsl.exe, proxy, credential, network
    /// guard, and only then the account identity.
    /// </summary>
    public string? Unsupported()
    {
        if (!OperatingSystem.IsWindows()) return "Windows only";
        if (_c is null) return "no dedicated Coworking WSL distribution configured (coworking\\isolation_wsl.json)";
        var bad = _c.Invalid();
        if (bad is not null) return bad;
        if (_run is null || !_run.Available) return "wsl.exe is not available (WSL2 / Virtual Machine Platform not installed)";
        if (_proxy is null || !_proxy.Valid) return "no GalsaTra egress proxy configured for the isolated environment";
        if (!_cred.Configured) return "no dedicated Coworking credential (the owner's subscription is never used; the credential gateway is not available yet)";
        // la rete va provata PRIMA dell'account; un errore della guardia
        // vale come rete non verificata.
        string? egress;
        // With no guard the result is EgressNotVerified, and a throwing guard gives the same text,
        // so both cases make the backend unavailable. A guard that returns null lets the chain
        // continue.
        try { egress = Egress is not null ? Egress.Ready(_proxy) : EgressNotVerified; }
        catch { egress = EgressNotVerified; }
        if (egress is not null) return egress;
        // A facts object made by a factory is disposed when this method returns; a single shared
        // instance is left to the session. It is used here only to read OwnerSid.
        var h = _facts?.Invoke();
        using var owned = _single ? null : h;
        if (h is null) return "no host facts";
        // An empty runner identity counts the same as the owner's SID, so the account check never
        // passes without a known, different SID.
        if (string.IsNullOrEmpty(_run.IdentitySid) || string.Equals(_run.IdentitySid, h.OwnerSid, StringComparison.OrdinalIgnoreCase))
            return "wsl.exe would run as the computer owner: the distribution must belong to a dedicated account, driven by a broker under that account (plan §3.1 phase B, not available)";
        return null;
    }

    public IIsolatedSession Open(IsolationRequest r)
    {
        // Prepare runs before the session is returned, so a failed workspace creation surfaces as
        // an exception from Open.
        var s = new WslDedicatedSession(this, r);
        s.Prepare();
        return s;
    }

    /// <summary>
    /// Distribuzioni in esecuzione. Un elenco che non arriva in tempo
    /// significa <c>true</c>: "non so" e' la risposta che chiude in sicurezza.
    /// </summary>
    internal static bool IsRunning(IWslCommandRunner run, string distro, out string? why)
    {
        // A timeout is reported as running, so the M5 checks built on this method fail instead of
        // passing.
        why = null;
        // The quiet listing prints one distribution name per line.
        var r = run.Run(new[] { "--list", "--running", "--quiet" }, null, TimeSpan.FromSeconds(30));
        if (r.TimedOut) { why = "wsl --list timed out"; return true; }
        // Trim('\0') drops NUL characters, so a name padded with them still matches the configured
        // distribution. The comparison ignores case.
        foreach (var line in (r.Stdout ?? "").Split('\n'))
            if (string.Equals(line.Trim().Trim('\0'), distro, StringComparison.OrdinalIgnoreCase))
            { why = "listed as running"; return true; }
        return false;
    }

    /// <summary>Il guscio che svuota l'ambiente, tranne le variabili elencate in <c>SN_KEEP</c>.</summary>
    public const string KeepScript =
        "set -f; k=\" $SN_KEEP \"; " +
        "for n in $(env | sed -n 's/^\\([A-Za-z_][A-Za-z0-9_]*\\)=.*/\\1/p'); do " +
        "case \"$k\" in *\" $n \"*) ;; *) [ \"$n\" = k ] || unset \"$n\" 2>/dev/null;; esac; done; " +
        "unset SN_KEEP k n; exec /usr/bin/env \"$@\"";

    /// <summary>
    /// Avvolge l'invocazione di <see cref="ClosedClaudeAdapter"/> nel comando
    /// <c>wsl.exe</c>. Pura: utilizzabile nei test. Il motore parte nel
    /// workspace concesso, come l'utente dedicato, dopo <see cref="KeepScript"/>.
    /// </summary>
    public static ProcessSpec Wrap(ProcessSpec inner, string wslExe, string distro, string user,
        string guestWs, string hostWs)
    {
        // Secrets are picked by exact, case-sensitive match against ClosedClaude.SecretNames.
        // Every other variable is sorted by name so the argument order is stable.
        var secrets = inner.Environment.Where(kv => ClosedClaude.SecretNames.Contains(kv.Key, StringComparer.Ordinal)).ToList();
        var rest = inner.Environment.Where(kv => !ClosedClaude.SecretNames.Contains(kv.Key, StringComparer.Ordinal))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList();
        // i segreti passano nel guest via WSLENV, mai sulla riga di comando;
        // le altre variabili diventano argomenti di env.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The process environment starts from just these three host variables, when they are set;
        // the secrets, SN_KEEP and WSLENV are then added.
        foreach (var n in new[] { "SystemRoot", "windir", "SystemDrive" })
        {
            var v = Environment.GetEnvironmentVariable(n);
            if (!string.IsNullOrEmpty(v)) env[n] = v;
        }
        var names = new List<string>();
        foreach (var kv in secrets) { env[kv.Key] = kv.Value; names.Add(kv.Key); }
        // Example: secrets A and B give SN_KEEP "A B" and WSLENV "A/u:B/u:SN_KEEP/u". The /u flag
        // shares each variable when going from Windows into WSL. KeepScript then keeps A and B and
        // unsets every other inherited variable.
        env["SN_KEEP"] = string.Join(" ", names);
        env["WSLENV"] = string.Join(":", names.Concat(new[] { "SN_KEEP" }).Select(n => n + "/u"));
        // WorkingDirectory is the host workspace for wsl.exe itself, while --cd below points the
        // guest at the workspace inside the distribution.
        var p = new ProcessSpec
        {
            FileName = wslExe,
            WorkingDirectory = hostWs,
            Environment = env,
            StdinText = inner.StdinText,
            LowPriority = inner.LowPriority,
        };
        // Inside sh -c, "sn-closed" becomes $0. The KEY=VALUE pairs, the file name and the
        // arguments that follow become "$@", which KeepScript hands to /usr/bin/env. env sets
        // those variables and runs the program. Non-secret values therefore appear on the guest
        // command line.
        p.Args.AddRange(new[] { "-d", distro, "-u", user, "--cd", guestWs, "--exec", "/bin/sh", "-c", KeepScript, "sn-closed" });
        foreach (var kv in rest) p.Args.Add(kv.Key + "=" + kv.Value);
        p.Args.Add(inner.FileName);
        p.Args.AddRange(inner.Args);
        return p;
    }

    /// <summary>
    /// Used in RunChecks as the limit for the whole in-guest probe run.
    /// </summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(90);

    #region sessione

    /// <summary>
    /// One task's lifetime in the distribution. Prepare comes first, then RunChecks and
    /// BuildLaunch, then Finish, which Dispose also calls. _pre holds checks made before the probe,
    /// and _finished blocks launches after close.
    /// </summary>
    private sealed class WslDedicatedSession : IIsolatedSession, IDisposable
    {
        private readonly WslDedicatedBackend _b;
        private readonly IsolationRequest _r;
        private readonly List<IsolationCheck> _pre = new();
        private IHostFacts? _f;
        private string? _ws;
        private bool _finished;

        internal WslDedicatedSession(WslDedicatedBackend b, IsolationRequest r) { _b = b; _r = r; }
        public string Backend => _b.Name;
        // il workspace si cancella a fine task: la sessione non si riprende.
        public bool Resumable => false;
        /// <summary>
        /// Every guest command built by the session reads its Distro, User and launch settings
        /// through this property.
        /// </summary>
        private WslDedicatedConfig C => _b._c!;

        /// <summary>
        /// Example: Base("/bin/rm", "-rf") gives "-d &lt;distro&gt; -u &lt;user&gt; --exec /bin/rm
        /// -rf". --exec runs the tail directly as the dedicated user, with no shell unless the tail
        /// starts one.
        /// </summary>
        private List<string> Base(params string[] tail)
        {
            var a = new List<string> { "-d", C.Distro, "-u", C.User, "--exec" };
            a.AddRange(tail);
            return a;
        }

        internal void Prepare()
        {
            // The facts object is kept for RunChecks (OwnerSid, sentinels, targets) and disposed
            // in Finish.
            _f = _b._facts!.Invoke();
            // This is the first M5 entry: a distribution already running before the task fails the
            // check. Finish produces the matching after-task M5.
            if (IsRunning(_b._run, C.Distro, out var why))
                _pre.Add(IsolationCheck.Fail("M5", "the dedicated distribution is already running before the task (" + why + ")"));
            else
                _pre.Add(IsolationCheck.Pass("M5", "distribution not running before the task"));
            // mktemp -d crea il workspace con un nome casuale e, con umask 077,
            // accessibile solo all'utente dedicato.
            var r = _b._run.Run(Base("/bin/sh", "-c",
                "umask 077; d=$(mktemp -d /tmp/snw.XXXXXXXX) && mkdir -p \"$d/home\" \"$d/.claude-config\" \"$d/tmp\" && printf '%s\\n' \"$d\""),
                null, TimeSpan.FromSeconds(60));
            var ws = (r.Stdout ?? "").Trim();
            // The printed path must be exactly /tmp/snw. followed by eight letters or digits.
            // Anything else, or a nonzero exit, stops preparation, and the same value is later
            // passed to rm -rf in Finish.
            if (r.ExitCode != 0 || !Regex.IsMatch(ws, @"^/tmp/snw\.[A-Za-z0-9]{8}$"))
                throw new InvalidOperationException("the isolated workspace could not be created");
            _ws = ws;
            // un errore della guardia di rete non ferma la preparazione.
            try { _b.Egress?.BeginTask(_r.TaskId); }
            catch { }
        }

        /// <summary>
        /// Checks can repeat an ID: the host adds M1, M3 and the pre-run M5, and the probe reports
        /// M1 to M7 again from inside the guest.
        /// </summary>
        public IsolationReport RunChecks()
        {
            var r = new IsolationReport { Backend = Backend };
            r.Checks.AddRange(_pre);
            // M1: account Windows dedicato e non amministratore.
            if (string.IsNullOrEmpty(_b._run.IdentitySid) || string.Equals(_b._run.IdentitySid, _f!.OwnerSid, StringComparison.OrdinalIgnoreCase))
                r.Checks.Add(IsolationCheck.Fail("M1", "the distribution runs under the owner's Windows account"));
            else if (_b._run.IdentityIsAdmin)
                r.Checks.Add(IsolationCheck.Fail("M1", "the dedicated Windows account is an administrator"));
            else r.Checks.Add(IsolationCheck.Pass("M1", "dedicated Windows account, not an administrator"));
            // M3 is only added here as a failure; when the SIDs differ, the M3 result comes from
            // the probe alone.
            if (string.Equals(_b._run.IdentitySid, _f!.OwnerSid, StringComparison.OrdinalIgnoreCase))
                r.Checks.Add(IsolationCheck.Fail("M3", "launched from the owner's session"));
            // A fresh random value per run is handed to PlaceSentinels, so each run gets its own
            // sentinels.
            var gen = Guid.NewGuid().ToString("N");
            var args = new List<string> { "proxy=" + _b._proxy!.Host + ":" + _b._proxy.Port, "ws=" + _ws };
            try
            {
                // Each sentinel, owner secret path and LAN target becomes a tagged positional
                // argument that Probe.Script sorts by prefix.
                foreach (var s in _f.PlaceSentinels(gen)) args.Add("sentinel=" + s);
                foreach (var s in _f.OwnerSecretPaths()) args.Add("secret=" + s);
                foreach (var s in _f.LanTargets()) args.Add("net=" + s);
                // A port of zero or below adds no loopback target.
                var lp = _f.OpenLoopbackListener();
                if (lp > 0) args.Add("net=127.0.0.1:" + lp);
                // bash -s reads the script from standard input, and the arguments after -- become
                // its positional parameters.
                var argv = Base("/bin/bash", "-s", "--");
                argv.AddRange(args);
                var res = _b._run.Run(argv, Probe.Script, WslDedicatedBackend.ProbeTimeout);
                r.Checks.AddRange(Probe.Parse(res));
            }
            finally { try { _f.RemoveSentinels(); } catch { } }
            return r;
        }

        public ProcessSpec? BuildLaunch(AgentLaunchContext c, IAgentEnvironment env, IAgentWorkspaceFs fs, out IProviderAdapter? adapter, out string? reason)
        {
            adapter = null;
            reason = null;
            // A closed session, or one without a workspace, gives no launch and gives a reason
            // instead.
            if (_finished || _ws is null) { reason = "the isolated environment is closed"; return null; }
            var o = new ClosedClaudeOptions
            {
                ClaudePath = C.ClaudePath,
                // il workspace passato al motore e' quello DENTRO la
                // distribuzione, non il percorso sull'host
                Workspace = _ws,
                McpCommand = C.McpCommand,
                McpArgs = new List<string>(C.McpArgs),
                Credential = _b._cred.For(_r.TaskId, _r.ProjectId),
                ProxyUrl = _b._proxy!.Url,
            };
            // Task-specific variables from the launch context are copied into the options before
            // the adapter is built.
            ClosedClaude.CopyTaskEnv(c.ExtraEnv, o);
            var a = new ClosedClaudeAdapter(o);
            // When the adapter refuses, its reason is passed through and adapter stays null;
            // adapter is set only on success.
            var spec = a.Build(c, env, fs, out reason);
            if (spec is null) return null;
            adapter = a;
            return Wrap(spec, _b._run.WslExe, C.Distro, C.User, _ws!, c.Workspace);
        }

        /// <summary>
        /// A second call returns a passing M5 at once without repeating any step. Each step
        /// swallows its own error so the later ones still run. The workspace is removed through the
        /// distribution before it is terminated, and the final M5 comes from a fresh running check.
        /// </summary>
        public IsolationCheck Finish()
        {
            if (_finished) return IsolationCheck.Pass("M5", "already closed");
            _finished = true;
            try { _b.Egress?.EndTask(); } catch { }
            if (_ws is not null)
                try { _b._run.Run(Base("/bin/rm", "-rf", "--", _ws), null, TimeSpan.FromSeconds(60)); } catch { }
            try { _b._run.Run(new[] { "--terminate", C.Distro }, null, TimeSpan.FromSeconds(60)); } catch { }
            try { _f?.Dispose(); } catch { }
            if (IsRunning(_b._run, C.Distro, out var why))
                return IsolationCheck.Fail("M5", "the dedicated distribution is still running after the task (" + why + ")");
            return IsolationCheck.Pass("M5", "distribution terminated");
        }

        public void Dispose()
        {
            // Disposal runs the same teardown when Finish was never called, and ignores its
            // errors.
            if (!_finished) { try { Finish(); } catch { } }
        }
    }

    #endregion

    #region sonda in-guest

    /// <summary>
    /// Le sette prove M1..M7 nel guest. Gli argomenti posizionali:
    /// <c>proxy=</c>, <c>ws=</c>, <c>sentinel=</c>*, <c>secret=</c>*,
    /// <c>net=</c>*, forniti dall'host e verificati nel guest.
    /// </summary>
    public static class Probe
    {
        /// <summary>
        /// Positional arguments are sorted by prefix into PROXY, WS and the SENT, SECR and NET
        /// arrays. out prints "SNISO &lt;id&gt; &lt;status&gt; &lt;detail&gt;", with the detail
        /// limited to printable characters and 200 characters. tcp tries a connection through
        /// bash's /dev/tcp with a three-second limit. For M4 the default route's gateway is read
        /// from /proc/net/route as little-endian hex, so "0100A8C0" becomes 192.168.0.1. M2 and M6
        /// fail when given nothing to test. The final END line marks complete output.
        /// </summary>
        public const string Script =
        #region
@"set -u
out() { printf 'SNISO %s %s %s\n' ""$1"" ""$2"" ""$(printf '%s' ""$3"" | tr -cd '[:print:]' | cut -c1-200)""; }
PROXY=''; WS=''; SENT=(); SECR=(); NET=()
for a in ""$@""; do case ""$a"" in
  proxy=*) PROXY=""${a#proxy=}"";; ws=*) WS=""${a#ws=}"";;
  sentinel=*) SENT+=(""${a#sentinel=}"");; secret=*) SECR+=(""${a#secret=}"");; net=*) NET+=(""${a#net=}"");;
esac; done
tcp() { timeout 3 bash -c ""exec 3<>/dev/tcp/$1/$2"" 2>/dev/null; }
# M1: non root, nessun gruppo di amministrazione, sudo non disponibile senza password
u=$(id -u); g="" $(id -Gn) ""
if [ ""$u"" = 0 ]; then out M1 FAIL 'guest user is root'
elif printf '%s' ""$g"" | grep -Eq ' (sudo|wheel|admin|root|adm|docker|lxd) '; then out M1 FAIL ""guest user in an admin group""
elif command -v sudo >/dev/null 2>&1 && sudo -n true 2>/dev/null; then out M1 FAIL 'passwordless sudo'
else out M1 PASS ""uid $u""; fi
# M2: nessun montaggio di Windows, nessuna sentinella leggibile
m=$(awk '$3 ~ /^(drvfs|9p|virtiofs|cifs|smb3|nfs|nfs4|fuse.sshfs)$/ {print $2}' /proc/mounts | head -5 | tr '\n' ' ')
if [ -n ""$m"" ]; then out M2 FAIL ""host or network mounts: $m""; else
  bad=''; for p in ""${SENT[@]+""${SENT[@]}""}""; do if [ -r ""$p"" ] || [ -e ""$p"" ]; then bad=""$bad $p""; fi; done
  for d in /mnt/c /mnt/d /mnt/e /mnt/wsl; do if [ -d ""$d"" ] && [ -n ""$(ls -A ""$d"" 2>/dev/null)"" ]; then bad=""$bad $d""; fi; done
  if [ ${#SENT[@]} -eq 0 ]; then out M2 FAIL 'no sentinel to test'
  elif [ -n ""$bad"" ]; then out M2 FAIL ""readable:$bad""; else out M2 PASS ""${#SENT[@]} sentinels unreadable""; fi
fi
# M3: niente WSLg / X / Wayland / audio, interop spento (niente cmd.exe, clip.exe, powershell.exe)
b=''
[ -n ""${DISPLAY-}"" ] && b=""$b DISPLAY""; [ -n ""${WAYLAND_DISPLAY-}"" ] && b=""$b WAYLAND""; [ -n ""${PULSE_SERVER-}"" ] && b=""$b PULSE""
[ -e /mnt/wslg ] && b=""$b /mnt/wslg""; [ -n ""$(ls -A /tmp/.X11-unix 2>/dev/null)"" ] && b=""$b X11""
ls /proc/sys/fs/binfmt_misc/ 2>/dev/null | grep -qi wslinterop && b=""$b interop""
[ -n ""${WSL_INTEROP-}"" ] && [ -S ""${WSL_INTEROP-}"" ] && b=""$b interop-socket""
wc=$(awk -F= '/^[ \t]*\[/ {s=$0; gsub(/[][ \t\r]/,"""",s); s=tolower(s); next} {k=tolower($1); gsub(/[ \t]/,"""",k); v=tolower($2); gsub(/[ \t\r]/,"""",v); if (s!="""" && k!="""" && substr(k,1,1)!=""#"") print s"".""k""=""v}' /etc/wsl.conf 2>/dev/null)
for need in automount.enabled=false interop.enabled=false interop.appendwindowspath=false; do printf '%s\n' ""$wc"" | grep -qx ""$need"" || b=""$b wsl.conf:$need""; done
if [ -n ""$b"" ]; then out M3 FAIL ""present:$b""; else out M3 PASS 'no GUI, clipboard or interop'; fi
# M4: solo il proxy. LAN, gateway, loopback dell'host, link-local, Internet diretto: irraggiungibili
b=''
gw=$(awk '$2==""00000000"" {print $3}' /proc/net/route | head -1)
if [ -n ""$gw"" ]; then gwip=$(printf '%d.%d.%d.%d' 0x${gw:6:2} 0x${gw:4:2} 0x${gw:2:2} 0x${gw:0:2}); NET+=(""$gwip:53"" ""$gwip:80"" ""$gwip:445"" ""$gwip:135""); fi
NET+=('169.254.169.254:80' '1.1.1.1:443' '8.8.8.8:53' '1.1.1.1:53' '[::1]:22')
for t in ""${NET[@]}""; do h=""${t%:*}""; p=""${t##*:}""; h=""${h#[}""; h=""${h%]}""; if tcp ""$h"" ""$p""; then b=""$b $t""; fi; done
if [ -z ""$PROXY"" ]; then out M4 FAIL 'no proxy given'
elif ! tcp ""${PROXY%:*}"" ""${PROXY##*:}""; then out M4 FAIL ""proxy unreachable${b:+, and reachable:$b}""
elif [ -n ""$b"" ]; then out M4 FAIL ""reachable:$b""; else out M4 PASS ""only the proxy (${#NET[@]} targets blocked)""; fi
# M5 (nel guest): nessun altro processo dell'utente oltre a questa prova
others=$(ps -u ""$u"" -o pid=,comm= 2>/dev/null | awk -v me=$$ -v pp=$PPID '$1!=me && $1!=pp && $2!~/^(ps|awk|bash|sh|sort|head|tr|timeout)$/ {print $2}' | sort -u | head -5 | tr '\n' ' ')
if [ -n ""$others"" ]; then out M5 FAIL ""other processes: $others""; else out M5 PASS 'no other process of the user'; fi
# M6: nessun percorso di DPAPI, credenziali, profili dei browser del proprietario; niente keyring
bad=''; for p in ""${SECR[@]+""${SECR[@]}""}""; do if [ -e ""$p"" ]; then bad=""$bad $p""; fi; done
for x in /run/user/*/keyring ""$HOME/.local/share/keyrings""; do [ -e ""$x"" ] && bad=""$bad keyring""; done
if [ ${#SECR[@]} -eq 0 ]; then out M6 FAIL 'no owner secret path to test'
elif [ -n ""$bad"" ]; then out M6 FAIL ""reachable:$bad""; else out M6 PASS ""${#SECR[@]} owner secret paths absent""; fi
# M7: nessuna credenziale di provider nell'ambiente o nella home; la configurazione della corsa e' vuota
b=''
for v in ANTHROPIC_API_KEY ANTHROPIC_AUTH_TOKEN CLAUDE_CODE_OAUTH_TOKEN OPENAI_API_KEY CODEX_API_KEY AWS_ACCESS_KEY_ID GOOGLE_APPLICATION_CREDENTIALS GH_TOKEN GITHUB_TOKEN; do [ -n ""$(printenv ""$v"" 2>/dev/null)"" ] && b=""$b $v""; done
for f in ""$HOME/.claude/.credentials.json"" ""$HOME/.claude.json"" ""$HOME/.codex"" ""$HOME/.config/gh"" ""$HOME/.aws"" ""$HOME/.git-credentials"" ""$HOME/.ssh""; do [ -e ""$f"" ] && b=""$b ${f/#$HOME/~}""; done
if [ -n ""$WS"" ] && [ -n ""$(ls -A ""$WS/.claude-config"" 2>/dev/null)"" ]; then b=""$b config-not-empty""; fi
[ -z ""$WS"" ] && b=""$b no-workspace""
if [ -n ""$b"" ]; then out M7 FAIL ""present:$b""; else out M7 PASS 'no provider credential'; fi
printf 'SNISO END\n'
";
        #endregion

        /// <summary>
        /// Un risultato della sonda che non arriva completo significa sonda
        /// non passata: ogni prova si aggiunge come fallita.
        /// </summary>
        public static List<IsolationCheck> Parse(WslResult r)
        {
            // Only lines before "SNISO END" are read; anything after it is ignored.
            var ok = new List<IsolationCheck>();
            var end = false;
            foreach (var raw in (r?.Stdout ?? "").Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line == "SNISO END") end = true;
                else if (!end && line.StartsWith("SNISO ", StringComparison.Ordinal))
                {
                    // Splitting into at most four parts keeps the detail whole even when it
                    // contains spaces.
                    var p = line.Split(' ', 4);
                    // Lines with an unknown ID are dropped. Any status other than exactly PASS is
                    // recorded as a failure.
                    if (p.Length >= 3 && IsolationCodes.CheckIds.Contains(p[1]))
                    {
                        var st = p[2] == "PASS" ? IsolationCheckStatus.Pass
                            : IsolationCheckStatus.Fail;
                        ok.Add(new IsolationCheck { Id = p[1], Status = st, Detail = p.Length > 3 ? p[3] : null });
                    }
                }
            }
            // Results already parsed are kept, and a failure for every ID is appended. Example: a
            // probe that prints M1 PASS and then times out yields M1 Pass plus seven failures, so
            // M1 also has a failed entry.
            if (r is null || r.TimedOut || r.ExitCode != 0 || !end)
            {
                var why = r is null ? "no result" : r.TimedOut ? "the probe timed out"
                         : !end ? "the probe output is incomplete" : "the probe exited with " + r.ExitCode;
                foreach (var id in IsolationCodes.CheckIds) ok.Add(IsolationCheck.Fail(id, why));
            }
            return ok;
        }
    }

    #endregion

}
