/*
 * Holds one search's hits grouped by site, built either in memory by the sample service or from a
 * server's JSON answer by Parse. Worth decides whether a query is sent at all and Body builds its
 * request text. Has and Why turn the result into each project row's match line. Site lookups
 * ignore case.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GalsaTra.App.Areas.Projects
{
    public sealed class ProjectSearchHit
    {
        public string Section = "";
        public string Kind = "";
        public string Code = "";
        public string Id = "";
        public string Title = "";
    }

    /// <summary>The hits of one search across the account's projects, grouped by site.</summary>
    public sealed class ProjectSearchResult
    {
        public string Query = "";
        public bool Ok;
        public bool Partial;
        /// <summary>
        /// Only the returned hits, and only for sites that answered, even with an empty list.
        /// </summary>
        public readonly Dictionary<string, List<ProjectSearchHit>> Hits = new Dictionary<string, List<ProjectSearchHit>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Can exceed the hit count when the answer reports more matches than it returned.
        /// </summary>
        public readonly Dictionary<string, int> Totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string site)
        {
            return !string.IsNullOrEmpty(site) && Hits.ContainsKey(site);
        }

        /// <summary>One line naming the first hit for the site, plus how many more there are.</summary>
        public string Why(string site)
        {
            List<ProjectSearchHit> hits;
            if (string.IsNullOrEmpty(site) || !Hits.TryGetValue(site, out hits) || hits.Count == 0)
                return "";
            ProjectSearchHit first = hits[0];
            // Any section other than planning, rules or activity is shown as chats.
            string section = first.Section == "planning" ? "planning"
                : first.Section == "rules" ? "rules"
                : first.Section == "activity" ? "activity"
                : "chats";
            // The code and its space are written only when a code is present: "Found in rules:
            // W9TP3K Staging runs PHP 8.1".
            string line = "Found in " + section + ": " + (first.Code.Length > 0 ? first.Code + " " : "") + first.Title;
            int total;
            // Example: a total of 4 adds " (+3 more)"; a total of 99 or more adds a plus, as in "
            // (+98+ more)".
            if (Totals.TryGetValue(site, out total) && total > 1)
                line = line + " (+" + (total - 1).ToString() + (total >= 99 ? "+" : "") + " more)";
            return line.Trim();
        }

        /// <summary>
        /// Never throws. Invalid JSON, or a root without "ok": true or a "data" object, leaves Ok
        /// false. Missing "projects" still gives Ok true with no hits, and projects without a site
        /// name are skipped.
        /// </summary>
        public static ProjectSearchResult Parse(string query, string rawBody)
        {
            var result = new ProjectSearchResult { Query = query ?? "" };
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(rawBody ?? ""))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement ok;
                    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out ok) || ok.ValueKind != JsonValueKind.True)
                        return result;
                    JsonElement data;
                    if (!root.TryGetProperty("data", out data) || data.ValueKind != JsonValueKind.Object)
                        return result;
                    JsonElement partial;
                    if (data.TryGetProperty("partial", out partial))
                        result.Partial = partial.ValueKind == JsonValueKind.True;
                    JsonElement projects;
                    if (data.TryGetProperty("projects", out projects) && projects.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement project in projects.EnumerateArray())
                        {
                            string site = Str(project, "site_name");
                            if (site.Length == 0)
                                continue;
                            var hits = new List<ProjectSearchHit>();
                            JsonElement matches;
                            if (project.TryGetProperty("matches", out matches) && matches.ValueKind == JsonValueKind.Array)
                            {
                                foreach (JsonElement match in matches.EnumerateArray())
                                    hits.Add(new ProjectSearchHit
                                    {
                                        Section = Str(match, "section"),
                                        Kind = Str(match, "kind"),
                                        Code = Str(match, "code"),
                                        Id = Str(match, "id"),
                                        Title = Str(match, "title"),
                                    });
                            }
                            result.Hits[site] = hits;
                            int total = hits.Count;
                            JsonElement totalElement;
                            // A total that does not fit an int makes TryGetInt32 write 0 into
                            // total, so the hit count is used instead.
                            if (project.TryGetProperty("total", out totalElement) && totalElement.ValueKind == JsonValueKind.Number)
                                totalElement.TryGetInt32(out total);
                            // Never below the hits actually listed: 2 matches with total 40 give
                            // 40, with total 1 give 2.
                            result.Totals[site] = Math.Max(total, hits.Count);
                        }
                    }
                    result.Ok = true;
                }
            }
            catch
            {
                result.Ok = false;
            }
            return result;
        }

        /// <summary>
        /// Returns "" when the element is not an object, the key is missing or the value is not a
        /// string, so hits never hold null fields.
        /// </summary>
        static string Str(JsonElement o, string key)
        {
            JsonElement value;
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out value) || value.ValueKind != JsonValueKind.String)
                return "";
            return value.GetString() ?? "";
        }

        /// <summary>Only queries of 3 to 200 characters are sent.</summary>
        public static bool Worth(string q)
        {
            // Trimmed first, so "  ab  " counts as 2 characters and is not sent.
            q = (q ?? "").Trim();
            return q.Length >= 3 && q.Length <= 200;
        }

        /// <summary>
        /// The trimmed query goes through the JSON serializer, so quotes and control characters
        /// inside it are escaped into a valid string.
        /// </summary>
        public static string Body(string q)
        {
            return "{\"action\":\"projects\",\"q\":" + JsonSerializer.Serialize((q ?? "").Trim()) + "}";
        }
    }
}
