/*
 * Gives the app access to the credential vault for one project and connection. It calls the core
 * CredentialVaultClient with a bearer token read fresh on every call. Check turns the vault info
 * into what the password form may show, using the pure CheckFrom. RequestCode asks for a reveal
 * code and Reveal exchanges it for the password, each copying the core result field by field.
 * HasWindow reports whether a reveal ticket is open for the current bearer. The factory builds one
 * source per project, kind and connection, all sharing one bearer function.
 */
using System;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// Vault access on the CORE surface (file.20260724, ID 7108259481419353549).
///
/// Two things the wiring file did not have before, and had to: the reveal call's REAL name
/// (GalsaTra.Core.Platform.CredentialVault declares Info / RequestRevealCode / Reveal - the wiring
/// file invented two names and never talked to the server), and three ports of the add-on's
/// client-side rules that CORE does NOT own:
///   - never ask for a reveal window while still locked (the request itself opens one),
///   - a project without a popup window must not spend the user's single code on a wrong window,
///   - an unreadable stored password is the repair path, never "not stored".
/// </summary>
public sealed class CoreVaultSecretSource : IVaultSecretSource
{
    private readonly Func<string> _bearer;
    private readonly string _project;
    private readonly string _kind;
    private readonly string _connection;

    public CoreVaultSecretSource(Func<string> bearer, string project, string kind, string connection)
    {
        // A null bearer becomes a function that returns null. An empty kind becomes "ftp", so
        // every kind other than "mysql" takes the ftp branch of CheckFrom.
        _bearer = bearer ?? (() => null);
        _project = project ?? "";
        _kind = string.IsNullOrEmpty(kind) ? "ftp" : kind;
        _connection = connection ?? "";
    }

    public string Project => _project;
    public string Kind    => _kind;
    public string Connection => _connection;

    // ---- what is one place away from fine -------------------------------------

    public VaultCheck Check()
    {
        return CheckFrom(CredentialVaultClient.Info(_bearer(), _project), _kind, _connection);
    }

    /// <summary>
    /// The part of Check worth a test: turning one `data.vault` the CORE API reply gave us
    /// into what the form is allowed to show. Pure on purpose - no network, no clock.
    /// </summary>
    internal static VaultCheck CheckFrom(CredentialVaultClient.VaultInfo i, string kind, string connection)
    {
        if (i == null) return new VaultCheck { Error = "no answer" };
        var check = new VaultCheck { Reached = i.Reached, CanReveal = i.CanReveal, Error = i.Error };
        if (kind == "mysql")
        {
            // An empty connection means "primary". The loop has no break, so when several rows
            // match, the last one wins; when none match, Stored, Unreadable and Length keep their
            // defaults.
            var want = string.IsNullOrEmpty(connection) ? "primary" : connection;
            foreach (var db in i.Db)
            {
                if (!string.Equals(db.Connection, want, StringComparison.Ordinal)) continue;
                check.Stored = db.Stored; check.Unreadable = db.Unreadable; check.Length = db.Length;
            }
        }
        else
        {
            // A server-managed account counts as stored, but without a local secret Length is -1
            // and CanReveal is false. For example, FtpStored false with FtpServerManaged true
            // gives Stored true, Length -1 and CanReveal false.
            check.Stored = i.FtpStored || i.FtpServerManaged;
            check.Length = i.FtpStored ? i.FtpLength : -1;
            // Unreadable only describes a stored secret, a server-managed one included, as the
            // workspace password field reads the same answer (the repair path, never "not stored").
            check.Unreadable = (i.FtpStored || i.FtpServerManaged) && i.FtpUnreadable;
            // No stored secret means no reveal at all, whatever the window flags say.
            if (!i.FtpStored) check.CanReveal = false;
        }
        return check;
    }

    public RevealAttempt Reveal(string code)
    {
        var r = CredentialVaultClient.Reveal(_bearer(), _project, _kind, _connection, code);
        return new RevealAttempt
        {
            Ok = r.Ok, Password = r.Password, CodeRequired = r.CodeRequired,
            Unreadable = r.Unreadable, AttemptsLeft = r.AttemptsLeft, ServerCode = r.ServerCode,
            Message = r.Message
        };
    }

    public CodeRequest RequestCode()
    {
        var r = CredentialVaultClient.RequestRevealCode(_bearer(), _project, _kind, _connection);
        return new CodeRequest
        {
            Ok = r.Ok, Sent = r.Sent, WindowOpen = r.WindowOpen, Unreadable = r.Unreadable,
            To = r.To, ServerCode = r.ServerCode, Message = r.Message
        };
    }

    /// <summary>The add-on's own rule: an unlocked vault with no ticket has nothing to ask for.</summary>
    public bool HasWindow() => TicketFor(_bearer()) != "";

    internal static string TicketFor(string bearer)
    {
        // A null ticket becomes "", which makes HasWindow false.
        try { return CoreSeamBridge.Vault.RevealTicketFor(bearer) ?? ""; }
        catch { return ""; } // no loaded core or no open window - the same answer the client gives
    }
}

/// <summary>
/// The real vault source, on the CORE surface.
///
/// This and <see cref="CoreAuthService"/> are the pair the task calls "vendor/core-api.includes
/// .cs rewired" (the actual file - core-api.includes.cs - is only reachable through CoreBoot,
/// which always loads it under its own rule from vendor/core-api.source-unfiltered.cs).
/// </summary>
public sealed class CoreVaultSourceFactory : IVaultSourceFactory
{
    private readonly Func<string> _bearer;

    public CoreVaultSourceFactory(Func<string> bearer = null)
    {
        // The bearer is read at each call, so a source created before sign-in uses whatever
        // session is current when it calls.
        _bearer = bearer ?? SessionBearer;
    }

    private static string SessionBearer()
    {
        var s = CoreBoot.Session;
        // No session, or a session with an empty token, gives a null bearer.
        return s == null || string.IsNullOrEmpty(s.Token) ? null : s.Token;
    }

    public IVaultSecretSource For(string project, string kind, string connection)
        => new CoreVaultSecretSource(_bearer, project, kind, connection);
}
