/*
 * Turns a job claimed from the coordination server into a local check and a reported result.
 * RecipeWorkerLoop.Tick posts a claim listing RecipeEngine.Supported, parses the reply with
 * RecipeRun.FromClaim, passes the run to RecipeEngine.Execute and posts RecipeOutcome.ResultJson
 * back with timing and containment data. Execute rejects unlisted recipe names before touching
 * disk. It then writes every input file into a fresh random workdir, dispatches to one of three
 * fixed checks and deletes the workdir on every exit. Only PHP_LINT starts a process, and only
 * inside a containment job; the other two checks work on the in-memory content.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GalsaTra.App.Services.AgentHost;
using GalsaTra.App.Services.Governor;

namespace GalsaTra.App.Services.Coworking;

/// <summary>One file of a recipe run: its project-relative path and its text.</summary>
public sealed class RecipeFile
{
    public string Path = "";
    public string Content = "";
}

/// <summary>
/// Local recipe engine for the opt-in worker.
///
/// There is NO generic command execution. This module holds a HARD,
/// code-listed recipe registry (<see cref="RecipeEngine.Supported"/>);
/// anything else fails with RECIPE_UNKNOWN and is never executed.
///
/// PHP_LINT invokes the native <c>php -l</c> CLI on inline content copied into a
/// per-job workdir that is deleted before the result is reported, under
/// process-count, memory and CPU containment and a wall-clock cap. When
/// containment is unavailable the recipe returns CONTAINMENT_UNAVAILABLE
/// instead of running unsandboxed.
/// </summary>
public sealed class RecipeRun
{
    public string ProjectId = "";
    public string RunId = "";
    public string ClaimId = "";
    public string Recipe = "";
    public readonly List<RecipeFile> Files = [];
    /// <summary>
    /// These defaults apply when the claim has no limits object; when it has one, FromClaim clamps
    /// each value into range.
    /// </summary>
    public int WallSeconds = 120;
    public int MemoryMb = 256;
    public int MaxProcesses = 4;
    public int CpuPercent = 50;

    /// <summary>Parse one claimed run; null when the claim response has none.</summary>
    public static RecipeRun? FromClaim(JsonNode? run)
    {
        if (run is null) return null;
        var r = new RecipeRun
        {
            ProjectId = (string?)run["project_id"] ?? "",
            RunId = (string?)run["recipe_run_id"] ?? "",
            ClaimId = (string?)run["claim_id"] ?? "",
            Recipe = (string?)run["recipe"] ?? "",
        };
        // A missing or non-array files entry yields no files. A null element or missing keys
        // become an empty path and content rather than being skipped.
        foreach (JsonNode? f in run["files"] as JsonArray ?? new JsonArray())
            r.Files.Add(new RecipeFile { Path = (string?)f?["path"] ?? "",
                                         Content = (string?)f?["content"] ?? "" });
        if (run["limits"] is { } l)
        {
            // Missing keys fall back to the defaults, and out-of-range values are pulled into
            // bounds: a wall_seconds of 1000 becomes 600, and 2 becomes 5.
            r.WallSeconds = Clamp((int?)l["wall_seconds"] ?? 120, 5, 600);
            r.MemoryMb = Clamp((int?)l["memory_mb"] ?? 256, 64, 2048);
            r.MaxProcesses = Clamp((int?)l["max_processes"] ?? 4, 1, 16);
            r.CpuPercent = Clamp((int?)l["cpu_percent"] ?? 50, 1, 100);
        }
        return r;
    }

    /// <summary>
    /// Math.Min caps the value at hi first, then Math.Max raises it to lo, so Clamp(0, 1, 16) gives
    /// 1.
    /// </summary>
    private static int Clamp(int v, int lo, int hi) => Math.Max(lo, Math.Min(hi, v));
}

public sealed class RecipeOutcome
{
    public string Status = "OK";                  // OK | FAILED
    public readonly JsonArray Items = new();
    public string? ErrorCode;
    /// <summary>
    /// Only PHP_LINT replaces this, with the containment job's Kind; the in-memory recipes keep
    /// IN_PROCESS.
    /// </summary>
    public string Containment = "IN_PROCESS";
    public long? PeakMemoryMb;
    public long WallMs;
    /// <summary>
    /// Execute sets this after its cleanup: true when the workdir no longer exists.
    /// </summary>
    public bool WorkdirDeleted;

    /// <summary>The envelope data.result payload.</summary>
    public JsonObject ResultJson()
    {
        var o = new JsonObject { ["status"] = Status };
        // A JsonNode can have only one parent, so Items is copied through its JSON text; attaching
        // it directly would bind it to this object and make a second call throw. A failed result
        // carries only error_code.
        if (Status == "OK") o["items"] = JsonNode.Parse(Items.ToJsonString())!;
        else o["error_code"] = ErrorCode;
        return o;
    }

    public static RecipeOutcome Fail(string code) => new() { Status = "FAILED", ErrorCode = code };
}

public sealed class RecipeEngine
{
    /// <summary>
    /// PhpLint reads Containment at run time and treats null as unavailable.
    /// </summary>
    public IAgentProcessLauncher Launcher = new SystemProcessLauncher();
    public ITaskContainment Containment = TaskContainment.ForThisSystem();

    /// <summary>Where per-run workdirs are carved out. Null = temp dir.</summary>
    public string? WorkRoot;

    /// <summary>Resolves php -l; injectable for tests.</summary>
    public Func<string?> PhpPath = FindOnPath;

    /// <summary>
    /// Upper bound for each php call; near the run's wall deadline the remaining time shortens it
    /// further.
    /// </summary>
    public TimeSpan PerFileTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Execute runs only these names, and the worker advertises this same list in its claim. The
    /// final dispatch arm treats any listed name other than the first two as PHP_LINT.
    /// </summary>
    public static readonly string[] Supported =
        ["JSON_VALIDATE", "SHA256_MANIFEST", "PHP_LINT"];

    public RecipeOutcome Execute(RecipeRun run)
    {
        var sw = Stopwatch.StartNew();
        // Matching is exact and case-sensitive, so "php_lint" fails. An unknown recipe fails
        // before any workdir exists, so nothing reaches disk.
        if (run is null || Array.IndexOf(Supported, run.Recipe) < 0)
            return RecipeOutcome.Fail("RECIPE_UNKNOWN");

        string dir = NewWorkdirPath();
        RecipeOutcome outcome;
        try
        {
            // Files are written for every recipe, so the path checks in FillWorkdir also guard
            // JSON_VALIDATE and SHA256_MANIFEST. A refused path throws and ends as WORKER_ERROR.
            FillWorkdir(dir, run);
            outcome = run.Recipe switch
            {
                "JSON_VALIDATE" => JsonValidate(run),
                "SHA256_MANIFEST" => Sha256(run),
                _ => PhpLint(run, dir),
            };
        }
        catch (Exception)
        {
            // Any exception, such as a refused path or an IO error, collapses to WORKER_ERROR with
            // no detail.
            outcome = RecipeOutcome.Fail("WORKER_ERROR");
        }
        finally
        {
            // Cleanup runs after success, early failure returns and exceptions alike. A failed
            // delete is swallowed here and shows only as WorkdirDeleted false.
            if (dir is not null)
                try { Directory.Delete(dir, recursive: true); } catch { /* best effort */ }
        }
        // This is checked after the finally, so the flag reflects the directory's real state
        // rather than whether Delete threw.
        outcome.WorkdirDeleted = dir is null || !Directory.Exists(dir);
        // The elapsed time includes writing the workdir and deleting it.
        outcome.WallMs = sw.ElapsedMilliseconds;
        return outcome;
    }

    /// <summary>A random, per-run path under the work root (not yet created).</summary>
    internal string NewWorkdirPath() =>
        Path.Combine(Path.GetFullPath(WorkRoot ?? Path.Combine(Path.GetTempPath(), "galsatra-recipes")),
                     "rcp-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant());

    /// <summary>Every input file written into the private per-run workdir.</summary>
    internal void FillWorkdir(string dir, RecipeRun run)
    {
        // The folder is created even for a run with no files, because PhpLint uses it as working
        // directory and temp folder.
        Directory.CreateDirectory(dir);
        foreach (RecipeFile f in run.Files)
        {
            // The path is concatenated onto the run folder and MUST stay
            // inside it - absolute or escaping paths are refused.
            var dest = Path.GetFullPath(Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar)));
            // With dir C:\w\rcp-ab, the path "../x" resolves to C:\w\x and fails the prefix test;
            // the appended separator stops a sibling like C:\w\rcp-abc from matching. Any path
            // containing "..", even "a/../b" or "x..json", is refused, and an empty path resolves
            // to dir itself and fails too.
            if (!dest.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || f.Path.Contains(".."))
                throw new InvalidOperationException("path outside the run folder");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The content is written as UTF-8 without a byte order mark, so the bytes on disk are
            // the same ones Sha256 hashes from Encoding.UTF8.
            File.WriteAllText(dest, f.Content, new UTF8Encoding(false));
        }
    }

    private static RecipeOutcome JsonValidate(RecipeRun run)
    {
        var out_ = new RecipeOutcome();
        foreach (RecipeFile f in run.Files)
        {
            // Each input file gets one item, in input order. A parse failure marks only that item,
            // and the loop continues.
            var item = new JsonObject { ["path"] = f.Path };
            try
            {
                // Documents nested deeper than 256 levels fail as invalid.
                var doc = System.Text.Json.JsonDocument.Parse(f.Content,
                    new System.Text.Json.JsonDocumentOptions { MaxDepth = 256 });
                doc.Dispose();
                item["ok"] = true;
            }
            catch (System.Text.Json.JsonException ex)
            {
                item["ok"] = false;
                if (ex.LineNumber is not null) item["line"] = (int)ex.LineNumber.Value + 1;
                item["message"] = Short(ex.Message);
            }
            out_.Items.Add(item);
        }
        return out_;
    }

    private static RecipeOutcome Sha256(RecipeRun run)
    {
        var out_ = new RecipeOutcome();
        foreach (RecipeFile f in run.Files)
        {
            // The hash and byte count cover the UTF-8 encoding of the content string; "héllo"
            // counts 6 bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(f.Content);
            out_.Items.Add(new JsonObject
            {
                ["path"] = f.Path,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                ["bytes"] = bytes.Length,
            });
        }
        return out_;
    }

    /// <summary>
    /// PHP_LINT: one <c>php -l &lt;file&gt;</c> per input, inside containment, each
    /// capped by <see cref="PerFileTimeout"/> (the whole run by a wall deadline).
    /// </summary>
    private RecipeOutcome PhpLint(RecipeRun run, string dir)
    {
        string? php = PhpPath?.Invoke();
        // The toolchain is checked first, so a missing interpreter reports TOOLCHAIN_MISSING even
        // where containment is also unavailable.
        if (string.IsNullOrEmpty(php) || !File.Exists(php))
            return RecipeOutcome.Fail("TOOLCHAIN_MISSING");
        if (Containment is null || !Containment.Supported)
            return RecipeOutcome.Fail("CONTAINMENT_UNAVAILABLE");

        // The run's clamped limits become the caps of one containment job, which every php process
        // of the run shares.
        var limits = TaskLimits.For(run.MemoryMb, run.CpuPercent,
            TimeSpan.FromSeconds(run.WallSeconds), maxProcesses: run.MaxProcesses);
        ITaskJob? job = Containment.Create($"rcp:{run.RunId}", limits, out string? failure);
        if (job is null) return RecipeOutcome.Fail("CONTAINMENT_UNAVAILABLE");

        var outcome = new RecipeOutcome { Containment = job.Kind };
        // One deadline covers the whole run; each file then gets the smaller of the time left and
        // PerFileTimeout.
        DateTime wallDeadline = DateTime.UtcNow.AddSeconds(run.WallSeconds);
        try
        {
            foreach (RecipeFile f in run.Files)
            {
                // Paths were already checked by FillWorkdir, which Execute runs before this
                // method.
                var target = Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                var spec = new ProcessSpec
                {
                    FileName = php,
                    WorkingDirectory = dir,
                    LowPriority = true,
                    Job = job,
                };
                spec.Args.Add("-n");   // no php.ini
                spec.Args.Add("-l");
                spec.Args.Add(target);
                // php.exe on Windows needs SystemRoot and windir to start.
                // They carry no credentials and nothing per-user.
                foreach (string pass in new[] { "SystemRoot", "windir" })
                {
                    var value = Environment.GetEnvironmentVariable(pass);
                    if (!string.IsNullOrEmpty(value)) spec.Environment[pass] = value;
                }
                // TEMP and TMP point at the workdir, so temporary files php creates land in the
                // folder Execute deletes.
                spec.Environment["TEMP"] = dir;
                spec.Environment["TMP"] = dir;

                IAgentProcess proc;
                // A containment failure at launch fails the whole run, and items already built are
                // discarded.
                try { proc = Launcher.Start(spec); }
                catch (TaskContainmentException) { return RecipeOutcome.Fail("CONTAINMENT_UNAVAILABLE"); }
                using (proc)
                {
                    var stdout = new List<string>();
                    // With 30 s left the cap is 20 s, and with 5 s left it is 5 s. Past the
                    // deadline, a 1 ms token cancels almost at once and the run ends as TIMEOUT.
                    TimeSpan remaining = wallDeadline - DateTime.UtcNow;
                    if (remaining > PerFileTimeout) remaining = PerFileTimeout;
                    using var cts = new CancellationTokenSource(remaining > TimeSpan.Zero ? remaining : TimeSpan.FromMilliseconds(1));
                    try
                    {
                        string? line;
                        // The output is read to its end, but only the first 50 lines are kept for
                        // the verdict and message.
                        while ((line = proc.ReadLineAsync(cts.Token).GetAwaiter().GetResult()) is not null)
                            if (stdout.Count < 50) stdout.Add(line);
                        proc.WaitForExitAsync(cts.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException)
                    {
                        // A timeout on any file terminates the job and fails the whole run; items
                        // for earlier files are dropped.
                        job.Terminate();
                        return RecipeOutcome.Fail("TIMEOUT");
                    }

                    // This is checked after each file, so a limit reached by any php process fails
                    // the run with LIMIT_EXCEEDED.
                    if (job.LimitHit is not null) return RecipeOutcome.Fail("LIMIT_EXCEEDED");

                    // Both conditions are required: an exit code 0 without the phrase in the
                    // output counts as a failure.
                    bool ok = proc.ExitCode == 0 &&
                              stdout.Any(l => l.IndexOf("No syntax errors", StringComparison.Ordinal) >= 0);
                    var item = new JsonObject { ["path"] = f.Path, ["ok"] = ok };
                    if (!ok)
                    {
                        string msg = stdout.FirstOrDefault(l => l.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
                                     ?? stdout.FirstOrDefault() ?? "php -l failed";
                        Match m = LineRe.Match(msg);
                        if (m.Success) item["line"] = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                        item["message"] = Short(msg.Replace(target, f.Path).Replace(dir, "."));
                    }
                    outcome.Items.Add(item);
                }
            }
            // Peak memory is read only after every file succeeds; early failure returns omit it.
            outcome.PeakMemoryMb = job.PeakMemoryMb;
            return outcome;
        }
        finally
        {
            // The job is disposed on every exit, including early returns and timeouts.
            job.Dispose();
        }
    }

    private static string Short(string s)
    {
        // Line breaks become spaces, and the text is cut to 300 characters so each message stays
        // on one line.
        s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return s.Length > 300 ? s[..300] : s;
    }

    /// <summary>
    /// Finds php/php.exe on PATH WITHOUT consulting the working directory,
    /// because resolving a CLI through the process directory is how untrusted
    /// files get executed by accident.
    /// </summary>
    public static string? FindOnPath()
    {
        string exe = OperatingSystem.IsWindows() ? "php.exe" : "php";
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            try
            {
                // Quotes around a PATH entry are stripped. An entry that throws is skipped rather
                // than ending the search, and the first match in PATH order wins.
                var candidate = Path.Combine(dir.Trim().Trim('"'), exe);
                if (File.Exists(candidate)) return candidate;
            }
            catch { /* invalid PATH entry */ }
        }
        return null;
    }

    /// <summary>
    /// Captures the first run of digits after " on line ".
    /// </summary>
    private static readonly Regex LineRe =
        new(@" on line (\d+)", RegexOptions.CultureInvariant);
}

/// <summary>
/// The opt-in worker loop for the desktop app: claim one bounded run from
/// /coord/coworking/recipes.php, execute it locally, report the result.
/// No generic execution path exists.
/// </summary>
public sealed class RecipeWorkerLoop
{
    /// <summary>
    /// Inside this class the name Path means this constant, not System.IO.Path.
    /// </summary>
    public const string Path = "/coord/coworking/recipes.php";

    /// <summary>
    /// These are static, so every loop instance shares them. PollEvery applies after an idle or
    /// unauthenticated tick, Backoff after a failed claim or an exception.
    /// </summary>
    public static TimeSpan PollEvery = TimeSpan.FromMinutes(2);
    public static TimeSpan Backoff = TimeSpan.FromMinutes(15);

    private readonly RecipeEngine _engine;
    private readonly Func<string, string, string, int, CoworkingHttpResult> _post;
    private readonly Func<string?> _bearer;
    private readonly Func<string?> _installation;
    /// <summary>
    /// This is 1 while a Tick is in progress; Interlocked.Exchange ensures that concurrent calls
    /// cannot both proceed.
    /// </summary>
    private int _busy;

    /// <summary>
    /// MinValue lets the first Tick proceed at once.
    /// </summary>
    public DateTime NextAt = DateTime.MinValue;
    public string LastOutcome { get; private set; } = "";

    public RecipeWorkerLoop(RecipeEngine engine,
        Func<string, string, string, int, CoworkingHttpResult> post,
        Func<string?> bearer, Func<string?> installation)
    {
        _engine = engine;
        _post = post;
        _bearer = bearer;
        _installation = installation;
    }

    /// <summary>Paced by <see cref="NextAt"/>; a call while a run is busy returns false.</summary>
    public bool Tick(DateTime now)
    {
        // A call rejected here changes nothing. Once the flag is taken, the finally always
        // releases it.
        if (now < NextAt || Interlocked.Exchange(ref _busy, 1) == 1) return false;
        try
        {
            string? bearer = _bearer?.Invoke();
            string? inst = _installation?.Invoke();
            // Without a token or installation id nothing is sent, and the next try comes PollEvery
            // later.
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(inst))
            { NextAt = now + PollEvery; return false; }

            var claim = new JsonObject
            {
                ["action"] = "claim",
                ["installation_id"] = inst,
                // Only what THIS engine can execute.
                ["recipes"] = new JsonArray(RecipeEngine.Supported.Select(x => (JsonNode)x).ToArray()),
            };
            CoworkingHttpResult c = _post(Path, claim.ToJsonString(), bearer, 20000);
            // Any non-200 claim reply waits Backoff, 15 minutes by default, instead of the
            // 2-minute poll.
            if (c.Status != 200)
            { NextAt = now + Backoff; LastOutcome = "claim " + c.Status; return false; }

            // An unparsable body throws into the catch, which also backs off.
            var node = JsonNode.Parse(c.Body ?? "{}");
            RecipeRun? run = RecipeRun.FromClaim(node?["data"]?["run"]);
            // A run without a recipe_run_id counts as no work and is never executed.
            if (run is null || run.RunId.Length == 0)
            { NextAt = now + PollEvery; LastOutcome = "nothing"; return false; }

            // Execute runs synchronously, so this Tick holds the busy flag for the whole run.
            RecipeOutcome outcome = _engine.Execute(run);
            // The result echoes the project, run and claim ids from the claim. wall_ms is capped
            // at int.MaxValue before narrowing.
            var result = new JsonObject
            {
                ["action"] = "result",
                ["installation_id"] = inst,
                ["project_id"] = run.ProjectId,
                ["recipe_run_id"] = run.RunId,
                ["claim_id"] = run.ClaimId,
                ["result"] = outcome.ResultJson(),
                ["containment"] = outcome.Containment,
                ["wall_ms"] = (int)Math.Min(int.MaxValue, outcome.WallMs),
            };
            // Only PHP_LINT runs that finished every file set a peak.
            if (outcome.PeakMemoryMb is { } peak) result["peak_memory_mb"] = (int)peak;
            CoworkingHttpResult r = _post(Path, result.ToJsonString(), bearer, 20000);
            // The report's status is kept only in LastOutcome.
            LastOutcome = run.Recipe + " " + outcome.Status + " -> " + r.Status;
            // NextAt is set to now, so the next Tick may claim another run immediately.
            NextAt = now;
            return true;
        }
        catch
        {
            // Any exception, from parsing, a delegate or the engine, backs off; LastOutcome keeps
            // its previous value.
            NextAt = now + Backoff;
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }
}
