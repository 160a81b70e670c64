/*
 * Holds every fixed string and string-building method the Report page shows, together with the
 * attachment limits and the accepted image extensions, so the page's checks and its messages read
 * the same values. The methods only concatenate their arguments into fixed sentences.
 * AccountProfile, the cached profile record the account service exposes, is defined in the same
 * file.
 */
using System;
using System.IO;

namespace GalsaTra.App.Areas.Account
{
    // Everything the Report page says, in one place, so a wording
    // correction is here, once.
    public static class ReportTexts
    {
        // ---- the page's fixed wording ---------------------------------------

        public const string Title = "Report";
        /// <summary>
        /// The limit of 5 stated here matches MaxImages and MaxImageCount below; a change to one
        /// needs the others changed too.
        /// </summary>
        public const string Subtitle = "Tell us what happened in GalsaTra, or what you would change. You can attach up to 5 screenshots.";
        public const string Type = "Type";
        public const string Description = "Description";
        public const string Screenshots = "Screenshots (optional)";
        public const string DropHint = "Drag screenshots here (PNG, JPG, GIF)\nor click to choose them";
        public const string ChooseScreenshots = "Choose screenshots";
        public const string Send = "Send report";
        public const string IncludeDetails = "Include technical details";
        public const string ViewDetails = "View included details";
        public const string HideDetails = "Hide included details";
        public const string IncludedHead = "INCLUDED WITH THE REPORT";
        public const string RemoveScreenshot = "Remove screenshot";
        public const string RemoveTip = "Remove this screenshot";

        // The file picker's own title: "Attach", not the generic dialog word.
        public const string AttachTitle = "Attach images";

        // Send's disabled reason.
        public const string WriteDescription = "Write a description";

        /// <summary>
        /// The number in this text is not tied to any constant, so a different minimum must be
        /// changed here by hand.
        /// </summary>
        public const string TooShort = "Description too short (minimum 10 characters)";
        public const string SendingText = "Sending...";

        // Send reached with an empty payload.
        public const string NothingToSend = "Nothing to send";

        public const string MustSignIn = "You must be signed in";
        public const string MaxImages = "Maximum 5 images per report.";

        // ---- the result sheets ----------------------------------------------

        public static string Sent(string id)
        {
            // For example, Sent("rpt_1") gives "Report sent. ID: rpt_1".
            return "Report sent. ID: " + id;
        }

        public const string SentTitle = "Report sent";

        // The result still on the page: the type and the moment it was received.
        public static string SentBody(string typeLabel, string when, string id)
        {
            // The only difference from LastSentBody is the closing invitation to write another
            // report.
            return typeLabel + " received at " + when + ". Report ID: " + id +
                ". You can write another report below.";
        }

        // Left behind after Done, so the report is not lost on the page.
        public static string LastSentBody(string typeLabel, string when, string id)
        {
            return typeLabel + " received at " + when +
                ". Report ID: " + id + ".";
        }

        public const string LastSentTitle = "Last report sent";

        public static string Failed(string err)
        {
            // A null error reads "Send failed: unknown error".
            return "Send failed: " + (err ?? "unknown error");
        }

        // ---- attachment outcomes --------------------------------------------

        // Images only; names the file refused by type.
        public static string ImagesOnly(string file)
        {
            // The file argument is put in as given; the method does no check itself.
            return "Images only (png/jpg/gif/bmp/webp). Discarded: " + file;
        }

        // The size and count limits of the attachments.
        public const long MaxImageBytes = 10L * 1024 * 1024;
        public const int MaxImageCount = 5;

        public static string TooLarge(string file)
        {
            return "File too large (>10MB): " + file;
        }

        public static string CannotRead(string why)
        {
            return "Cannot read: " + why;
        }

        public static string DragDropError(string why)
        {
            return "Drag and drop error: " + why;
        }

        // The picker's filter and the drop's test.
        public static readonly string[] ImageExtensions = new[]
            { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };
    }

    /// <summary>
    /// Fields start as empty strings, not null, so readers can compare and measure them without
    /// null checks.
    /// </summary>
    public sealed class AccountProfile
    {
        public string FirstName = "";
        public string LastName = "";
        public string Email = "";
        public string Phone = "";
        public string UserId = "";
        public string MachineLabel = "";

        public AccountProfile Clone()
        {
            // A shallow member copy. Every field is an immutable string, so the clone can be
            // changed without affecting the original.
            return (AccountProfile)MemberwiseClone();
        }
    }
}
