/*
 * Resolves where the app keeps its data, cache and logs on Windows or macOS, either from per-OS
 * defaults under a given root or, when sandbox variables are set, from four folders supplied by
 * the environment. The factories choose the OS layout and an environment lookup. The private
 * constructor then decides once between default and sandbox mode and fixes every base folder in
 * readonly fields. All other paths are derived from the base folder on each read, using the same
 * separator-aware join, and no folder is created except through an explicit EnsureDir call.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalsaTra;

public sealed class AppPathsResolver : IAppPaths
{
    public const string AppDirName = "GalsaTra";

    public const string EnvWorkspace = "GALSATRA_WORKSPACE_DIR";
    public const string EnvBuild = "GALSATRA_BUILD_DIR";
    public const string EnvRuntime = "GALSATRA_RUNTIME_DIR";
    public const string EnvUserData = "GALSATRA_USER_DATA_DIR";

    private readonly bool _mac;
    private readonly string _base;
    private readonly string _cache;
    private readonly string _logs;

    private readonly string _ws;
    private readonly string _bd;
    private readonly string _rt;
    private readonly string _ud;
    private readonly bool _sandbox;
    private readonly char _sep;

    public static AppPathsResolver ForCurrentOS()
    {
        // On macOS the HOME variable wins over the user-profile folder; every other host, Linux
        // included, gets the Windows layout rooted at the local application-data folder.
        if (OperatingSystem.IsMacOS())
            return ForMac(Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Environment.GetEnvironmentVariable);
        return ForWindows(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Environment.GetEnvironmentVariable);
    }

    public static AppPathsResolver ForWindows(string localAppData, Func<string, string?> env)
        => new(mac: false, localAppData, env);

    public static AppPathsResolver ForMac(string home, Func<string, string?> env)
        => new(mac: true, home, env);

    private AppPathsResolver(bool mac, string root, Func<string, string?>? env)
    {
        _mac = mac;
        // The separator follows the chosen layout rather than the host, so a macOS layout built on
        // Windows still joins with forward slashes.
        _sep = mac ? '/' : '\\';
        // A null lookup behaves as if no variable were set, which always yields the default
        // layout.
        env ??= static (_) => null;

        var workspaceValue = env(EnvWorkspace);
        var buildValue = env(EnvBuild);
        var runtimeValue = env(EnvRuntime);
        var userDataValue = env(EnvUserData);

        var missingNames = new List<string>();
        var presentNames = new List<string>();
        // An empty value counts as missing, just like an unset one, so a variable set to "" never
        // enables sandbox mode.
        Check(workspaceValue, EnvWorkspace, missingNames, presentNames);
        Check(buildValue, EnvBuild, missingNames, presentNames);
        Check(runtimeValue, EnvRuntime, missingNames, presentNames);
        Check(userDataValue, EnvUserData, missingNames, presentNames);

        // In default mode RuntimeDir and UserDataDir both equal BaseDir. A Windows root C:\Local
        // gives base C:\Local\GalsaTra, cache the same folder and logs C:\Local\GalsaTra\logs. A
        // macOS home /h gives /h/Library/Application Support/GalsaTra, /h/Library/Caches/GalsaTra
        // and /h/Library/Logs/GalsaTra.
        if (presentNames.Count == 0)
        {
            if (mac)
            {
                var lib = J(root, "Library");
                _base = J(J(lib, "Application Support"), AppDirName);
                _cache = J(J(lib, "Caches"), AppDirName);
                _logs = J(J(lib, "Logs"), AppDirName);
            }
            else
            {
                _base = J(root, AppDirName);
                _cache = _base;
                _logs = J(_base, "logs");
            }
            _rt = _base;
            _ud = _base;
            _sandbox = false;
            return;
        }

        // Sandbox mode is all-or-nothing: with only the workspace and build variables set,
        // construction throws and names the runtime and user-data variables as missing, rather
        // than mixing sandbox and default folders.
        if (presentNames.Count != 4)
        {
            throw new InvalidOperationException(
                $"ERR_SANDBOX_INCOMPLETE: sandbox env vars devono essere tutte impostate o nessuna. " +
                $"Mancano: {string.Join(", ", missingNames)}. " +
                $"Presenti: {(presentNames.Count > 0 ? string.Join(", ", presentNames) : "(nessuna)")}. " +
                $"Imposta TUTTE e 4 le seguenti per la modalita' sandbox: " +
                $"{EnvWorkspace}, {EnvBuild}, {EnvRuntime}, {EnvUserData}.");
        }

        _ws = workspaceValue!;
        _bd = buildValue!;
        _rt = runtimeValue!;
        _ud = userDataValue!;
        // The user-data folder becomes the base, so every derived file such as prefs.json or
        // auth.dat moves under it. With user data /sb, the macOS cache is /sb/Caches, the Windows
        // cache is /sb itself, and logs are /sb/logs on both.
        _base = userDataValue!;
        _sandbox = true;
        _cache = mac ? J(userDataValue!, "Caches") : userDataValue!;
        _logs = J(userDataValue!, "logs");
    }

    private static void Check(string? value, string name, List<string> missing, List<string> present)
    {
        if (string.IsNullOrEmpty(value))
            missing.Add(name);
        else
            present.Add(name);
    }

    /// <summary>
    /// An empty side yields the other side, and a trailing slash or backslash on the left is reused
    /// instead of doubled, so J("/a/", "b") is "/a/b" and J("C:\x", "y") on Windows is "C:\x\y".
    /// </summary>
    private string J(string a, string b)
    {
        if (string.IsNullOrEmpty(a))
            return b ?? "";
        if (string.IsNullOrEmpty(b))
            return a;

        var last = a[^1];
        switch (last)
        {
            case '/':
            case '\\':
                return a + b;
        }

        return a + _sep + b;
    }

    public bool IsMac => _mac;
    public string BaseDir => _base;
    public string CacheDir => _cache;
    public string LogsDir => _logs;

    /// <summary>
    /// These paths are rebuilt from BaseDir on every read and are never created here; callers pass
    /// them to EnsureDir when the folder must exist.
    /// </summary>
    public string McpDir => J(_base, "mcp");
    public string McpConversationsDir => J(McpDir, "conv");
    public string DiagnosticsDir => J(_base, "diagnostics");
    public string AgentBridgeDiagDir => J(J(_base, "data"), "agent_bridge_diag");
    public string McpControlFile => J(_base, ".mcp_ctrl.json");
    public string PendingDeletesFile => J(_base, "pending_deletes.tsv");
    public string InstallIdFile => J(_base, "install.id");
    public string AuthDatFile => J(_base, "auth.dat");
    public string PrefsFile => J(_base, "prefs.json");
    public string WorkstationIdFile => J(_base, "workstation_id.txt");
    public string TempDir => Path.GetTempPath();

    public bool IsSandboxMode => _sandbox;
    public string WorkspaceDir => _ws;
    public string BuildDir => _bd;
    public string RuntimeDir => _rt;
    public string UserDataDir => _ud;

    /// <summary>
    /// Empty paths are ignored and an existing folder is left untouched, so repeated calls are
    /// harmless.
    /// </summary>
    public void EnsureDir(string dir)
    {
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }
}
