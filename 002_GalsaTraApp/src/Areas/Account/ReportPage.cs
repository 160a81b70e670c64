/*
 * Prepares a bug report. ReportContext remembers, while the app runs, the page visited before
 * Report and the last report sent; ReportPage uses that page as the form's subject when navigation
 * gave none. ReportPayload.Build turns the description, type, detail rows, diagnostics rows and
 * screenshot paths into an ordered list of fields, which the request, the preview, the result
 * screen and the local record all read. The static helpers shape the rows around it: DetailRows
 * collects the details that exist, SentRows and IncludedRows decide what is listed, and
 * DiagnosticsJson with Q turns rows into a JSON object.
 */
using Avalonia.Controls;
using GalsaTra.App.Shell;
using GalsaTra.App.Services;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// The last page the person looked at besides the Report page, and the last report sent, for
/// as long as the app is open.
/// </summary>
public sealed class ReportContext
{
    /// <summary>The last page visited other than Report. "" until they go anywhere.</summary>
    public string LastPageLabel { get; private set; } = "";

    /// <summary>Id and type of the last report that went out this session, "" until one does.</summary>
    public string LastSentId { get; private set; } = "";
    public string LastSentType { get; private set; } = "";
    /// <summary>
    /// default(DateTime) until RememberSent is called.
    /// </summary>
    public DateTime LastSentUtc { get; private set; }

    public void Attach(INavigator nav)
    {
        if (nav == null) return;
        // Each call adds one more handler; the label is the title the navigator reports, with null
        // stored as empty.
        nav.Navigated += (area, title) =>
        {
            if (area == "Account" && title == "Report") return; // don't count a revisit
            LastPageLabel = title ?? "";
        };
    }

    public void RememberSent(string id, string typeLabel, DateTime utc)
    {
        // A null id or type is stored as empty, so "" keeps meaning that nothing was sent.
        LastSentId = id ?? "";
        LastSentType = typeLabel ?? "";
        LastSentUtc = utc;
    }

    /// <summary>Prefills for the next Report form: a type key, a description, one screenshot
    /// path, and the technical-details box (consumed by the first form that reads it).</summary>
    public string? PreType { get; set; }
    public string? PreDescription { get; set; }
    public string? PreAttach { get; set; }
    public bool PreFeedback { get; set; }

    /// <summary>Shows the last report sent this session, if any, through the form's receipt box.</summary>
    public void ApplyRemembered(string pageLabel, Action<string, string, DateTime, bool> show)
    {
        if (LastSentId != "") show(LastSentId, LastSentType, LastSentUtc, true);
    }
}

/// <summary>
/// Shows the Report form.
/// </summary>
internal sealed class ReportPage : IPage
{
    public string Area => "Account";
    public string Title => "Report";

    public Control Build(IServiceHub hub)
    {
        // Navigation.Go(parameter) tells the form what it is about; without one it falls back
        // to the page the person was on before this one.
        var nav = hub.TryGet<GalsaTra.App.Shell.INavigator>();
        // A parameter that is not a string is treated as no parameter.
        var from = nav?.CurrentParameter as string;
        var context = hub.TryGet<ReportContext>();
        // A non-empty parameter wins; otherwise the last page label is used, or empty when no
        // context is registered.
        if (string.IsNullOrEmpty(from)) from = context?.LastPageLabel ?? "";
        // The tag reads "page:Account/Report", built from this page's Area and Title.
        return new ReportView(hub.Get<IReportService>(), from, null, context)
            { Tag = "page:" + Area + "/" + Title };
    }
}

/// <summary>
/// The shared source of truth for the Report form: which fields the request HAS, in what
/// order, what they are called and what they carry. Used by the request itself, by the result
/// screen, by the form's preview and by the local record — so what is shown here is what is
/// sent, and what is kept is what was sent.
/// </summary>
public sealed class ReportPayload
{
    /// <summary>
    /// One wire field: Name is the form key, Value is what goes out, and Label and Shown are what
    /// the person reads. A file field keeps its path in FilePath and its file name in Value and
    /// Shown.
    /// </summary>
    public sealed class Field
    {
        public string Name = "";
        public string? FilePath;
        public string Label = "";
        public string Value = "";
        /// <summary>How the app shows it: its meaning in words, never an English identifier.</summary>
        public string Shown = "";
        public bool IsFile => FilePath != null;
    }

    /// <summary>In form order. A file field carries FilePath; the rest are plain strings.</summary>
    public readonly List<Field> Fields = new();
    /// <summary>
    /// Rows shaped key, label, value, each with a non-empty value; Build fills them and
    /// IncludedRows lists them one per line.
    /// </summary>
    public readonly List<string[]> DiagnosticsRows = new();
    public bool IncludeDetails;
    /// <summary>Details on: "GalsaTra/&lt;version&gt; BugReport" when the app's version is
    /// known, else <see cref="UserAgentPlain"/>. Off: always the plain value, so nothing
    /// about the person goes out in it.</summary>
    public string UserAgent = UserAgentPlain;
    public const string UserAgentPlain = "GalsaTra BugReport";

    /// <summary>Shown under <see cref="Fields"/> so the form can say it. Kept as constants here
    /// because every presenter (preview, result screen, local record) reads the same text.</summary>
    public const string NoSecretsLine = "No passwords or project file contents.";
    public const string DetailsOffLine =
        "Technical details are off: no account details, install ID, version, Windows or page are sent.";

    /// <summary>The sign-in row of <see cref="IncludedRows"/>.</summary>
    public const string SignInLabel = "Sign-in";
    public const string SignInShown = "Your session, in the request header: it tells GalsaTra which account sends the report";

    public static readonly string[] TypeLabels = { "Bug", "Suggestion", "UI/UX", "Performance", "Other" };
    /// <summary>
    /// Parallel to TypeLabels: the same index gives a label and its key.
    /// </summary>
    public static readonly string[] TypeKeys = { "bug", "suggestion", "ui", "performance", "other" };

    /// <summary>The wire value the combo's index sends, always one of <see cref="TypeKeys"/>.</summary>
    public static string TypeKey(int i) => i >= 0 && i < TypeKeys.Length ? TypeKeys[i] : "bug";

    /// <summary>
    /// Linear search returning the first field with that name, or null.
    /// </summary>
    public Field? Get(string name) { foreach (var f in Fields) if (f.Name == name) return f; return null; }

    private static string UserAgentFor(string? version) =>
        string.IsNullOrEmpty(version) ? UserAgentPlain : "GalsaTra/" + version + " BugReport";

    /// <summary>
    /// Rows that the field list above carries itself. They describe the INSTALL (which account,
    /// which id, which version), so they must not show up again as extra Details lines.
    /// </summary>
    public static bool IsOwnField(string rowKey) =>
        rowKey == "account" || rowKey == "user_id" || rowKey == "version";

    /// <summary>
    /// The value of the first row with that key and at least three entries, with a null value read
    /// as empty. It is null only when no such row exists, so callers test with IsNullOrEmpty.
    /// </summary>
    private static string? RowValue(List<string[]>? rows, string key)
    {
        if (rows != null) foreach (var r in rows) if (r is { Length: >= 3 } && r[0] == key) return r[2] ?? "";
        return null;
    }

    /// <summary>
    /// The detail rows that go out: every row except <c>project</c> and <c>connection</c>, minus
    /// what the field list already carries. Empty when details are off.
    /// </summary>
    public static List<string[]> SentRows(List<string[]>? rows, bool includeDetails)
    {
        // Rows are added by reference, not copied.
        var invalid = new List<string[]>();
        if (!includeDetails || rows == null) return invalid;
        // From rows account, os and project, only os is kept; rows with fewer than three entries
        // are dropped.
        foreach (var r in rows)
            if (r is { Length: >= 3 } && r[0] != "project" && r[0] != "connection" && !IsOwnField(r[0]))
                invalid.Add(r);
        return invalid;
    }

    /// <summary>
    /// The string-only <c>diagnostics</c> object: a flat JSON object of every detail row, keyed
    /// by its row key, built over the same rows the form previews and the record keeps.
    /// </summary>
    public static string DiagnosticsJson(List<string[]>? rows)
    {
        var sb = new System.Text.StringBuilder("{");
        if (rows != null) foreach (var r in rows)
        {
            if (r is not { Length: >= 3 }) continue;
            // A comma goes before every pair but the first, because until then only the opening
            // brace is in the builder: rows os with 14.5 and dpi with 150% give
            // {"os":"14.5","dpi":"150%"}.
            if (sb.Length > 1) sb.Append(',');
            sb.Append(Q(r[0])).Append(':').Append(Q(r[2] ?? ""));
        }
        return sb.Append('}').ToString();
    }

    private static string Q(string s)
    {
        // JSON escaping by hand: this is a report, not a general serializer.
        var sb = new System.Text.StringBuilder("\"");
        foreach (var ch in s ?? "")
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4")); else sb.Append(ch);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <param name="nowUtc">The timestamp field, exactly what goes out (UTC, "o").</param>
    public static ReportPayload Build(
        string desc, string typeKey, string typeLabel, List<string[]>? detailRows,
        List<string[]>? diagnosticsRows,
        IList<string> attachments, bool includeDetails, Func<string?> installId, DateTime nowUtc)
    {
        // Fields are added in a fixed order: type, description and time; then the identity fields
        // when details are on; then diagnostics; then screenshots.
        var p = new ReportPayload { IncludeDetails = includeDetails };
        var body = desc ?? "";
        // The type field sends the key, defaulting to bug, and shows the label, falling back to
        // the key when no label is given.
        p.Add("type", "Type", typeKey ?? "bug", string.IsNullOrEmpty(typeLabel) ? (typeKey ?? "bug") : typeLabel);
        p.Add("description", "Description", body, "The text you write above");
        p.Add("ts_utc", "Time", nowUtc.ToUniversalTime().ToString("o"), "When you send the report (UTC)");
        string? version = null;
        // Identity fields come only from the detail rows and the installId callback, and each one
        // is added only when it has a value.
        if (includeDetails)
        {
            var account = RowValue(detailRows, "account");
            var userId = RowValue(detailRows, "user_id");
            version = RowValue(detailRows, "version");
            if (!string.IsNullOrEmpty(account)) p.Add("email", "Account", account, account);
            if (!string.IsNullOrEmpty(userId)) p.Add("user_id", "User ID", userId, userId);
            string? inst = null;
            // A throwing callback counts as no install ID, and Build carries on without that
            // field.
            try { inst = installId?.Invoke(); } catch { }
            if (!string.IsNullOrEmpty(inst)) p.Add("install_id", "Install ID", inst, inst);
            if (!string.IsNullOrEmpty(version)) p.Add("version", "GalsaTra version", version, version);
        }

        // Diagnostics go in one string-only JSON field, separate from the identity fields.
        // Rows without a value are left out.
        if (diagnosticsRows != null)
            foreach (var row in diagnosticsRows)
                if (row is { Length: >= 3 } && !string.IsNullOrEmpty(row[2])) p.DiagnosticsRows.Add(row);
        // Shown is left empty because IncludedRows lists each diagnostics row itself.
        if (p.DiagnosticsRows.Count > 0)
            p.Add("diagnostics", "Details", DiagnosticsJson(p.DiagnosticsRows), "");

        // count grows only for files that exist, so the names stay contiguous: for a.png, an empty
        // entry, a missing path and b.png, the fields are image0 and image1. No cap on the number
        // of files is applied here.
        var count = 0;
        if (attachments != null)
            foreach (var att in attachments)
            {
                if (string.IsNullOrEmpty(att)) continue;
                if (!File.Exists(att)) continue;
                p.Fields.Add(new Field
                {
                    Name = "image" + count, Label = "Screenshot",
                    Value = Path.GetFileName(att), Shown = Path.GetFileName(att), FilePath = att,
                });
                count++;
            }

        // version is still null here when details are off, and the plain agent is used in that
        // case anyway.
        p.UserAgent = includeDetails ? UserAgentFor(version) : UserAgentPlain;
        return p;
    }

    /// <summary>
    /// A null value or shown text is stored as empty.
    /// </summary>
    private void Add(string name, string label, string value, string shown)
        => Fields.Add(new Field { Name = name, Label = label, Value = value ?? "", Shown = shown ?? "" });

    /// <summary>
    /// Every INCLUDED entry, in field order, as Label/Shown pairs, then one line for attachments
    /// when there are any. Read from the fields — never kept as a second copy that could drift.
    /// </summary>
    public static List<string[]> IncludedRows(ReportPayload? p)
    {
        // A null payload gives an empty list, without even the sign-in row.
        var rows = new List<string[]>();
        if (p == null) return rows;
        var files = new List<string>();
        foreach (var f in p.Fields)
        {
            // Files are held back so that they form one summary row after all other rows.
            if (f.IsFile) { files.Add(f.Shown); continue; }
            if (f.Name == "diagnostics")
            {
                // Expanded on purpose: each detail that goes out is listed on its own line.
                foreach (var d in p.DiagnosticsRows) rows.Add(new[] { d[1], d[2] });
                continue;
            }
            rows.Add(new[] { f.Label, f.Shown });
        }
        // Two files give "2 images: a.png, b.png"; one file gives "1 image: a.png".
        if (files.Count > 0)
            rows.Add(new[] { "Screenshots", files.Count + (files.Count == 1 ? " image: " : " images: ")
                + string.Join(", ", files.ToArray()) });

        // Not a wire field (it travels in the request header), but the person reads it in the
        // same table.
        rows.Add(new[] { SignInLabel, SignInShown });
        return rows;
    }

    /// <summary>The caption of the option to add screenshots to a report. Below five it shows
    /// progress — "Add more screenshots · 1 of 5" — and at five it says the limit is reached.</summary>
    public static string MoreText(int count)
        => count < 5 ? "Add more screenshots · " + count + " of 5" : "5 of 5 screenshots";

    /// <summary>
    /// The detail fields that were actually available. The result and the local record list
    /// what was there, never what was not.
    /// </summary>
    public static List<string[]> DetailRows(string account, string name, string userId,
        string version, string os, string runtime, string scale, string page, long releaseSerial)
    {
        // Only non-empty values make a row. Account, name and user ID are trimmed first, so a
        // value made only of spaces is left out; the other values are taken as given.
        var list = new List<string[]>();
        void Row(string k, string lb, string v) { if (!string.IsNullOrEmpty(v)) list.Add(new[] { k, lb, v }); }
        Row("account", "Account", (account ?? "").Trim());
        Row("name", "Name", (name ?? "").Trim());
        Row("user_id", "User ID", (userId ?? "").Trim());
        Row("version", "GalsaTra version", version);
        Row("os", "Windows version", os);
        Row("runtime", ".NET runtime", runtime);
        Row("dpi", "Display scale", scale);
        Row("page", "Current page", page);
        // Only a positive release serial is listed; otherwise the row is omitted, never a
        // fallback to the version string.
        if (releaseSerial > 0) Row("release", "Release identity", "Signed release #" + releaseSerial);
        return list;
    }
}
