/*
 * Keeps in-memory counts of crashes, write-integrity failures, failed OTA verifications and
 * security anomalies, and posts them as one JSON report to the update server. MaybeSendDaily sends
 * once per version and UTC day, or sooner when MarkImmediate or a failed SendNow has left a reason
 * pending; SendNow sends at once, throttled per reason. A successful Send subtracts the counts it
 * reported, so the next report carries only what happened since. Tests can replace the token
 * source, the transport and the state directory.
 */
using System;
using System.IO;
using System.Threading;

namespace GalsaTra
{
	// v25.78 — scambio "security / crash" con il server: gli ANOMALI (crash dell'exe,
	// write_integrity, ota_verify_failed) si inviano subito una tantum e, comunque, ogni
	// giorno. L'endpoint server ota/report.php e' opzionale: se non esiste il POST
	// fallisce e il contatore resta, si ritenta il giorno dopo / al prossimo invio.
	public static class OtaReport
	{
		// contatori della sessione (si azzerano dopo un invio riuscito)
		static long _crash, _writeIntegrity, _otaVerifyFailed, _securityAnomalies;
		/// <summary>
		/// Non-null means a report is owed regardless of the daily key; cleared only after a
		/// successful MaybeSendDaily.
		/// </summary>
		static volatile string _immediateReason;

		// Iniettabili dai test: niente composizione GUI, niente server.
		public static Func<string> TokenProvider;
		/// <summary>
		/// When set, replaces the HTTP post entirely.
		/// </summary>
		public static Func<string, string, bool> TestTransport;   // (json,token) -> successo
		public static string DirOverride;

		// ----------------------- contatori -----------------------
		public static void CountCrash() { Interlocked.Increment(ref _crash); }
		public static void CountWriteIntegrity() { Interlocked.Increment(ref _writeIntegrity); }
		public static void CountOtaVerifyFailed() { Interlocked.Increment(ref _otaVerifyFailed); }
		// anomalia di sicurezza, con il punto in cui e' stata rilevata
		public static void CountSecurityAnomaly(string where)
		{
			Interlocked.Increment(ref _securityAnomalies);
			try { FO.Log("OTA REPORT: security anomaly counted at " + (where ?? "?")); } catch {}
		}
		public static void MarkImmediate(string reason) { _immediateReason = reason ?? "immediate"; }

		public static long Crash { get { return Interlocked.Read(ref _crash); } }
		public static long WriteIntegrity { get { return Interlocked.Read(ref _writeIntegrity); } }
		public static long OtaVerifyFailed { get { return Interlocked.Read(ref _otaVerifyFailed); } }

		// anomalie di sicurezza contate + uno per ogni uso legacy rilevato
		public static long Security
		{
			get
			{
				long security = Interlocked.Read(ref _securityAnomalies);
				try
				{
					// Each legacy category adds one while its count is nonzero, not its count: two
					// anomalies plus five snapshot calls report 3.
					if (LegacyRetired.SnapshotPhpCalls > 0) security++;
					if (LegacyRetired.RemoteSyncWrites > 0) security++;
					if (LegacyRetired.LegacyContextReads > 0) security++;
					if (LegacyRetired.LegacyJournalReads > 0) security++;
					if (LegacyRetired.OnboardingSyncCreates > 0) security++;
				}
				catch {}
				return security;
			}
		}

		public static void NoteRelayedExecResult(string rawBody)
		{
			if (string.IsNullOrEmpty(rawBody)) return;
			// v25.68.3: forma CANONICA 'write_validation":"readback_mismatch' / '"ok":false,"write_validation":"failed_verification'.
			if (rawBody.IndexOf("readback_mismatch", StringComparison.Ordinal) >= 0
				|| rawBody.IndexOf("failed_verification", StringComparison.Ordinal) >= 0)
				CountWriteIntegrity();
		}

		// ----------------------- json -----------------------
		static string Esc(string s)
		{
			var sb = new System.Text.StringBuilder();
			string v = s ?? "";
			for (int i = 0; i < v.Length; i++)
			{
				char ch = v[i];
				if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
				else if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
				else sb.Append(ch);
			}
			return sb.ToString();
		}
		public static string BuildJson(string install, string version, long crash, long security, long writeIntegrity, long otaVerifyFailed)
		{
			// Numbers are written unquoted and only the two strings are escaped.
			return "{\"install\":\"" + Esc(install) + "\",\"version\":\"" + Esc(version) + "\","
				+ "\"counts\":{\"crash\":" + crash + ",\"security\":" + security + ",\"write_integrity\":" + writeIntegrity + ",\"ota_verify_failed\":" + otaVerifyFailed + "}}";
		}

		static string StateFile
		{
			get { return Path.Combine(DirOverride ?? OTAState.Dir ?? OTAState.DefaultDir(), "ota_report_last"); }
		}
		// "<version> yyyyMMdd" dell'ultimo invio giornaliero riuscito
		public static string DailyKey(string version, DateTime nowUtc)
		{
			// A new version or a new UTC day changes the key and makes the daily report due.
			return (version ?? "") + " " + nowUtc.ToString("yyyyMMdd");
		}

		// giornaliero: invia se per la versione in esecuzione il giorno non e' ancora stato
		// spedito OPPURE se c'e' un flag anomalo pendente (rientro degli eventuali fallimenti).
		// Ritorna true se e' stato fatto un invio riuscito.
		public static bool MaybeSendDaily()
		{
			try
			{
				string key = DailyKey(SyncProtocol.CURRENT_GATE, DateTime.UtcNow);
				string last = "";
				try
				{
					if (File.Exists(StateFile)) last = File.ReadAllText(StateFile, System.Text.Encoding.ASCII).Trim();
				}
				catch {}
				// The key file is written only after a successful send, so a failed one is retried
				// on the next call.
				bool due = (last != key);
				if (!due && _immediateReason == null) return false;
				// The pending reason only labels the log line; the counts sent are the same either
				// way.
				bool ok = Send(_immediateReason ?? "daily");
				if (ok)
				{
					_immediateReason = null;
					try
					{
						string d = Path.GetDirectoryName(StateFile); if (!Directory.Exists(d)) Directory.CreateDirectory(d);
						File.WriteAllText(StateFile, key, System.Text.Encoding.ASCII);
					}
					catch {}
				}
				return ok;
			}
			catch { return false; }
		}

		// anomalia immediata (al massimo una ogni 30 minuti per motivo).
		// Ritorna true se trasmesso; altrimenti il motivo resta per il giornaliero.
		public static bool SendNow(string reason)
		{
			string r = reason ?? "immediate";
			lock (_immediateSent)
			{
				DateTime last;
				// The time is stored before sending, so a failed send also blocks the same reason
				// for 30 minutes: failing at minute 0 and retrying at minute 10 returns false
				// without sending, and the daily path must carry it.
				if (_immediateSent.TryGetValue(r, out last) && (DateTime.UtcNow - last).TotalMinutes < 30.0) return false;
				_immediateSent[r] = DateTime.UtcNow;
			}
			bool ok = Send(r);
			if (!ok) _immediateReason = r;   // ritenta col giornaliero
			return ok;
		}
		static readonly System.Collections.Generic.Dictionary<string, DateTime> _immediateSent = new System.Collections.Generic.Dictionary<string, DateTime>(StringComparer.Ordinal);

		// reset dello stato SOLO per i test (nessun chiamante in produzione: i
		// contatori decrescono per invio riuscito).
		internal static void ResetForTest()
		{
			Interlocked.Exchange(ref _crash, 0); Interlocked.Exchange(ref _writeIntegrity, 0);
			Interlocked.Exchange(ref _otaVerifyFailed, 0); Interlocked.Exchange(ref _securityAnomalies, 0);
			_immediateReason = null;
			lock (_immediateSent) _immediateSent.Clear();
		}

		// ----------------------- trasporto -----------------------
		static bool Send(string why)
		{
			string token = null;
			try { var tp = TokenProvider; if (tp != null) token = tp(); } catch {}
			// Without a token nothing is sent and the counters stay.
			if (string.IsNullOrEmpty(token)) return false;
			// Counts are snapshotted before posting; increments arriving during the post stay
			// because only the snapshot is subtracted on success.
			long crash = Crash, wi = WriteIntegrity, vf = OtaVerifyFailed, sec = Security;
			string iid = "";
			try { iid = InstallId.GetOrCreate(); } catch {}
			string json = BuildJson(iid, SyncProtocol.CURRENT_GATE, crash, sec, wi, vf);
			bool ok;
			var tt = TestTransport;
			if (tt != null)
			{
				ok = tt(json, token);
			}
			else
			{
				ApiResponse resp = RemoteApi.PostJson("/ota/report.php", json, token, 15000);
				ok = (resp != null && resp.Ok);
			}
			try { FO.Log("OTA REPORT (" + why + "): crash=" + crash + " security=" + sec + " write_integrity=" + wi + " ota_verify_failed=" + vf + " -> " + (ok ? "sent" : "not sent")); }
			catch {}
			if (ok)
			{
				Interlocked.Add(ref _crash, -crash);
				Interlocked.Add(ref _writeIntegrity, -wi);
				Interlocked.Add(ref _otaVerifyFailed, -vf);
				// The security counter is cleared instead; legacy usage is added again on each
				// read while it lasts.
				Interlocked.Exchange(ref _securityAnomalies, 0);
			}
			return ok;
		}
	}
}
