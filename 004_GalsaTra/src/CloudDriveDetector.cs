/*
 * Decides whether a folder path lies inside a cloud-sync folder and, if so, fills a
 * CloudDriveDetection with the provider, a reason code, the matched root and fixed warning
 * strings. Detect first compares the lowercased path against the OneDrive environment variables.
 * It then falls back to path-segment markers for OneDrive, Dropbox, Google Drive and iCloud, in
 * that order, and returns at the first hit. Each hit goes through ExtractMatchedRoot, which trims
 * the path to a root the user can recognize, and FillWarning, which sets the texts. LogIfDetected
 * wraps Detect for callers that only want a log line and must never see an exception. No state is
 * kept between calls.
 */
using System;

namespace GalsaTra
{
    /// <summary>
    /// Detects a path placed in a cloud-synced folder (OneDrive, Dropbox,
    /// Google Drive, iCloud). The cloud sync engine can move/rename files without
    /// notifying GalsaTra, so a warning is prepared as soon as the path lands
    /// inside a detected cloud folder. OneDrive is checked first through the
    /// generic env vars (OneDrive, OneDriveCommercial, OneDriveConsumer), then
    /// every provider through path markers.
    /// </summary>
    public static class CloudDriveDetector
    {
        /// <summary>
        /// Always returns a fresh CloudDriveDetection, and the first matching rule wins. A path
        /// under an OneDrive environment root that also contains a "\Dropbox\" segment is therefore
        /// reported as OneDrive.
        /// </summary>
        public static CloudDriveDetection Detect(string folderPath)
        {
            var r = new CloudDriveDetection();
            // A null or empty path returns the detection with nothing filled in, exactly like a
            // path outside every cloud folder.
            if (string.IsNullOrEmpty(folderPath)) return r;

            // Normalize: swap forward to back slashes and lowercase for comparison.
            string normalized = folderPath.Replace('/', '\\');
            string lower = normalized.ToLowerInvariant();

            // 1) OneDrive — try GENERIC env vars first (works on userprofile-redirected
            //    machines and when OneDrive is configured to a custom root like D:\).
            string[] envVarNames = new string[] {
                "OneDriveConsumer", "OneDriveCommercial", "OneDrive"
            };
            // Variables are tried in array order. The first one that is set and prefixes the
            // lowercased path decides the result, and its raw value, not the trimmed lowercase
            // form, becomes DetectedRoot.
            foreach (string envVarName in envVarNames)
            {
                try
                {
                    string envVal = Environment.GetEnvironmentVariable(envVarName);
                    if (!string.IsNullOrEmpty(envVal))
                    {
                        // Trailing separators are trimmed so that a value like "D:\OneDrive\"
                        // still prefixes "d:\onedrive\x". A value made only of separators trims to
                        // empty and is skipped by the length check; otherwise StartsWith("") would
                        // match every path.
                        string envValLower = envVal.TrimEnd('\\', '/').ToLowerInvariant();
                        if (envValLower.Length > 0 && lower.StartsWith(envValLower))
                        {
                            r.Provider = CloudDriveProvider.OneDrive;
                            r.ReasonCode = "cloud_drive_onedrive";
                            r.DetectedRoot = envVal;
                            FillWarning(r);
                            return r;
                        }
                    }
                }
                catch { /* env var unavailable — continue with content match */ }
            }

            // 2) Content-based fallback.
            //    Match: "\onedrive\", "\onedrive - ", where the marker is
            //    backslash-prefixed so we never match e.g. "MyOneDriveBackup".
            if (ContainsSegment(lower, "\\onedrive\\") || ContainsSegment(lower, "\\onedrive - "))
            {
                // The second marker catches a root folder named "OneDrive - " followed by a label.
                // Requiring a separator before the name keeps look-alike folder names from
                // matching.
                r.Provider = CloudDriveProvider.OneDrive;
                r.ReasonCode = "cloud_drive_onedrive";
                r.DetectedRoot = ExtractMatchedRoot(normalized, "OneDrive");
                FillWarning(r);
                return r;
            }

            // 3) Dropbox.
            if (ContainsSegment(lower, "\\dropbox\\") || ContainsSegment(lower, "\\dropbox ("))
            {
                // The second marker covers a folder named "Dropbox (" followed by a label, which
                // ExtractMatchedRoot also accepts because it tests that segment with StartsWith.
                r.Provider = CloudDriveProvider.Dropbox;
                r.ReasonCode = "cloud_drive_dropbox";
                r.DetectedRoot = ExtractMatchedRoot(normalized, "Dropbox");
                FillWarning(r);
                return r;
            }

            // 4) Google Drive — three possible labels (modern, legacy, in-folder).
            if (ContainsSegment(lower, "\\google drive\\") ||
                ContainsSegment(lower, "\\googledrive\\") ||
                ContainsSegment(lower, "\\my drive\\"))
            {
                // Any of the three labels triggers the match. The root returned is cut at
                // whichever of those exact names appears first in the path.
                r.Provider = CloudDriveProvider.GoogleDrive;
                r.ReasonCode = "cloud_drive_googledrive";
                r.DetectedRoot = ExtractMatchedRoot(normalized, "Google Drive");
                FillWarning(r);
                return r;
            }

            // 5) iCloud Drive.
            if (ContainsSegment(lower, "\\icloud drive\\") ||
                ContainsSegment(lower, "\\iclouddrive\\"))
            {
                // Both the spaced and unspaced folder names count. ExtractMatchedRoot requires the
                // segment to equal one of them exactly.
                r.Provider = CloudDriveProvider.iCloud;
                r.ReasonCode = "cloud_drive_icloud";
                r.DetectedRoot = ExtractMatchedRoot(normalized, "iCloud");
                FillWarning(r);
                return r;
            }

            // No marker matched, so the detection comes back with no provider, reason or warning
            // set.
            return r;
        }

        // Ordinal containment; the markers carry their own path separators.
        static bool ContainsSegment(string lowerPath, string lowerSubstr)
        {
            // Uses an ordinal comparison on input that is already lowercased, so culture rules
            // never affect matching. The separators built into each marker are what stop
            // partial-name hits.
            return lowerPath.IndexOf(lowerSubstr, StringComparison.Ordinal) >= 0;
        }

        // Extract the leading part of the path up to and including the first
        // segment that looks like a cloud root, so the warning UI can show the
        // user a recognizable cloud root.
        static string ExtractMatchedRoot(string originalPath, string markerHint)
        {
            // Rebuilds the path one segment at a time, so the returned prefix keeps the original
            // casing. Segments starting with "onedrive" or "dropbox" match by prefix, while the
            // Drive and iCloud names must equal the whole segment.
            try
            {
                string[] segments = originalPath.Split('\\');
                string result = "";
                for (int i = 0; i < segments.Length; i++)
                {
                    // The first segment is taken as-is, so a drive letter like "C:" gets no
                    // leading separator.
                    if (i == 0) result = segments[i];
                    else result = result + "\\" + segments[i];
                    // Stop as soon as we hit a folder that "looks like" a cloud root.
                    string low = segments[i].ToLowerInvariant();
                    if (low.StartsWith("onedrive") || low.StartsWith("dropbox") ||
                        low == "google drive" || low == "googledrive" || low == "my drive" ||
                        low == "icloud drive" || low == "iclouddrive")
                    {
                        // For "D:\Dropbox\Proj\f.txt" the loop returns "D:\Dropbox" at the second
                        // segment. If no segment qualifies, the loop ends and the whole path is
                        // returned.
                        return result;
                    }
                }
            }
            catch { }
            // Fallback: return the whole path; better than empty string for copy.
            return originalPath;
        }

        /// <summary>
        /// Title, badge and action are the same for every provider; only WarningText depends on
        /// Provider. This must run after Provider is set, because the switch reads it.
        /// </summary>
        static void FillWarning(CloudDriveDetection d)
        {
            d.WarningTitle = "Local folder on a cloud service";
            d.WarningBadge = "Cloud drive detected";
            d.WarningAction = "Make sure the folder isn't synced elsewhere";

            switch (d.Provider)
            {
                case CloudDriveProvider.OneDrive:
                    d.WarningText = "You selected a folder inside OneDrive. The cloud service can move or rename files without GalsaTra noticing, risking conflicts and ping-pong. Make sure this folder isn't also synced elsewhere.";
                    return;
                case CloudDriveProvider.Dropbox:
                    d.WarningText = "You selected a folder inside Dropbox. The cloud service can move or rename files without GalsaTra noticing, risking conflicts and ping-pong. Make sure this folder isn't also synced elsewhere.";
                    return;
                case CloudDriveProvider.GoogleDrive:
                    d.WarningText = "You selected a folder inside Google Drive. The cloud service can move or rename files without GalsaTra noticing, risking conflicts and ping-pong. Make sure this folder isn't also synced elsewhere.";
                    return;
                case CloudDriveProvider.iCloud:
                    d.WarningText = "You selected a folder inside iCloud Drive. The cloud service can move or rename files without GalsaTra noticing, risking conflicts and ping-pong. Make sure this folder isn't also synced elsewhere.";
                    return;
                default:
                    // Detect sets one of the four providers above before every call, so this text
                    // is not produced by the shown calls.
                    d.WarningText = "You selected a folder inside a cloud service. The service can move or rename files without GalsaTra noticing. Make sure this folder isn't also synced elsewhere.";
                    return;
            }
        }

        // Convenience: log only if cloud drive detected. Idempotent and fail-soft.
        public static void LogIfDetected(string folderPath, string siteLabel)
        {
            // Any exception from Detect or from AppLog.User is swallowed, so a caller is never
            // interrupted by the check. Paths outside cloud folders log nothing, and each detected
            // path writes one line with site, provider, reason and root.
            try
            {
                CloudDriveDetection d = Detect(folderPath);
                if (d.IsDetected)
                {
                    AppLog.User("cloud_drive_detected site=" + siteLabel +
                                " provider=" + d.Provider.ToString() +
                                " reason=" + d.ReasonCode +
                                " root=" + d.DetectedRoot);
                }
            }
            catch { }
        }
    }
}
