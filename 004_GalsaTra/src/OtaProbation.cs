/*
 * Tracks a newly installed executable through a trial, keeping one line in probation.txt that
 * every step reads and rewrites whole. At each launch OnStartup moves pending to started, counts a
 * crash after an unclean exit, and asks for a rollback at CrashLimit when the backup exists; a
 * record found as rolled_back is settled once by marking its version bad and reporting it. While
 * running, NoteHealthyHeartbeat records a healthy heartbeat and calls TryCommit, which commits
 * through Decide only after MinHealthyMinutes and then deletes the .bak.
 */
using System;
using System.IO;

namespace GalsaTra
{
	// v25.78 — OTA PROBATION / PERIODO DI PROVA.
	//
	// PROBLEMA:
	//   1) l'OTA sostituisce l'.exe e lo considerava "verified" SUBITO, sulla sola base
	//      dell'hash scaricato: se il nuovo exe crasha al boot non c'e' alcuna
	//      validazione runtime;
	//   2) lo stato "verified" faceva sparire subito il .bak -> dopo un crash post-OTA
	//      non resta nulla a cui tornare.
	//
	// SOLUZIONE: il nuovo exe e' in PROBATION. Si supera la prova SOLO se, restando in
	// esecuzione per MinHealthyMinutes minuti con il current_gate invariato, arriva un
	// heartbeat sano; solo allora si fissa la versione, si scrive "ok" e si cancella il
	// .bak. Se alla nuova partenza la prova risulta ancora in corso dopo un'uscita non
	// pulita, si conta un crash; raggiunto CrashLimit si chiede il rollback al .bak.
	public static class OtaProbation
	{
		/// <summary>
		/// Measured from StartTicks, which relaunches of an already started trial keep, so the
		/// minutes add up across restarts.
		/// </summary>
		public const int MinHealthyMinutes = 10;
		/// <summary>
		/// With a limit of 2, the second unclean exit of a started trial triggers LaunchRollback,
		/// provided the backup file exists.
		/// </summary>
		public const int CrashLimit = 2;

		public static string DirOverride;
		public static string FilePath
		{
			get { return Path.Combine(DirOverride ?? OTAState.Dir ?? OTAState.DefaultDir(), "probation.txt"); }
		}

		public sealed class Record
		{
			public string State = "";   // pending | started | ok | rolled_back | rollback_handled | abandoned
			public string Version = "";
			public long StartTicks;     // ticks utc dell'inizio della prova
			public int Crashes;
			public bool HeartbeatOk;
		}

		// "<state> <version> <startTicks> <crashes> <hb0|1>"
		public static Record Parse(string line)
		{
			Record r = new Record();
			// A null or blank line yields an empty Record; fields are taken by position, and any
			// missing or non-numeric one keeps its default, so unreadable ticks become 0 and
			// Decide then waits.
			string[] p = (line ?? "").Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (p.Length >= 1) r.State = p[0];
			if (p.Length >= 2) r.Version = p[1];
			long ticks; if (p.Length >= 3 && long.TryParse(p[2], out ticks)) r.StartTicks = ticks;
			int c; if (p.Length >= 4 && int.TryParse(p[3], out c)) r.Crashes = c;
			if (p.Length >= 5) r.HeartbeatOk = (p[4] == "1");
			return r;
		}
		public static string Format(Record r)
		{
			return r.State + " " + r.Version + " " + r.StartTicks + " " + r.Crashes + " " + (r.HeartbeatOk ? "1" : "0");
		}

		public static Record Read()
		{
			// A missing or unreadable file gives an empty Record whose blank State counts as no
			// trial at all.
			try { string fp = FilePath; if (File.Exists(fp)) return Parse(File.ReadAllText(fp, System.Text.Encoding.ASCII)); }
			catch {}
			return new Record();
		}
		static void Write(Record r)
		{
			try
			{
				string fp = FilePath; string d = Path.GetDirectoryName(fp);
				if (!Directory.Exists(d)) Directory.CreateDirectory(d);
				// The whole record is rewritten each time; failures are swallowed, so callers
				// cannot tell whether the state was saved.
				File.WriteAllText(fp, Format(r) + "\r\n", System.Text.Encoding.ASCII);
			}
			catch {}
		}

		// nuova versione appena scaricata: da qui l'exe deve superare la prova di stabilita'
		public static void WritePending(string version)
		{
			// Crash count and heartbeat start cleared; the start time is set only when OnStartup
			// or EnsureStarted moves the record to started.
			Write(new Record { State = "pending", Version = version ?? "" });
		}

		// pid del GUI, scritto accanto al file di probation
		public static string GuiPidPath
		{
			get { return Path.Combine(DirOverride ?? OTAState.Dir ?? OTAState.DefaultDir(), "gui.pid"); }
		}
		public static void WriteGuiPid(int pid)
		{
			try { string fp = GuiPidPath; string d = Path.GetDirectoryName(fp); if (!Directory.Exists(d)) Directory.CreateDirectory(d); File.WriteAllText(fp, pid.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Text.Encoding.ASCII); }
			catch {}
		}

		public enum Decision { NotInProbation, Wait, Commit }

		// Decisione pura (testabile):
		//  - record non started -> NotInProbation;
		//  - record.Version != runningVersion -> NotInProbation;
		//  - heartbeat sano + (now - start) >= soglia -> Commit; altrimenti Wait.
		public static Decision Decide(Record r, string runningVersion, DateTime nowUtc)
		{
			if (r == null || r.State != "started") return Decision.NotInProbation;
			if (OTAUtil.CompareVersions(r.Version, runningVersion ?? "") != 0) return Decision.NotInProbation;
			// A zero start time means the clock was never set, and no commit is allowed before the
			// first healthy heartbeat.
			if (!r.HeartbeatOk || r.StartTicks <= 0) return Decision.Wait;
			DateTime start;
			try { start = new DateTime(r.StartTicks, DateTimeKind.Utc); }
			catch { return Decision.Wait; }
			// Example: started at 12:00 with a healthy heartbeat, a call at 12:09 gives 9 minutes
			// and Wait, one at 12:10 gives Commit.
			if ((nowUtc - start).TotalMinutes < MinHealthyMinutes) return Decision.Wait;
			return Decision.Commit;
		}

		// prova in corso: stato pending o started
		public static bool IsActive()
		{
			Record r = Read();
			return r.State == "pending" || r.State == "started";
		}

		// divieto di cancellare i backup mentre l'exe e' in prova
		public static bool CanDeleteBackup()
		{
			return !IsActive();
		}

		// alla partenza del GUI con versione in prova: avvia (o riprende) la prova per
		// la versione in esecuzione.
		public static void EnsureStarted(string runningVersion, DateTime nowUtc)
		{
			Record r = Read();
			// A record for another version is replaced, which also drops its crash count.
			if (OTAUtil.CompareVersions(r.Version, runningVersion ?? "") != 0)
			{
				// l'utente ha riattivato una versione diversa: la prova precedente e' abbandonata
				r = new Record { Version = runningVersion ?? "" };
			}
			// An already started trial keeps its start time and heartbeat flag, so repeated calls
			// do not restart the clock.
			if (r.State != "started")
			{
				r.State = "started";
				r.StartTicks = nowUtc.Ticks;
				r.HeartbeatOk = false;
			}
			Write(r);
		}

		public enum StartupAction { None, LaunchRollback }

		// Alla partenza: gestisce un rollback gia' avvenuto, abbandona la prova se gira
		// un'altra versione, conta i crash e chiede il rollback al .bak dopo CrashLimit.
		public static StartupAction OnStartup(bool prevUnclean, string runningVersion, string backupExePath, DateTime nowUtc)
		{
			Record r = Read();
			// Each follow-up call is wrapped on its own, so one failing does not stop the rest or
			// the state change that keeps this branch from running twice.
			if (r.State == "rolled_back")
			{
				// L'exe in prova ha crashato 2+ volte: e' la causa radice. Portiamo la
				// versione in BAD_LOCAL.
				try { OtaTrustState.MarkBadLocal(r.Version); } catch {}
				// stato OTA FAILED, crash contato e segnalazione immediata al server
				try { OTAState.Save(r.Version, "FAILED", "auto_rollback_after_crash"); } catch {}
				try { OtaReport.CountCrash(); OtaReport.MarkImmediate("ota_auto_rollback"); } catch {}
				try { SnLog.Emit("ota", "ota_auto_rollback", EventClass.Decided, EventLevel.Critical, null, null, "ota_new_version_crashed_in_probation", null, 0, new System.Collections.Generic.Dictionary<string, object> { { "bad_version", r.Version }, { "running_version", runningVersion ?? "" } }); } catch {}
				try { FO.Log("OTA PROBATION: versione " + r.Version + " riportata indietro dopo cadute all'avvio -> BAD_LOCAL"); }
				catch {}
				r.State = "rollback_handled"; Write(r);   // gestito: non va ripetuto
				return StartupAction.None;
			}
			if (r.State != "pending" && r.State != "started") return StartupAction.None;
			if (OTAUtil.CompareVersions(r.Version, runningVersion ?? "") != 0)
			{
				// l'.exe in esecuzione NON e' quello promosso: prova abbandonata
				r.State = "abandoned"; Write(r);
				return StartupAction.None;
			}
			// Prova ancora viva: l'exe e' partito un'altra volta. Se il giro precedente
			// non si e' chiuso in modo pulito, conta come crash.
			if (r.State == "started" && prevUnclean)            r.Crashes++;
			if (r.State == "pending")
			{
				r.StartTicks = nowUtc.Ticks;
				r.HeartbeatOk = false;
			}
			r.State = "started"; Write(r);
			// Trace: pending becomes started with 0 crashes; an unclean relaunch makes 1, another
			// makes 2, which meets CrashLimit and returns LaunchRollback. Without a backup on disk
			// the count keeps growing and None is returned.
			if (r.Crashes >= CrashLimit && !string.IsNullOrEmpty(backupExePath) && File.Exists(backupExePath))
				return StartupAction.LaunchRollback;
			return StartupAction.None;
		}

		// heartbeat sano della versione in prova: annota il heartbeat e tenta subito il
		// commit se gia' maturo.
		public static void NoteHealthyHeartbeat()
		{
			try
			{
				Record r = Read();
				// Only a started trial for the version actually running, given by CURRENT_GATE, is
				// touched.
				if (r.State != "started") return;
				if (OTAUtil.CompareVersions(r.Version, SyncProtocol.CURRENT_GATE) != 0) return;
				if (!r.HeartbeatOk)
				{
					r.HeartbeatOk = true;
					Write(r);
				}
				TryCommit(DateTime.UtcNow);
			}
			catch {}
		}

		// il commit effettivo (fissa la versione + stato VERIFIED + cancellazione del
		// .bak) avviene SOLO dopo la stabilita' di probation, cioe' da qui.
		public static bool TryCommit(DateTime nowUtc)
		{
			try
			{
				Record r = Read();
				string version = SyncProtocol.CURRENT_GATE;
				if (Decide(r, version, nowUtc) != Decision.Commit) return false;
				// The record is set to ok before the backup is deleted, so CanDeleteBackup already
				// allows it and later heartbeats no longer find a started trial to commit again.
				r.State = "ok"; Write(r);
				try { OtaTrustState.CommitPending(version); } catch {}
				try { OTAState.Save(version, "VERIFIED", "probation_ok"); } catch {}
				try
				{
					// la nuova versione e' stata verificata -> il .bak non serve piu'
					string bak = AppRuntime.ExePath + ".bak";
					if (File.Exists(bak)) File.Delete(bak);
				}
				catch {}
				try { AppLog.OTA("OTA_PROBATION_PASSED version=" + version + " minutes>=" + MinHealthyMinutes + " heartbeat=ok -> .bak rimosso, serial fissato"); } catch {}
				try { SnLog.Emit("ota", "ota_probation_passed", EventClass.Verified, EventLevel.Info, null, null, "ota_probation_ok", null, 0, new System.Collections.Generic.Dictionary<string, object> { { "version", version } }); } catch {}
				return true;
			}
			catch { return false; }
		}
	}
}
