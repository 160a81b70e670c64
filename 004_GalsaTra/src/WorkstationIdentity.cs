/*
 * Derives repeatable, anonymous identifiers for the current workstation and its accounts, and
 * assembles them into a descriptor that can be serialised. GetMachineGuid supplies a
 * per-installation value, or a host/user fallback. ComputeId hashes that value together with the
 * site name, and BuildSelfDescriptor combines the resulting id with the host name into a fresh
 * descriptor. ComputeAccountLabel hashes a normalised account string the same way. LoadAlias reads
 * an optional local display name, which GetDisplayName prefers over the host name. The lookup
 * helpers catch their own errors and return fallback values.
 */
using System;
using Microsoft.Win32;

namespace GalsaTra;

/// <summary>
/// Workstation identity helpers (Fase C of
/// COMPLETE_PLAN_NETWORK_EFFICIENCY.md).
///
/// Why a per-workstation id (vs. using the MachineGuid alone)?
///
///   - MachineGuid is stable per Windows installation, but can be
///     reset (e.g. on re-image) without any code change.  Combining
///     it with the site name yields a per-(machine, project) id
///     that survives re-deploys while DISTINGUISHING cloned VMs that
///     share a MachineGuid (they have different site configurations
///     in practice and would collide otherwise).
///
///   - SHA-256 truncated to 16 hex chars gives ~64 bits of entropy:
///     collision probability is effectively zero for any plausible
///     fleet size, and 16 chars are short enough to log without
///     noise and to use as a key in `.sync_events.jsonl`.
///
///   - Public-safe: the host name and the id never leak the raw
///     MachineGuid; SHA-256 is one-way for our purposes.
/// </summary>
public static class WorkstationIdentity
{
	/// <summary>Length of the hex-encoded workstation id (16 chars = 64 bits).</summary>
	public const int WORKSTATION_ID_HEX_LENGTH = 16;

	/// <summary>Privacy method identifier (the only one implemented today).</summary>
	public const string PRIVACY_METHOD = "sha256_v1";

	/// <summary>Length of the hex-encoded account label (16 chars = 64 bits, mirrors workstation_id).</summary>
	public const int ACCOUNT_LABEL_HEX_LENGTH = 16;

	/// <summary>
	/// Compute the stable, non-reversible per-workstation id.
	/// Combines the Windows MachineGuid + the project site name, hashes
	/// the result with SHA-256 and returns the first 16 hex chars.
	/// </summary>
	public static string ComputeId(string machineGuid, string siteName)
	{
		// Null inputs become empty strings, so a null site and an empty site give the same id.
		string guid = machineGuid ?? "";
		string site = siteName ?? "";
		// The '|' keeps the two parts apart in the hashed text; the same guid and site always give
		// the same id, and changing either changes it.
		string combined = guid + "|" + site;
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(combined);
		using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
		{
			byte[] hash = sha.ComputeHash(bytes);
			// Each of the first 8 hash bytes becomes two lowercase hex digits via 'x2', giving 16
			// characters; the other 24 bytes are discarded.
			System.Text.StringBuilder sb = new System.Text.StringBuilder(WORKSTATION_ID_HEX_LENGTH);
			// Take the first 8 bytes = 16 hex chars
			for (int i = 0; i < WORKSTATION_ID_HEX_LENGTH / 2; i++)
			{
				sb.Append(hash[i].ToString("x2"));
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// Return the host name (Environment.MachineName) for human-readable
	/// display in dashboards.  Pure read; never throws.
	/// </summary>
	public static string GetMachineName()
	{
		try
		{
			// MachineName can throw when the name can't be obtained; that case returns an empty
			// string, which GetDisplayName then skips.
			return Environment.MachineName ?? "";
		}
		catch
		{
			return "";
		}
	}

	/// <summary>
	/// Read the Windows MachineGuid from the registry.  On non-Windows
	/// platforms returns a deterministic fallback composed of
	/// Environment.MachineName + "/" + Environment.UserName so the
	/// publisher can still be exercised on CI / dev VMs.  Never throws.
	/// </summary>
	public static string GetMachineGuid()
	{
		try
		{
			// Throwing here sends non-Windows runs straight into the catch and on to the fallback
			// below.
			if (!OperatingSystem.IsWindows())
			{
				throw new PlatformNotSupportedException();
			}
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
			{
				// A missing key, a missing value or an empty value all fall through to the same
				// fallback as non-Windows, as does any exception from registry access.
				if (key != null)
				{
					object val = key.GetValue("MachineGuid");
					if (val != null)
					{
						string s = val.ToString();
						if (!string.IsNullOrEmpty(s))
						{
							return s;
						}
					}
				}
			}
		}
		catch
		{
			// Fall through to non-Windows fallback.
		}
		try
		{
			// The fallback combines host and user, so on such machines different users get
			// different ids.
			return Environment.MachineName + "/" + Environment.UserName;
		}
		catch
		{
			// If even that fails, every such machine returns this same constant and so gets the
			// same id for a given site.
			return "fallback-no-machine-id";
		}
	}

	/// <summary>
	/// Build a fresh descriptor for the currently running process.
	/// Used by the audience selector to overlay "self" (the workstation
	/// the GUI/CLI is running on) even if no events have been emitted
	/// for it yet — otherwise the box would look empty on a fresh
	/// first install.
	/// </summary>
	public static WorkstationDescriptor BuildSelfDescriptor(string siteName, string userLabel, DateTime nowUtc)
	{
		// Each call re-reads the registry and re-hashes; first-seen and last-seen both take
		// nowUtc, and the event count and cycle id start empty.
		return new WorkstationDescriptor
		{
			WorkstationId = ComputeId(GetMachineGuid(), siteName ?? ""),
			WorkstationName = GetMachineName(),
			UserLabel = userLabel ?? "",
			PrivacyMethod = PRIVACY_METHOD,
			FirstSeenUtc = nowUtc,
			LastSeenUtc = nowUtc,
			LastCycleId = "",
			TotalEventsEmitted = 0,
			AccountLabel = "",
			WorkstationAlias = "",
			AppVersion = "",
			MinSafeVersionStatus = "unknown",
		};
	}

	/// <summary>
	/// Plain workstation descriptor that can be serialised as JSON.
	///
	/// v13.2+: additional fields support audience mapping without exposing
	/// raw usernames or email addresses. AccountLabel is SHA256-hashed.
	/// WorkstationAlias is a local-only display name, never synced.
	/// </summary>
	public sealed class WorkstationDescriptor
	{
		public string WorkstationId;
		public string WorkstationName;
		public string UserLabel;
		public string PrivacyMethod;
		public DateTime FirstSeenUtc;
		public DateTime LastSeenUtc;
		public string LastCycleId;
		public int TotalEventsEmitted;

		// === v13.2+ Audience mapping fields ===

		/// <summary>SHA256(account_id_or_email).hex[:16]. For label dictionary lookup.</summary>
		public string AccountLabel;

		/// <summary>Human-readable name for the workstation. Local label, never synced.</summary>
		public string WorkstationAlias;

		/// <summary>GalsaTra version installed on this workstation.</summary>
		public string AppVersion;

		/// <summary>Release status: "ok" (satisfies current release), "blocked" (explicit block), "unknown" (not yet evaluated).</summary>
		public string MinSafeVersionStatus;

		/// <summary>
		/// All strings start empty rather than null and both times at DateTime.MinValue, so a
		/// default descriptor serialises without nulls; MinSafeVersionStatus starts as 'unknown'.
		/// </summary>
		public WorkstationDescriptor()
		{
			WorkstationId = "";
			WorkstationName = "";
			UserLabel = "";
			PrivacyMethod = PRIVACY_METHOD;
			FirstSeenUtc = DateTime.MinValue;
			LastSeenUtc = DateTime.MinValue;
			LastCycleId = "";
			TotalEventsEmitted = 0;

			AccountLabel = "";
			WorkstationAlias = "";
			AppVersion = "";
			MinSafeVersionStatus = "unknown";
		}

		/// <summary>
		/// Return the best human-readable name:
		/// - Prefer WorkstationAlias (if non-empty)
		/// - Otherwise WorkstationName (hostname)
		/// - Otherwise short hash "ws_<first6>"
		/// </summary>
		public string GetDisplayName()
		{
			// Alias first, then host name, then a short id; for id '3f9a0c7b12de45aa' with no
			// alias or name the result is 'ws_3f9a0c'.
			if (!string.IsNullOrEmpty(WorkstationAlias))
				return WorkstationAlias;
			if (!string.IsNullOrEmpty(WorkstationName))
				return WorkstationName;
			// Math.Min lets an id shorter than six characters be used whole instead of throwing.
			if (!string.IsNullOrEmpty(WorkstationId))
				return "ws_" + WorkstationId.Substring(0, Math.Min(6, WorkstationId.Length));
			// Reached only when alias, name and id are all empty.
			return "Postazione sconosciuta";
		}
	}

	/// <summary>
	/// Compute SHA256 hash of account identifier (email, username, etc.)
	/// Used to privately index accounts in the label dictionary.
	/// Lowercase before hash for case-insensitive consistency.
	/// </summary>
	public static string ComputeAccountLabel(string accountIdOrEmail)
	{
		// Null or empty input returns an empty label rather than a hash.
		if (string.IsNullOrEmpty(accountIdOrEmail))
			return "";

		// Normalize: lowercase
		string normalized = accountIdOrEmail.Trim().ToLowerInvariant();

		// SHA256 + truncate to 16 hex
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(normalized);
		using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
		{
			byte[] hash = sha.ComputeHash(bytes);
			System.Text.StringBuilder sb = new System.Text.StringBuilder(ACCOUNT_LABEL_HEX_LENGTH);
			for (int i = 0; i < ACCOUNT_LABEL_HEX_LENGTH / 2; i++)
			{
				sb.Append(hash[i].ToString("x2"));
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// Load workstation alias from .sync/workstation_alias.txt.
	/// Returns empty string if file doesn't exist or can't be read.
	/// Never throws.
	/// </summary>
	public static string LoadAlias(string projectFolder)
	{
		// No project folder means no alias, the same result as a missing file.
		if (string.IsNullOrEmpty(projectFolder))
			return "";

		try
		{
			string aliasPath = System.IO.Path.Combine(projectFolder, ".sync", "workstation_alias.txt");
			if (System.IO.File.Exists(aliasPath))
			{
				string content = System.IO.File.ReadAllText(aliasPath);
				if (!string.IsNullOrEmpty(content))
				{
					// Trim and cap at 64 chars
					content = content.Trim();
					// Length is checked after trimming, so a 70-character alias keeps its first 64
					// characters; content that is only whitespace trims to an empty string and is
					// returned as such.
					if (content.Length > 64)
						content = content.Substring(0, 64);
					return content;
				}
			}
		}
		catch
		{
			// Silence: if alias can't be read, just return empty (will fall back to machine name)
		}

		// Reached when the file is missing, empty or unreadable, including any exception from
		// building the path or reading the file.
		return "";
	}
}
