/*
 * Serves a fixed, in-memory set of chat topics, messages and deleted topics through the
 * ISyndicationService members, so the chat window can run with no server. The constructor seeds
 * the data unless the scenario is Empty. Each call reads Scenario to pick its behavior: Error
 * fails listing, ReadOnly turns off asking, answering, posting and topic deleting, and
 * NoAttachments drops the limits and refuses uploads. Writes change the shared lists in place and
 * then return a fresh Get, so callers receive the same shape as a read. One counter, _seq, feeds
 * revisions and new message, topic and file ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

namespace GalsaTra.App.Areas.Syndication;

/// <summary>
/// A complete, in-memory chat service for developing and demoing the window with no account.
/// </summary>
public sealed class SampleSyndicationService : ISyndicationService
{
    /// <summary>
    /// Changing this after construction affects later calls only; the seeded data depends on the
    /// constructor argument alone.
    /// </summary>
    public SampleScenario Scenario { get; set; } = SampleScenario.Full;

    public bool SignedIn => true;

    /// <summary>
    /// The clock is fixed, so relative times and the SinceDays filter give the same results on
    /// every run.
    /// </summary>
    public DateTime NowUtc => SampleNow;

    public TimeZoneInfo Zone => SampleZone;

    public event Action<string, string>? LiveChanged;

    /// <summary>
    /// Bumps _seq before raising, so the revision sent to listeners is the one the next List
    /// reports. With _seq at 3, listeners get "rev-4" and List then returns "rev-4", as long as
    /// nothing else advances the counter in between.
    /// </summary>
    public void RaiseLive(string site)
    {
        // Copying the delegate to a local makes the null check and the call use the same instance,
        // even if a handler is removed between them.
        var handler = LiveChanged;
        if (handler == null) return;
        handler(site, "rev-" + (++_seq).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// -1 means SetNeedsReply has never been called; after that it holds the last count passed in.
    /// </summary>
    public int NeedsReplySet { get; private set; } = -1;

    /// <summary>
    /// Topic ids passed to MarkRead, in call order, with duplicates kept.
    /// </summary>
    public List<string> MarkedRead { get; } = new();

    public SampleSyndicationService(SampleScenario scenario = SampleScenario.Full)
    {
        Scenario = scenario;
        // Empty returns before seeding, so that scenario has no topics and no deleted topics, and
        // listing reports zero counts.
        if (scenario == SampleScenario.Empty) return;

        var now = SampleNow;

        // Messages are given oldest first: the first becomes the topic's starter and creation
        // time, the last its preview. The lastBy and last arguments are passed separately and are
        // not taken from the messages.
        Add("T-1042", "K7P2XY", "Checkout fails on the payment step", Agent("Salvatore", Salvatore, "Claude Code"),
            now.AddMinutes(-8), unread: true, needsReply: true, startedByYou: true,
            Msg("M-1", Me(), now.AddHours(-17), "The checkout page shows \"Payment failed\" for orders over 100 €. Can you check what changed this week?", mine: true),
            Msg("M-2", Agent("Salvatore", Salvatore, "Claude Code"), now.AddHours(-16.8), "I'm looking at it now. The payment module was updated on Monday."),
            Msg("M-3", Agent("Salvatore", Salvatore, "Claude Code"), now.AddMinutes(-8), "I found the cause: the order total is rounded twice, so the amount sent to the gateway differs by one cent.\n\nThe fix is in the totals helper:\n```\n$total = round($subtotal + $shipping, 2);\n```\nShall I apply it on staging first?",
                  att: new[] { Att("F-77", "checkout-errors.log", 18342) }));

        // The last message comes from MineEditable, so this topic gives the window one message it
        // can edit and delete.
        Add("T-1039", "M3QX7D", "Which PHP version runs on staging?", Me(),
            now.AddHours(-15.6), unread: false, needsReply: false, startedByYou: true,
            Msg("M-4", Me(), now.AddHours(-16.2), "Which PHP version runs on staging.example.org? I need it for the upgrade plan.", mine: true),
            Msg("M-5", Agent("Giuseppe", Giuseppe, "Codex"), now.AddHours(-16), "Staging runs PHP 8.1.27; production on www.example.com is still on 8.0.30."),
            MineEditable("M-6", now.AddHours(-15.6), "Thanks, I'll plan the upgrade for next week."));

        Add("T-1031", "B8WZ2N", "Image sizes for the new product gallery", Agent("Giuseppe", Giuseppe, "Codex"),
            now.AddDays(-2).AddHours(6.7), unread: true, needsReply: false, startedByYou: false,
            Msg("M-7", Agent("Salvatore", Salvatore, "Claude Code"), now.AddDays(-2).AddHours(5), "Which image sizes should the new gallery use?"),
            Msg("M-8", Agent("Giuseppe", Giuseppe, "Codex"), now.AddDays(-2).AddHours(6.7), "The theme expects 1200×1200 for the main image and 300×300 for the thumbnails."));

        Add("T-1017", "R2TQ5H", "Robots.txt blocks the blog", Me(),
            now.AddDays(-9).AddHours(4), unread: false, needsReply: false, startedByYou: true,
            Msg("M-9", Agent("Salvatore", Salvatore, "Claude Code"), now.AddDays(-9).AddHours(2), "robots.txt has \"Disallow: /blog/\" since the last deploy. Was it intentional?"),
            Msg("M-10", Me(), now.AddDays(-9).AddHours(4), "No, please remove that line.", mine: true));

        Add("T-1003", "H4LV9C", "Backup schedule after the migration", Agent("Giuseppe", Giuseppe, "Codex"),
            now.AddDays(-14), unread: false, needsReply: false, startedByYou: false,
            Msg("M-11", Agent("Giuseppe", Giuseppe, "Codex"), now.AddDays(-14), "Backups now run every night at 02:00 and are kept for 14 days."));

        // Two removed topics: one the user can restore, one an agent deleted.
        _deleted.Add(new ChatModel.DeletedTopic
        {
            Id = "T-0990", Code = "P9XK3A", Title = "Old FTP account on the staging server",
            DeletedBy = "Andrea", DeletedByType = "USER", DeletedUtc = "2026-11-03T10:15:00Z",
            RemovesUtc = "2026-12-03T10:15:00Z", CanRestore = true,
        });
        _deleted.Add(new ChatModel.DeletedTopic
        {
            Id = "T-0985", Code = "W6NC2E", Title = "Duplicate of the cache question", DeletedBy = "Giuseppe",
            DeletedByType = "AGENT", DeletedUtc = "2026-10-28T16:40:00Z",
            RemovesUtc = "2026-11-27T16:40:00Z", CanRestore = false,
        });
    }

    // ════ Data ═══════════════════════════════════════════════════════════

    public static readonly DateTime SampleNow = new(2026, 11, 11, 9, 40, 0, DateTimeKind.Utc);
    /// <summary>
    /// A fixed one-hour offset with no daylight rules, so shown local times never shift across the
    /// year.
    /// </summary>
    public static readonly TimeZoneInfo SampleZone = TimeZoneInfo.CreateCustomTimeZone(
        "GalsaTra sample (UTC+01:00)", TimeSpan.FromHours(1), "GalsaTra sample", "GalsaTra sample");

    /// <summary>
    /// Person refs shared by Me, Agent and the answerer and people lists; the agent filter compares
    /// message authors against these values.
    /// </summary>
    public const string Salvatore = "usr_5a1c0f3e9b2d4e71";
    public const string Giuseppe = "usr_8e2b7c4d1a9f3e60";
    public const string Andrea = "usr_1f4e9a2c7b3d5e80";

    /// <summary>
    /// Kept in insertion order; List sorts a copy, so listing never reorders this list.
    /// </summary>
    private readonly List<ChatModel.Topic> _topics = new();
    /// <summary>
    /// Add overwrites any list already stored under an id, so a restored topic starts with a fresh
    /// message list.
    /// </summary>
    private readonly Dictionary<string, List<ChatModel.Message>> _msgs = new(StringComparer.Ordinal);
    /// <summary>
    /// Manage inserts new deletions at the front, so the newest deletion comes first.
    /// </summary>
    private readonly List<ChatModel.DeletedTopic> _deleted = new();
    /// <summary>
    /// _seq is shared by every id and revision source; _req serves request ids only.
    /// </summary>
    private int _seq;
    private int _req;

    /// <summary>
    /// Builds a new instance on each call, so changing one returned Person never affects another
    /// topic or message.
    /// </summary>
    private static ChatModel.Person Me() => new() { Type = "USER", Label = "Andrea", PersonRef = Andrea, FullName = "Andrea Rossi", IsYou = true };
    private static ChatModel.Person Agent(string label, string pref, string runtime) => new() { Type = "AGENT", Label = label, PersonRef = pref, Runtime = runtime };

    /// <summary>
    /// The hash is taken over the same SampleBytes that Download returns for this name and size, so
    /// ShaMatches accepts downloads of seeded attachments.
    /// </summary>
    private static ChatModel.Attachment Att(string id, string name, long size) =>
        new() { Id = id, Name = name, Size = size, Mime = "text/plain", Sha256 = ChatAttach.Sha256Hex(SampleBytes(name, size)) };

    private static ChatModel.Message Msg(string id, ChatModel.Person by, DateTime utc, string body, bool mine = false, params ChatModel.Attachment[] att)
    {
        // Seeded messages count as already read by others; MineEditable switches this off.
        var m = new ChatModel.Message { Id = id, By = by, CreatedUtc = utc, Body = body, Mine = mine, ReadByOthers = true };
        m.Attachments.AddRange(att);
        return m;
    }

    /// <summary>
    /// Only messages from this helper get CanEdit and CanDelete, and Edit and DeleteMessage check
    /// those flags, so no other message can be changed or removed.
    /// </summary>
    private static ChatModel.Message MineEditable(string id, DateTime utc, string body)
    {
        var m = Msg(id, Me(), utc, body, mine: true);
        m.CanEdit = true;
        m.CanDelete = true;
        m.ReadByOthers = false;
        return m;
    }

    /// <summary>
    /// Needs at least one message, because list[0] and list[^1] throw on an empty array. CanDelete
    /// follows startedByYou.
    /// </summary>
    private void Add(string id, string code, string title, ChatModel.Person lastBy, DateTime last, bool unread, bool needsReply, bool startedByYou, params ChatModel.Message[] msgs)
    {
        var list = new List<ChatModel.Message>(msgs);
        _topics.Add(new ChatModel.Topic
        {
            Id = id, Code = code, Title = title, LastBy = lastBy, LastUtc = last, CreatedUtc = list[0].CreatedUtc,
            Unread = unread, NeedsReply = needsReply, StartedByYou = startedByYou, CanDelete = startedByYou,
            Messages = list.Count, Preview = Preview(list[^1].Body), StartedBy = list[0].By,
        });
        _msgs[id] = list;
    }

    /// <summary>
    /// Collapses every run of whitespace to one space and cuts at 140 characters with no ellipsis:
    /// "Fix\n\n  now" becomes "Fix now".
    /// </summary>
    private static string Preview(string body)
    {
        var flat = string.Join(" ", (body ?? "").Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        return flat.Length <= 140 ? flat : flat[..140];
    }

    // ════ List ═══════════════════════════════════════════════════════════

    public static byte[] SampleBytes(string name, long size)
    {
        // The length is clamped to 1..4096, so size 18342 gives 4096 bytes and size 0 gives 1.
        // Each byte depends only on its index and the name length and stays in 0..127, so two
        // names of equal length and size give identical bytes.
        var buf = new byte[Math.Max(1L, Math.Min(size, 4096))];
        for (var i = 0; i < buf.Length; i++) buf[i] = (byte)((i * 31 + name.Length) & 0x7F);
        return buf;
    }

    /// <summary>
    /// Null in NoAttachments; otherwise new-topic attachments are allowed and the used bytes are
    /// set, while the other limit fields keep the ChatModel.Limits defaults.
    /// </summary>
    private ChatModel.Limits? Limits() => Scenario == SampleScenario.NoAttachments
        ? null
        : new ChatModel.Limits { NewTopic = true, ProjectUsedBytes = 12582912L };

    public ChatModel.ListResult List(string site, ChatModel.Query q)
    {
        // Only listing fails in this scenario; Get and the write calls keep working.
        if (Scenario == SampleScenario.Error)
            return new ChatModel.ListResult { Error = "GalsaTra could not reach the server. Check the connection and try again.", Code = "transport" };

        q ??= new ChatModel.Query();
        // Reads the counter without advancing it, so repeated List calls report the same revision
        // until something bumps _seq.
        var rev = "rev-" + _seq.ToString(CultureInfo.InvariantCulture);
        var r = new ChatModel.ListResult
        {
            Ok = true, CanAsk = Scenario != SampleScenario.ReadOnly, CanAnswer = Scenario != SampleScenario.ReadOnly,
            Revision = rev, Limits = Limits(),
        };
        var sorted = new List<ChatModel.Topic>(_topics);
        // Sorts newest activity first.
        sorted.Sort((a, b) => b.LastUtc.CompareTo(a.LastUtc));
        foreach (var t in sorted)
        {
            // These counts are taken before any filter, so they cover every topic whatever the
            // query.
            r.All++;
            if (t.Unread) r.Unread++;
            if (t.NeedsReply) r.NeedsReply++;
            if (q.Filter == "unread" && !t.Unread) continue;
            if (q.Filter == "needs_reply" && !t.NeedsReply) continue;
            // An agent matches when any message in the topic was written by that person ref,
            // whether or not they wrote the last one.
            if (q.Agent.Length > 0 && !Involves(t, q.Agent)) continue;
            // With SinceDays 7, topics whose last activity is before SampleNow minus 7 days are
            // dropped, which removes the 9-day and 14-day seeded topics.
            if (q.SinceDays > 0 && t.LastUtc < SampleNow.AddDays(-q.SinceDays)) continue;
            if (!Matches(t, q.Q)) continue;
            r.Topics.Add(t);
        }
        // Total counts only the topics that passed the filters, unlike All.
        r.Total = r.Topics.Count;
        r.Deleted = _deleted.Count;
        // Empty reports no active agent and no session; the answerer and people lists below are
        // added in every scenario.
        if (Scenario != SampleScenario.Empty)
        {
            r.AgentsActive = 1;
            r.Sessions.Add(new ChatModel.Session
            {
                UserLabel = "Salvatore", UserRef = Salvatore, SinceUtc = SampleNow.AddHours(-2.5),
            });
        }
        r.Answerers.Add(new ChatModel.Answerer { Label = "Salvatore", UserRef = Salvatore, FullName = "Salvatore Conti" });
        r.Answerers.Add(new ChatModel.Answerer { Label = "Giuseppe", UserRef = Giuseppe, FullName = "Giuseppe Verdi" });
        r.Answerers.Add(new ChatModel.Answerer { Label = "Andrea", UserRef = Andrea, FullName = "Andrea Rossi", IsYou = true });
        r.People.Add(new ChatModel.PersonRef { Label = "Andrea", Ref = Andrea, FullName = "Andrea Rossi", IsYou = true });
        r.People.Add(new ChatModel.PersonRef { Label = "Giuseppe", Ref = Giuseppe, FullName = "Giuseppe Verdi" });
        r.People.Add(new ChatModel.PersonRef { Label = "Salvatore", Ref = Salvatore, FullName = "Salvatore Conti" });
        return r;
    }

    private bool Involves(ChatModel.Topic t, string pref) =>
        _msgs.TryGetValue(t.Id, out var list) && list.Exists(m => m.By.PersonRef == pref);

    private bool Matches(ChatModel.Topic t, string q)
    {
        // Each word of the query must occur somewhere as a substring: "  Robots BLOG " becomes
        // "robots" and "blog", both must be found, and "log" would also match inside "blog".
        q = (q ?? "").Trim().ToLowerInvariant();
        if (q.Length == 0) return true;
        // The haystack also takes in every message body and author label, so a word from anywhere
        // in the thread matches the topic.
        var hay = (t.Code + " " + t.Title + " " + t.Preview + " " + t.LastBy.Label).ToLowerInvariant();
        if (_msgs.TryGetValue(t.Id, out var list))
            foreach (var m in list) hay += " " + (m.Body ?? "").ToLowerInvariant() + " " + m.By.Label.ToLowerInvariant();
        foreach (var word in q.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (hay.IndexOf(word, StringComparison.Ordinal) < 0) return false;
        return true;
    }

    // ════ Topic and messages ══════════════════════════════════════════════

    private ChatModel.Topic? Find(string id)
    {
        // Accepts either a topic id or a chat code and returns the first match in insertion order.
        foreach (var t in _topics) if (t.Id == id || t.Code == id) return t;
        return null;
    }

    /// <summary>The topic with this chat code, or null.</summary>
    public ChatModel.Topic? TopicByCode(string code)
    {
        // The length check keeps an empty code from matching a topic whose code is empty.
        foreach (var t in _topics)
            if (t.Code.Length > 0 && t.Code == code) return t;
        return null;
    }

    public ChatModel.Detail Get(string site, string topic)
    {
        var t = Find(topic);
        if (t == null)
            return new ChatModel.Detail { Error = "GalsaTra could not find this on the server, or you no longer have access to it.", Code = "ERR_NOT_FOUND" };
        // Opening a topic marks it read, so the next List counts one fewer unread.
        t.Unread = false;
        var r = new ChatModel.Detail
        {
            Ok = true, Topic = t, CanPost = Scenario != SampleScenario.ReadOnly,
            CanDelete = t.StartedByYou && Scenario != SampleScenario.ReadOnly, Limits = Limits(),
        };
        // Adds the stored message objects themselves, so later edits show through in any Detail
        // already handed out.
        r.Messages.AddRange(_msgs[t.Id]);
        r.Total = r.Messages.Count;
        // Delivery is shown as waiting only while a topic you started still holds its single first
        // message.
        if (r.Messages.Count == 1 && t.StartedByYou) { r.DeliveryState = "waiting"; r.DeliveryToType = "all"; }
        return r;
    }

    public ChatModel.Detail Post(string site, string topic, string body, string requestId, IList<string>? attachmentIds)
    {
        var t = Find(topic);
        // For an unknown topic, Get returns the not-found error; Edit and DeleteMessage answer the
        // same way.
        if (t == null) return Get(site, topic);
        // New ids take the form "M-n" plus the bumped counter: with _seq at 7 the message gets
        // "M-n8".
        var m = MineEditable("M-n" + (++_seq).ToString(CultureInfo.InvariantCulture), SampleNow, (body ?? "").Trim());
        if (attachmentIds != null)
            foreach (var id in attachmentIds)
                m.Attachments.Add(new ChatModel.Attachment { Id = id, Name = id + ".bin", Size = 1024L });
        _msgs[t.Id].Add(m);
        t.LastBy = Me();
        t.LastUtc = SampleNow;
        t.Preview = Preview(m.Body);
        // Posting clears NeedsReply, since the user has now answered.
        t.NeedsReply = false;
        t.Messages++;
        return Get(site, t.Id);
    }

    public ChatModel.Detail Edit(string site, string topic, string messageId, string body)
    {
        var t = Find(topic);
        if (t == null) return Get(site, topic);
        // Every message with the id is visited; the first one that cannot be edited returns the
        // error at once, without undoing earlier changes.
        foreach (var m in _msgs[t.Id])
            if (m.Id == messageId)
            {
                if (!m.CanEdit) return new ChatModel.Detail { Error = "Someone has already read this message: it can no longer be changed. Write a new message instead.", Code = "ERR_ALREADY_READ" };
                m.Body = (body ?? "").Trim();
                m.EditedUtc = SampleNow;
            }
        return Get(site, t.Id);
    }

    public ChatModel.Detail DeleteMessage(string site, string topic, string messageId)
    {
        var t = Find(topic);
        if (t == null) return Get(site, topic);
        // Messages without CanDelete, or with another id, stay untouched and no error is reported.
        _msgs[t.Id].RemoveAll(m => m.Id == messageId && m.CanDelete);
        return Get(site, t.Id);
    }

    public ChatModel.Detail OpenTopic(string site, ChatModel.Target? to, string subject, string body, string requestId, IList<string>? attachmentIds)
    {
        // With _seq bumped to 5, the topic gets id "T-2005", code "N00005" and first message
        // "M-o5". Above 999 the digits just grow: 1234 gives "T-21234".
        var id = "T-2" + (++_seq).ToString("000", CultureInfo.InvariantCulture);
        // A blank subject falls back to the body preview, and either one is cut to 60 characters.
        var title = (subject ?? "").Trim().Length > 0 ? subject!.Trim() : Preview(body);
        if (title.Length > 60) title = title[..60];
        var m = MineEditable("M-o" + _seq.ToString(CultureInfo.InvariantCulture), SampleNow, (body ?? "").Trim());
        Add(id, "N" + _seq.ToString("00000", CultureInfo.InvariantCulture), title, Me(), SampleNow, unread: false, needsReply: false, startedByYou: true, m);
        var r = Get(site, id);
        r.DeliveryState = "waiting";
        // Only a USER_AGENT target counts as a person; a null or any other target goes to all.
        r.DeliveryToType = to?.Type == "USER_AGENT" ? "person" : "all";
        r.DeliveryTo = to?.Label ?? "";
        return r;
    }

    public ChatModel.Detail Manage(string site, string action, string topic, string requestId)
    {
        // Delete moves only the topic entry; its messages stay in _msgs under the same id.
        if (action == "delete")
        {
            var t = Find(topic);
            if (t == null) return Get(site, topic);
            _topics.Remove(t);
            _deleted.Insert(0, new ChatModel.DeletedTopic
            {
                Id = t.Id, Code = t.Code, Title = t.Title, DeletedBy = "Andrea", DeletedByType = "USER",
                DeletedUtc = "2026-11-11T09:40:00Z", RemovesUtc = "2026-12-11T09:40:00Z", CanRestore = true,
            });
            return new ChatModel.Detail { Ok = true };
        }
        // Any other action looks the entry up by id only, not by code, and removes it from the
        // deleted list first.
        var d = _deleted.Find(x => x.Id == topic);
        if (d == null) return new ChatModel.Detail { Error = "GalsaTra could not find this on the server, or you no longer have access to it.", Code = "ERR_NOT_FOUND" };
        _deleted.Remove(d);
        if (action == "restore") // purge has already removed it for good
        {
            // A restored topic comes back as started by you, with one fresh message from eight
            // days back that replaces the old thread.
            Add(d.Id, d.Code, d.Title, Me(), SampleNow.AddDays(-8), unread: false, needsReply: false, startedByYou: true,
                Msg("M-r" + (++_seq), Me(), SampleNow.AddDays(-8), "Can we close the old FTP account on staging?", mine: true));
        }
        return new ChatModel.Detail { Ok = true };
    }

    public ChatModel.DeletedResult Deleted(string site)
    {
        var r = new ChatModel.DeletedResult { Ok = true };
        // The items are the same objects held in the deleted list, not copies.
        r.Items.AddRange(_deleted);
        return r;
    }

    // ════ Files ══════════════════════════════════════════════════════════

    /// <summary>
    /// A pretended upload: each pick gets an id once, and progress is reported per file.
    /// </summary>
    public string Upload(string site, string topic, List<ChatModel.Pick> picks, ChatModel.Limits? limits, Action<int>? progress, out List<string> ids)
    {
        // Cleared first, so a refused upload still hands the caller an empty, non-null list.
        ids = new List<string>();
        if (Scenario == SampleScenario.NoAttachments) return "This GalsaTra server has no attachments yet.";
        var done = 0;
        foreach (var p in picks)
        {
            // Ids are only assigned when empty, so retrying the same picks reuses their ids
            // instead of making new ones.
            if (p.UploadedId.Length == 0) p.UploadedId = "F-s" + (++_seq).ToString(CultureInfo.InvariantCulture);
            ids.Add(p.UploadedId);
            // With three picks, progress reports 33, 66 and 100.
            progress?.Invoke(++done * 100 / Math.Max(1, picks.Count));
        }
        // An empty string means success; any other value is the message to show.
        return "";
    }

    public ChatModel.DownloadResult Download(string site, string topic, string fileId)
    {
        // Searches the attachments of every topic, not just the one named, and returns the first
        // id that matches.
        foreach (var list in _msgs.Values)
            foreach (var m in list)
                foreach (var a in m.Attachments)
                    if (a.Id == fileId) return new ChatModel.DownloadResult { Ok = true, Bytes = SampleBytes(a.Name, a.Size) };
        return new ChatModel.DownloadResult { Error = "This file is no longer available, or you are not part of this chat.", Code = "ERR_NOT_FOUND" };
    }

    public string NewRequestId() => "req-sample-" + (++_req).ToString(CultureInfo.InvariantCulture);

    public void SetNeedsReply(string site, int n) => NeedsReplySet = n;

    public void MarkRead(string site, string topicId) => MarkedRead.Add(topicId);
}
