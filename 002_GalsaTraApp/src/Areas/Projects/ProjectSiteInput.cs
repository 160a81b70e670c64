/*
 * Validates the website address typed for a project and reduces it to a lowercase host name. Check
 * strips an http/https scheme or a leading //, and cuts off the path, query and fragment. It then
 * rejects credentials, bracketed or numeric IPs, bad ports and malformed labels, checking
 * non-ASCII names through their IDN form. A result that needed changes becomes Normalized, with a
 * LeftOutSentence explaining what was dropped; the optional exists callback can then turn it into
 * Duplicate, or SimilarExists for a www twin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra.App.Areas.Projects
{
    // Checks and normalizes the website address entered for a project.
    public static class ProjectSiteInput
    {
        public const string AddressCaption = "Project address";

        public static string Sentence(string detail)
        {
            if (string.IsNullOrEmpty(detail)) return "";
            // Example: "the path is left out" becomes "The path is left out.".
            return char.ToUpperInvariant(detail[0]) + detail.Substring(1) + ".";
        }

        // Describes the port, path, query and fragment that were dropped from the address.
        public static string LeftOutSentence(string port, string tail)
        {
            tail = tail ?? "";
            string path = tail;
            string query = "";
            string fragment = "";
            // The fragment is split off first, so a '?' after '#' stays in the fragment: "/a#b?c"
            // gives path /a and fragment #b?c.
            int hash = path.IndexOf('#');
            if (hash >= 0)
            {
                fragment = path.Substring(hash);
                path = path.Substring(0, hash);
            }
            int question = path.IndexOf('?');
            if (question >= 0)
            {
                query = path.Substring(question);
                path = path.Substring(0, question);
            }
            // Trailing slashes are ignored, so a bare "/" tail reports no path.
            path = path.TrimEnd('/', '\\');

            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(port)) parts.Add("the port “:" + Short(port) + "”");
            if (path.Length > 0) parts.Add("the path “" + Short(path) + "”");
            // A lone "?" or "#" carries nothing and is not reported.
            if (query.Length > 1) parts.Add("the query “" + Short(query) + "”");
            if (fragment.Length > 1) parts.Add("the fragment “" + Short(fragment) + "”");
            if (parts.Count == 0) return "";

            // Example: port "8080" with tail "/shop?x=1" gives "the port “:8080”, the path “/shop”
            // and the query “?x=1” are left out: a project is the whole website"; the last clause
            // is added only when a path was dropped.
            string list = parts.Count == 1
                ? parts[0]
                : string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray()) + " and " + parts[parts.Count - 1];
            return list + (parts.Count == 1 ? " is" : " are") + " left out"
                + (path.Length > 0 ? ": a project is the whole website" : "");
        }

        private static string Short(string t)
        {
            return t.Length <= 40 ? t : t.Substring(0, 40) + "…";
        }

        private static SiteCheck Invalid(string msg)
        {
            return new SiteCheck { State = SiteCheck.Kind.Invalid, Message = msg, CanContinue = false };
        }

        public static SiteCheck Check(string raw, Func<string, bool> exists)
        {
            string s = (raw ?? "").Trim();
            if (s.Length == 0) return new SiteCheck { State = SiteCheck.Kind.Empty, CanContinue = false };
            foreach (char ch in s)
            {
                // Whitespace anywhere inside rejects the address; surrounding whitespace was
                // already trimmed.
                if (char.IsWhiteSpace(ch)) return Invalid("A web address cannot contain spaces.");
            }

            bool changed = false;
            // Only the first "://" is examined. Any scheme other than http or https, compared
            // case-insensitively, rejects the input, with a specific hint for FTP schemes.
            int scheme = s.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                string proto = s.Substring(0, scheme).ToLowerInvariant();
                if (proto == "http" || proto == "https")
                {
                    s = s.Substring(scheme + 3);
                    changed = true;
                }
                else if (proto == "ftp" || proto == "ftps" || proto == "sftp")
                {
                    return Invalid("This is an FTP address. Enter the website, e.g. www.example.com: the FTP server goes in Hosting connection below.");
                }
                else
                {
                    return Invalid("Enter a web address, e.g. www.example.com.");
                }
            }
            else if (s.StartsWith("//", StringComparison.Ordinal))
            {
                s = s.Substring(2);
                changed = true;
            }

            string tail = "";
            // Everything from the first '/', '?', '#' or '\' is kept as tail for the left-out
            // message, so "example.com/shop" leaves host example.com and tail /shop. The '@' and
            // bracket checks then see only the host part.
            int cut = s.IndexOfAny(new[] { '/', '?', '#', '\\' });
            if (cut >= 0)
            {
                tail = s.Substring(cut);
                s = s.Substring(0, cut);
                if (tail.Length > 0) changed = true;
            }
            if (s.IndexOf('@') >= 0) return Invalid("Remove the user name (the part before “@”) from the address.");
            if (s.IndexOf('[') >= 0 || s.IndexOf(']') >= 0) return Invalid("Enter the site's domain name, not an IP address.");

            string port = "";
            // The first colon starts the port, and only its length (1 to 5) and its digits are
            // checked: ":8080" passes, while ":80a" and a bare ":" fail.
            int colon = s.IndexOf(':');
            if (colon >= 0)
            {
                port = s.Substring(colon + 1);
                s = s.Substring(0, colon);
                if (port.Length == 0 || port.Length > 5) return Invalid("“:" + port + "” is not a valid port.");
                foreach (char ch in port)
                {
                    if (ch < '0' || ch > '9') return Invalid("“:" + port + "” is not a valid port.");
                }
                changed = true;
            }
            // Trailing dots are stripped, so "example.com." becomes "example.com".
            while (s.EndsWith(".", StringComparison.Ordinal))
            {
                s = s.Substring(0, s.Length - 1);
                changed = true;
            }
            if (s.Length == 0) return Invalid("Enter the website, e.g. www.example.com.");

            string host = s.ToLowerInvariant();
            // Lowercasing alone counts as a change, so "Example.com" comes back Normalized.
            if (host != s) changed = true;

            bool numeric = true;
            foreach (char ch in host)
            {
                if ((ch < '0' || ch > '9') && ch != '.') { numeric = false; break; }
            }
            // A host made only of digits and dots is taken as an IPv4 address.
            if (numeric) return Invalid("Enter the site's domain name, not an IP address.");

            string ascii = host;
            bool nonAscii = false;
            foreach (char ch in host)
            {
                if (ch > 127) { nonAscii = true; break; }
            }
            if (nonAscii)
            {
                // A non-ASCII name is converted with IdnMapping, and that ASCII form is used only
                // for the length and label checks; the value returned stays the Unicode host. A
                // name the mapping rejects is invalid.
                try { ascii = new IdnMapping().GetAscii(host); }
                catch { return Invalid("“" + host + "” is not a valid web address."); }
            }
            // 253 is the longest DNS name allowed in ASCII form.
            if (ascii.Length > 253) return Invalid("The address is too long.");

            string[] labels = ascii.Split('.');
            string[] shown = host.Split('.');
            if (labels.Length < 2) return Invalid("Add the domain ending, e.g. www.example.com.");
            for (int i = 0; i < labels.Length; i++)
            {
                string label = labels[i];
                // display is the user's own spelling of the label, used in messages; the ASCII
                // labels are what get checked.
                string display = i < shown.Length ? shown[i] : label;
                if (label.Length == 0) return Invalid("The address has an empty part (“..”).");
                if (label.Length > 63) return Invalid("A part of the address is longer than 63 characters.");
                foreach (char ch in label)
                {
                    if ((ch < 'a' || ch > 'z') && (ch < '0' || ch > '9') && ch != '-')
                        return Invalid("“" + display + "” contains characters a web address cannot have.");
                }
                if (label[0] == '-' || label[label.Length - 1] == '-')
                    return Invalid("A part of the address cannot start or end with a hyphen.");
            }

            string ending = labels[labels.Length - 1];
            // The last label passes either as an IDN ending with text after "xn--" or as two or
            // more letters a to z, so "example.c" and "example.c0m" fail.
            bool endingOk = ending.StartsWith("xn--", StringComparison.Ordinal) && ending.Length > 4;
            if (!endingOk)
            {
                endingOk = ending.Length >= 2;
                foreach (char ch in ending)
                {
                    if (ch < 'a' || ch > 'z') { endingOk = false; break; }
                }
            }
            if (!endingOk)
                return Invalid("“." + (shown.Length != 0 ? shown[shown.Length - 1] : ending) + "” is not a valid domain ending.");

            // Value holds the lowercase host in every accepted case; Address, Detail and Message
            // are filled only when the input changed or parts were dropped.
            SiteCheck result = new SiteCheck { State = SiteCheck.Kind.Ok, Value = host, CanContinue = true };
            string leftOut = LeftOutSentence(port, tail);
            if (leftOut.Length > 0 || changed)
            {
                result.State = SiteCheck.Kind.Normalized;
                result.Address = host;
                result.Detail = leftOut;
                result.Message = "Project address: " + host + (result.Detail.Length > 0 ? " — " + result.Detail : "") + ".";
            }
            // Note keeps the normalization message, so it survives when the duplicate checks below
            // overwrite Message.
            result.Note = result.Message;

            if (exists != null)
            {
                if (exists(host))
                {
                    result.State = SiteCheck.Kind.Duplicate;
                    result.Message = "A project for " + host + " already exists. Adding it again replaces its GalsaTra setup (you confirm first; the website is not touched).";
                }
                else
                {
                    string twin = host.StartsWith("www.", StringComparison.Ordinal) ? host.Substring(4) : "www." + host;
                    if (twin.IndexOf('.') > 0 && exists(twin))
                    {
                        result.State = SiteCheck.Kind.SimilarExists;
                        result.Message = "There is already a project for " + twin + ". Make sure this is a different site.";
                    }
                }
            }
            return result;
        }
    }
}
