/*
 * Turns an FTP host name into likely remote web root folders and checks a root folder the user
 * typed. NormalizeToBareDomain strips the port and the ftp/sftp/ftps and www prefixes, and rejects
 * addresses and localhost. GetCandidates builds an ordered list from that domain, and
 * DeriveFromHost takes its first entry. ValidateRootSyntax returns a reason key that Explain turns
 * into a user message.
 */
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Projects
{
    // Suggests and checks the remote web root folder of an FTP host.
    public static class FtpRemoteRootDeriver
    {
        // "ftp.example.com:21" -> "example.com"; "" for IPs, localhost or malformed hosts.
        private static string NormalizeToBareDomain(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return "";
            string h = host.Trim().ToLowerInvariant();
            int colon = h.IndexOf(':');
            if (colon >= 0) h = h.Substring(0, colon);
            // At most one protocol prefix is removed; trailing slashes are trimmed after it.
            if (h.StartsWith("ftp.")) h = h.Substring(4);
            else if (h.StartsWith("sftp.")) h = h.Substring(5);
            else if (h.StartsWith("ftps.")) h = h.Substring(5);
            while (h.EndsWith("/")) h = h.Substring(0, h.Length - 1);
            if (h.Length == 0) return "";

            // A host made only of digits and dots is treated as an IPv4 address and gets no
            // suggestion. An IPv6 host was already cut at its first colon, which usually leaves it
            // empty.
            bool numeric = true;
            foreach (char ch in h)
            {
                if (!char.IsDigit(ch) && ch != '.') { numeric = false; break; }
            }
            if (numeric) return "";
            if (h == "localhost") return "";
            if (!HasDomainParts(h)) return "";
            if (h.StartsWith("www.")) h = h.Substring(4);
            if (!HasDomainParts(h)) return "";
            return h;
        }

        // At least one dot and no empty part.
        private static bool HasDomainParts(string h)
        {
            if (h.IndexOf('.') < 0) return false;
            foreach (string part in h.Split('.'))
            {
                if (string.IsNullOrEmpty(part)) return false;
            }
            return true;
        }

        public static List<string> GetCandidates(string host)
        {
            List<string> list = new List<string>();
            string domain = NormalizeToBareDomain(host);
            if (string.IsNullOrEmpty(domain)) return list;
            list.Add("/www." + domain);
            list.Add("/" + domain);
            list.Add("/public_html");
            list.Add("/httpdocs");
            return list;
        }

        public static string DeriveFromHost(string host)
        {
            List<string> list = GetCandidates(host);
            return list.Count != 0 ? list[0] : "";
        }

        // Returns null when the root is usable, else a reason key for Explain.
        public static string ValidateRootSyntax(string root)
        {
            // The checks run on the trimmed value in a fixed order and the first failure is
            // reported, so "x\.." yields missing_leading_slash rather than contains_dotdot.
            if (string.IsNullOrWhiteSpace(root)) return "empty";
            string r = root.Trim();
            if (!r.StartsWith("/")) return "missing_leading_slash";
            if (r == "/") return "root_only_not_allowed";
            if (r.IndexOf("..") >= 0) return "contains_dotdot";
            if (r.IndexOf('\\') >= 0) return "contains_backslash";
            foreach (char ch in r)
            {
                // Characters below space, such as a tab inside the path, are rejected; surrounding
                // whitespace was already trimmed.
                if (ch < ' ') return "contains_control_char";
            }
            if (r.Length > 1 && r.EndsWith("//")) return "trailing_double_slash";
            if (r.Length > 512) return "too_long";
            return null;
        }

        public static string Explain(string reason)
        {
            // Any other key, including null, falls to the default, a generic message that embeds
            // the key.
            switch (reason)
            {
                case "empty": return "Remote folder cannot be empty.";
                case "missing_leading_slash": return "Remote folder must start with '/'.";
                case "root_only_not_allowed": return "Root '/' is not allowed: please enter a specific path (e.g. /www.mysite.com).";
                case "contains_dotdot": return "The path cannot contain '..' (security boundary).";
                case "contains_backslash": return "Use '/' as separator (FTP), not '\\'.";
                case "contains_control_char": return "The path contains invalid characters.";
                case "trailing_double_slash": return "The path cannot end with a double slash.";
                case "too_long": return "The path is too long (max 512 characters).";
                default: return "Invalid remote folder (" + reason + ").";
            }
        }
    }
}
