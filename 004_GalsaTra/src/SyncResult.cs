/*
 * Carries the outcome of a sync operation as a severity, code, message and context, with factories
 * for the common severities and a one-line text form.
 */
namespace GalsaTra
{
    // Risultato tipizzato di un'operazione di sync. La UI sa sempre cos'è successo.

    public class SyncResult
    {
        /// <summary>
        /// A result built without a factory gets the enum's default severity.
        /// </summary>
        public SyncSeverity Severity;
        public string Code = "";
        public string Message = "";
        public string Context = "";

        public bool IsOK { get { return Severity == SyncSeverity.OK; } }
        /// <summary>
        /// UpdateRequired blocks just as Blocking does, though no factory here creates it.
        /// </summary>
        public bool IsBlocking { get { return Severity == SyncSeverity.Blocking || Severity == SyncSeverity.UpdateRequired; } }

        public static SyncResult Ok(string msg = "")
        {
            // Ok leaves Code and Context empty.
            return new SyncResult { Severity = SyncSeverity.OK, Message = msg };
        }

        public static SyncResult Warn(string code, string msg, string ctx = "")
        {
            return new SyncResult { Severity = SyncSeverity.Warning, Code = code, Message = msg, Context = ctx };
        }

        public static SyncResult Block(string code, string msg, string ctx = "")
        {
            return new SyncResult { Severity = SyncSeverity.Blocking, Code = code, Message = msg, Context = ctx };
        }

        public static SyncResult Conflict(string code, string msg, string ctx = "")
        {
            return new SyncResult { Severity = SyncSeverity.Conflict, Code = code, Message = msg, Context = ctx };
        }

        public override string ToString()
        {
            // Example: Warn("X", "slow", "site") prints [Warning] X: slow (site); the parentheses
            // are dropped when Context is empty.
            return "[" + Severity + "] " + Code + ": " + Message + (Context != "" ? " (" + Context + ")" : "");
        }
    }
}
