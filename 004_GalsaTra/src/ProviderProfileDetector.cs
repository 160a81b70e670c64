/*
 * Maps an FTP host name to a provider profile and derives the verification policy from it: whether
 * the LIST reply can be trusted and whether a strict visibility probe is needed after an upload.
 * Detect matches substrings against a fixed list, and FromConfig combines detection with the
 * listing check into a ProviderContext.
 */
using System;

namespace GalsaTra
{
    // Provider profile detection from the FTP host name:
    //   - STANDARD: most FTP servers, LIST is reliable.
    //   - ARUBA: Aruba hosting. LIST is treated as unreliable and a strict
    //     visibility probe is required after an upload.
    //   - UNKNOWN: no host configured.
    public enum ProviderProfile
    {
        Standard,
        Aruba,
        Unknown
    }

    public class ProviderContext
    {
        public ProviderProfile Profile;
        public bool Stor226WithoutProbe;       // current cycle only, recalculated per cycle
        public bool ListingWeakSuspected;       // set when the profile's LIST is not reliable
        /// <summary>
        /// Standard and any value not named in the switch both map to "standard".
        /// </summary>
        public string ProfileLabel()
        {
            switch (Profile)
            {
                case ProviderProfile.Aruba:   return "aruba";
                case ProviderProfile.Unknown: return "unknown";
                default:                      return "standard";
            }
        }
    }

    public static class ProviderProfileDetector
    {
        // Detection logic: substring match on the trimmed, lowercased host.
        private static readonly string[] ArubaHostSubstrings = new string[]
        {
            ".aruba.it",
            ".arubabusiness.it",
            "ftp.aruba",
            "ftp.megadv.it",
            "files.private-host.example"
        };

        // Detect the provider profile from the FTP server hostname.
        // Empty host -> Unknown; a host matching the list -> Aruba; any other host -> Standard.
        public static ProviderProfile Detect(string host)
        {
            if (string.IsNullOrEmpty(host)) return ProviderProfile.Unknown;
            // Trimming first lets a host with surrounding spaces still match, and the search also
            // ignores case. Example: "ftp.aruba.it" contains "ftp.aruba" and returns Aruba, while
            // "ftp.example.com" returns Standard.
            string lower = host.Trim().ToLowerInvariant();
            foreach (var sub in ArubaHostSubstrings)
            {
                if (lower.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0) return ProviderProfile.Aruba;
            }
            return ProviderProfile.Standard;
        }

        // Returns true if the provider's LIST can be trusted.
        public static bool IsListingReliable(ProviderProfile p)
        {
            // Only Aruba is untrusted; Standard and Unknown both count as reliable.
            switch (p)
            {
                case ProviderProfile.Aruba:
                    return false;
                default:
                    return true;
            }
        }

        // Returns true if the 226 reply to STOR alone is enough to consider an upload
        // persisted. Always false: every provider still runs the visibility probe.
        public static bool Is226SufficientAlone(ProviderProfile p)
        {
            // The profile is not consulted, so the answer is the same for every provider.
            return false;
        }

        // Returns true if the provider requires a strict visibility probe after a
        // 226 reply. Today only Aruba.
        public static bool RequiresStrictProbe(ProviderProfile p)
        {
            switch (p) { case ProviderProfile.Aruba: return true; default: return false; }
        }

        // Builds a context from the FTP host config.
        public static ProviderContext FromConfig(SC cfg)
        {
            var ctx = new ProviderContext();
            // With no config, the context keeps its field defaults and no detection runs.
            if (cfg == null) return ctx;
            ctx.Profile = Detect(cfg.Ho);
            // ListingWeakSuspected mirrors IsListingReliable, so it is true exactly for the Aruba
            // profile; Stor226WithoutProbe is left unset here.
            ctx.ListingWeakSuspected = !IsListingReliable(ctx.Profile);
            return ctx;
        }
    }
}
