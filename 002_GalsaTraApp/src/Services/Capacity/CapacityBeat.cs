/*
 * Turns a probe reading and settings into one capacity heartbeat JSON body, and reads the server's
 * reply. Build checks the installation id, then writes fields in the order Fields lists. The Text,
 * Num, Int and Null helpers write either a value or a null, and for a null they record its reason
 * in a sorted dictionary that Reasons emits last. Each GPU and provider entry keeps its own
 * reasons, and CpuPercent derives load from two successive readings.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalsaTra.App.Services.Capacity;

/// <summary>The Capacity Layer heartbeat ("cl.v1"). One JSON object in a stable order; every
/// null carries an "unknown_reasons" entry. Pure: nothing here touches an OS or the network.</summary>
public static class CapacityBeat {
	public const string Schema = "cl.v1";
	public const string Path = "/agent/capacity/heartbeat.php";

	/// <summary>The top-level keys of a heartbeat.</summary>
	public static readonly string[] Fields = {
		"schema_version", "installation_id", "sharing", "interval_s", "window_visible",
		"workstation_name", "os_family", "os_version", "architecture", "cpu_percent",
		"logical_cores", "ram_total_mb", "ram_available_mb", "memory_pressure", "on_ac_power",
		"battery_percent", "user_idle_seconds", "agent_sessions_open", "work_units_running",
		"gpus", "providers", "unknown_reasons",
	};

	/// <summary>
	/// Build writes GPU keys in this order; unified_memory and shared_memory appear only when true,
	/// and unknown_reasons only when some value is null.
	/// </summary>
	public static readonly string[] GpuFields = {
		"model", "vendor", "utilization_percent", "vram_used_mb", "vram_total_mb",
		"unified_memory", "shared_memory", "unknown_reasons",
	};

	public static readonly string[] ProviderFields = {
		"provider", "available", "version", "state", "state_reason", "unknown_reasons",
	};

	/// <summary>CPU% over an interval: busy÷total across the tick delta (NOT since boot). A gap,
	/// a wrapped or racing counter is not an error — it is the sample we do not have.</summary>
	public static double? CpuPercent(CapacityReading a, CapacityReading b) {
		if (!a.CpuOk || !b.CpuOk) return null;
		double total = b.CpuTotal - a.CpuTotal;
		double busy = b.CpuBusy - a.CpuBusy;
		// Rejects a total that did not advance, a busy count that went backwards, or busy above
		// total by more than 0.1%; a smaller overshoot is allowed and then clamped to 100.
		if (total <= 0 || busy < 0 || busy > total * 1.001) return null;
		// Example: totals 1000 then 1400 with busy 200 then 300 give 100 * 100 / 400 = 25.0.
		return Math.Round(Math.Max(0, Math.Min(100, busy * 100 / total)), 1);
	}

	static readonly char[] NotAName = { '@', '/', '\\', ':', '<', '>', '"', '|', '?', '*' };

	/// <summary>^[A-Za-z0-9][A-Za-z0-9 ._-]{0,63}$ — the computer-name rule. Anything holding
	/// e-mail / UNC / URL punctuation is refused, not scrubbed.</summary>
	static readonly Regex NameRe =
		new(@"^[A-Za-z0-9][A-Za-z0-9 ._-]{0,63}$", RegexOptions.CultureInvariant);

	/// <summary>^[0-9][0-9A-Za-z.+-]{0,31}$ — leading digit mandatory.</summary>
	static readonly Regex VersionRe =
		new(@"^[0-9][0-9A-Za-z.+-]{0,31}$", RegexOptions.CultureInvariant);

	/// <summary>Adapter model names: letters, digits and the few punctuation marks real adapter
	/// names carry, 1 to 64 characters.</summary>
	static readonly Regex GpuRe =
		new(@"^[A-Za-z0-9 ()._+-]{1,64}$", RegexOptions.CultureInvariant);

	public static string? CleanName(string? n) {
		// Any NotAName character returns null, so "user@host" is refused rather than turned into
		// "userhost".
		if (string.IsNullOrWhiteSpace(n) || n.IndexOfAny(NotAName) >= 0) return null;
		var filtered = new System.Text.StringBuilder();
		// Other disallowed characters are dropped silently, so "Büro PC!" becomes "Bro PC".
		foreach (var ch in n.Trim())
			if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')
				|| ch is ' ' or '.' or '_' or '-') filtered.Append(ch);
		// Leading dots, underscores and hyphens are removed because NameRe needs a letter or digit
		// first, so "_build-box" becomes "build-box".
		var c = Regex.Replace(filtered.ToString(), " {2,}", " ").Trim().TrimStart('.', '_', '-', ' ');
		if (c.Length > 64) c = c[..64].Trim();
		return c.Length > 0 && NameRe.IsMatch(c) ? c : null;
	}

	public static string? CleanGpu(string? n) {
		// Unlike CleanName, nothing refuses the whole input; disallowed characters are only
		// dropped, so "Adapter® X (rev 2)" becomes "Adapter X (rev 2)".
		if (string.IsNullOrWhiteSpace(n)) return null;
		var filtered = new System.Text.StringBuilder();
		foreach (var ch in n.Trim())
			if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')
				|| " ()._+-".IndexOf(ch) >= 0) filtered.Append(ch);
		var c = Regex.Replace(filtered.ToString(), " {2,}", " ").Trim();
		if (c.Length > 64) c = c[..64].Trim();
		return c.Length > 0 && GpuRe.IsMatch(c) ? c : null;
	}

	/// <summary>Best-effort leading version: leading digit, at most 32 chars, nothing past the
	/// first match. A four-part version ending in ".0" (4.1.0.0) is trimmed to three parts
	/// (4.1.0); any other fourth part is kept.</summary>
	public static string? CleanVersion(string? v) {
		if (string.IsNullOrWhiteSpace(v)) return null;
		// Only the leading match is kept, so "1.2.3-beta (build 5)" yields "1.2.3-beta", while
		// "v1.2" fails because a digit must come first.
		var m = Regex.Match(v.Trim(), @"^[0-9]+(\.[0-9]+){0,3}([-+][0-9A-Za-z.]{1,20})?",
			RegexOptions.CultureInvariant);
		if (!m.Success) return null;
		var clean = m.Value;
		if (Regex.IsMatch(clean, @"^[0-9]+\.[0-9]+\.[0-9]+\.0$")) clean = clean[..^2];
		return clean.Length <= 32 && VersionRe.IsMatch(clean) ? clean : null;
	}

	/// <summary>
	/// Returns one of a closed set of labels: the numeric id is checked first, unknown ids fall
	/// back to substrings of the uppercased name, and anything else ends as OTHER.
	/// </summary>
	public static string Vendor(uint id, string? name) {
		switch (id) {
			case 0x10DE: return "NVIDIA";
			case 0x1002: case 0x1022: return "AMD";
			case 0x8086: return "INTEL";
			case 0x106B: return "APPLE";
			case 0x1414: return "MICROSOFT";
		}
		var n = (name ?? "").ToUpperInvariant();
		if (n.Contains("NVIDIA")) return "NVIDIA";
		if (n.Contains("RADEON") || n.Contains("AMD")) return "AMD";
		if (n.Contains("INTEL")) return "INTEL";
		return "OTHER"; // closed set; never space or error-dump text
	}

	/// <summary>
	/// Maps pressure levels 1 to 3 to labels; any other value, including 0, becomes null and is
	/// reported as unknown.
	/// </summary>
	static string? Pressure(int p) => p switch {
		3 => "CRITICAL", 2 => "ELEVATED", 1 => "NORMAL", _ => null,
	};

	/// <summary>
	/// Converts bytes to whole mebibytes, rounded: 8589934592 bytes gives 8192.
	/// </summary>
	static double Mb(double bytes) => Math.Round(bytes / 1048576.0);

	/// <summary>Compose exactly one telemetry-probe heartbeat body (nulls included, with reasons).</summary>
	public static string? Build(CapacityBeatInput? x) {
		// Returns null, and so no body at all, when the installation id is missing or fails
		// InstRe.
		if (x is null || string.IsNullOrEmpty(x.InstallationId) || !InstRe.IsMatch(x.InstallationId)) return null;
		var why = new SortedDictionary<string, string>(StringComparer.Ordinal);
		using var ms = new MemoryStream();
		using (var w = new Utf8JsonWriter(ms)) {
			w.WriteStartObject();
			w.WriteString("schema_version", Schema);
			w.WriteString("installation_id", x.InstallationId);
			w.WriteBoolean("sharing", true);
			// Clamped to 1..3600 seconds, so 0 becomes 1 and 7200 becomes 3600.
			w.WriteNumber("interval_s", Math.Max(1, Math.Min(3600, x.IntervalS)));
			w.WriteBoolean("window_visible", x.WindowVisible);
			Text(w, why, "workstation_name", CleanName(x.WorkstationName), "NOT_OBSERVABLE");
			// os_family is a closed enum; an unknown family travels as OTHER.
			w.WriteString("os_family", x.OsFamily == "WINDOWS" || x.OsFamily == "MACOS" || x.OsFamily == "LINUX" ? x.OsFamily : "OTHER");
			Text(w, why, "os_version", CleanVersion(x.OsVersion), "NOT_OBSERVABLE");
			var arch = x.Architecture == "X64" || x.Architecture == "ARM64" || x.Architecture == "X86"
				? x.Architecture : (x.Architecture == null ? null : "OTHER");
			Text(w, why, "architecture", arch, "NOT_OBSERVABLE");

			var r = x.Reading;
			// When the probe is unsupported or the reading failed, every reading-derived field
			// below is null with NOT_OBSERVABLE, and CpuReason is ignored.
			bool sampled = x.ProbeSupported && x.ReadingOk;
			Num(w, why, "cpu_percent", sampled ? x.CpuPercent : null,
				sampled ? x.CpuReason : "NOT_OBSERVABLE");
			if (x.LogicalCores > 0) w.WriteNumber("logical_cores", x.LogicalCores); else Null(w, why, "logical_cores", "NOT_OBSERVABLE");
			bool mem = sampled && r.MemoryOk;
			Num(w, why, "ram_total_mb", mem ? Mb(r.TotalBytes) : null, "NOT_OBSERVABLE");
			// Available memory is capped at total, so a racing reading never reports more free
			// memory than is installed.
			Num(w, why, "ram_available_mb", mem ? Math.Min(Mb(r.AvailableBytes), Mb(r.TotalBytes)) : null, "NOT_OBSERVABLE");
			Text(w, why, "memory_pressure", sampled ? Pressure(r.Pressure) : null, "NOT_OBSERVABLE");
			bool pow = sampled && r.PowerOk;
			if (pow && r.OnAc != null) w.WriteBoolean("on_ac_power", r.OnAc.Value); else Null(w, why, "on_ac_power", "NOT_OBSERVABLE");
			Num(w, why, "battery_percent", pow && r.BatteryPercent != null ? r.BatteryPercent.Value : null,
				!pow ? "NOT_OBSERVABLE" : (r.HasBattery ? "NOT_OBSERVABLE" : "NOT_APPLICABLE"));
			// Milliseconds round to seconds, so 90499 gives 90; a negative idle value counts as
			// unobserved.
			Num(w, why, "user_idle_seconds", sampled && r.IdleOk && r.IdleMs >= 0 ? Math.Round(r.IdleMs / 1000.0) : null, "NOT_OBSERVABLE");
			Int(w, why, "agent_sessions_open", x.AgentSessionsOpen, x.WorkReason);
			Int(w, why, "work_units_running", x.WorkUnitsRunning, x.WorkReason);

			// A null list becomes null with GpusReason, while an empty list is written as [] with
			// no reason.
			if (x.Gpus is null) Null(w, why, "gpus", x.GpusReason ?? "NOT_OBSERVABLE");
			else {
				w.WriteStartArray("gpus");
				int emitted = 0;
				foreach (var g in x.Gpus) {
					// Null entries are skipped without using a slot; once four adapters are
					// written, the rest are passed over.
					if (g is null || emitted >= 4) continue; // at most 4 adapters
					emitted++;
					var gw = new SortedDictionary<string, string>(StringComparer.Ordinal);
					w.WriteStartObject();
					Text(w, gw, "model", CleanGpu(g.Name), "NOT_OBSERVABLE");
					w.WriteString("vendor", Vendor(g.VendorId, g.Name));
					Num(w, gw, "utilization_percent", g.UtilizationPercent is double u ? Math.Round(Math.Max(0, Math.Min(100, u)), 1) : null, g.UtilizationReason ?? "NOT_OBSERVABLE");
					// With the clamp below, a used value of 8300 MB against a total of 8192 MB is
					// reported as 8192.
					double? total = g.VramTotalBytes is long tb ? Mb(tb) : null, used = g.VramUsedBytes is double ub ? Mb(ub) : null;
					if (used != null && total != null && used > total) used = total; // clamp transient overshoot
					Num(w, gw, "vram_used_mb", used, g.VramUsedReason ?? "NOT_OBSERVABLE");
					// On unified-memory adapters, a missing dedicated total is not applicable
					// rather than unobserved.
					Num(w, gw, "vram_total_mb", total, g.UnifiedMemory ? "NOT_APPLICABLE" : "NOT_OBSERVABLE");
					if (g.UnifiedMemory) w.WriteBoolean("unified_memory", true);
					if (g.SharedMemory) w.WriteBoolean("shared_memory", true);
					Reasons(w, gw);
					w.WriteEndObject();
				}
				w.WriteEndArray();
			}

			if (x.Providers is null) Null(w, why, "providers", "NOT_OBSERVABLE");
			else {
				w.WriteStartArray("providers");
				var seen = new HashSet<string>(StringComparer.Ordinal);
				foreach (var p in x.Providers) {
					// Only the ids "claude" and "codex" are reported, and a repeated id keeps only
					// its first entry.
					if (p is null || (p.Id != "claude" && p.Id != "codex")) continue;
					if (!seen.Add(p.Id)) continue;
					var pw = new SortedDictionary<string, string>(StringComparer.Ordinal);
					w.WriteStartObject();
					w.WriteString("provider", p.Id);
					w.WriteBoolean("available", p.Available);
					// state needs provider states switched on and a value in ProviderStates.All;
					// state_reason must also be in ProviderStates.Reasons.
					if (x.ProviderStatesOn && Array.IndexOf(ProviderStates.All, p.State) >= 0) {
						w.WriteString("state", p.State);
						if (Array.IndexOf(ProviderStates.Reasons, p.StateReason) >= 0) w.WriteString("state_reason", p.StateReason);
					}
					// An unavailable provider gets a null version with NOT_APPLICABLE; an
					// available one lacking a version never claims NOT_APPLICABLE and falls back
					// to NOT_OBSERVABLE.
					Text(w, pw, "version", p.Available ? CleanVersion(p.Version) : null, p.Available ? (p.VersionReason == "NOT_APPLICABLE" ? "NOT_OBSERVABLE" : p.VersionReason ?? "NOT_OBSERVABLE") : "NOT_APPLICABLE");
					Reasons(w, pw);
					w.WriteEndObject();
				}
				w.WriteEndArray();
			}
			Reasons(w, why);
			w.WriteEndObject();
		}
		// The writer's using block has ended, so its buffered output is flushed into the stream
		// before the stream is read.
		return System.Text.Encoding.UTF8.GetString(ms.ToArray());
	}

	static readonly string[] OkReasons = { "NOT_OBSERVABLE", "NOT_APPLICABLE", "NOT_IN_V1", "SAMPLING_GAP", "OPT_OUT" };
	/// <summary>
	/// Any reason outside OkReasons, including null, is coerced to NOT_OBSERVABLE, so bodies carry
	/// only known codes.
	/// </summary>
	static string Reason(string? r) => Array.IndexOf(OkReasons, r) >= 0 ? r! : "NOT_OBSERVABLE";
	static void Null(Utf8JsonWriter w, IDictionary<string, string> why, string k, string? reason) { w.WriteNull(k); why[k] = Reason(reason); }
	static void Text(Utf8JsonWriter w, IDictionary<string, string> why, string k, string? v, string? reason) { if (v != null) w.WriteString(k, v); else Null(w, why, k, reason); }
	static void Num(Utf8JsonWriter w, IDictionary<string, string> why, string k, double? v, string? reason) {
		// NaN, infinity and negative numbers are written as null with the given reason.
		if (v != null && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value) && v.Value >= 0) w.WriteNumber(k, v.Value); else Null(w, why, k, reason);
	}
	static void Int(Utf8JsonWriter w, IDictionary<string, string> why, string k, int? v, string? reason) {
		if (v != null && v.Value >= 0) w.WriteNumber(k, v.Value); else Null(w, why, k, reason);
	}
	static void Reasons(Utf8JsonWriter w, IDictionary<string, string> why) {
		if (why.Count == 0) return; // never invent a reason for a value that is present
		w.WriteStartObject("unknown_reasons");
		foreach (var p in why) w.WriteString(p.Key, p.Value);
		w.WriteEndObject();
	}

	/// <summary>Installation ids: 6 to 80 characters of letters, digits and _ . : -.</summary>
	static readonly Regex InstRe =
		new(@"^[A-Za-z0-9_.:-]{6,80}$", RegexOptions.CultureInvariant);

	/// <summary>The server's reply inside a 200 answer: {"success":true,"data":{…}}. "result" is
	/// the verdict; "next_interval_s" is optional and clamped to 5–120 s. Returns false when the
	/// body has no "data" object or no string "result".</summary>
	public static bool ParseAnswer(string? body, out string? result, out int nextIntervalS) {
		// The outputs start cleared, so nextIntervalS stays 0 when the reply omits it or it is not
		// an integer.
		result = null; nextIntervalS = 0;
		try {
			// An empty or malformed body makes Parse throw, and the catch turns that into false.
			using var doc = JsonDocument.Parse(body ?? "");
			if (doc.RootElement.ValueKind != JsonValueKind.Object ||
				!doc.RootElement.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object) return false;
			if (d.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.String) result = r.GetString();
			if (d.TryGetProperty("next_interval_s", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var ni))
				nextIntervalS = Math.Max(5, Math.Min(120, ni));
			return result != null;
		} catch { return false; }
	}
}
