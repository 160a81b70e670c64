/*
 * Holds the fixed English texts of the note-sharing section of the Account page. The section has
 * three parts: a code-by-email confirmation step, the notes that agents propose, and the list of
 * people given read access to the user's Markdown files. The texts are const, so the compiler
 * places each literal directly where it is used. Four of them carry a {0} slot that has to be
 * filled before display.
 */
namespace GalsaTra.App.Areas.Account;

public static class HarvestSharingTexts
{
    public const string Title = "Sharing your notes";
    public const string SectionText = "What your agents propose from your Markdown files, and who can read those files.";
    public const string PresenceTitle = "Confirm it's you";
    public const string PresenceOff = "Approving a note or giving access needs a code that GalsaTra sends to the email of your account. It lasts 15 minutes, on this window only.";
    /// <summary>
    /// The {0} slot needs one string.Format argument. If this text is shown raw, the braces appear
    /// to the user.
    /// </summary>
    public const string PresenceSent = "We sent a code to {0}. Type it here.";
    /// <summary>
    /// The text has a {0} slot as well, and it reads as the end of the confirmation period.
    /// </summary>
    public const string PresenceOn = "Confirmed until {0}. You can approve notes and give access.";
    public const string SendCode = "Send code";
    public const string Confirm = "Confirm";
    public const string EndNow = "End now";
    public const string Refresh = "Refresh";
    public const string ProposalsTitle = "Notes your agents propose";
    public const string ProposalsHelp = "An agent can only propose. A note enters the project's memory, where every member and agent of that project reads it, only when you approve it.";
    public const string ProposalsNone = "No note is waiting for you.";
    public const string Approve = "Approve";
    public const string Reject = "Reject";
    public const string ConsentsTitle = "Who can read your Markdown files";
    /// <summary>
    /// The text points the reader to a Support ID on the same page. ReaderWatermark below shows the
    /// expected form of that ID.
    /// </summary>
    public const string ConsentsHelp = "Files that belong to one of your projects, also the ones collected earlier, are copied into that project's memory, where the members of the project and their agents can read them, without asking you. All the other files only you can read, and the people you give access to here. Removing access works at once; it does not change what is in a project. To give access, ask the person for the Support ID on their Account page; yours is above.";
    public const string ConsentsNone = "You have given access to nobody.";
    public const string ReaderWatermark = "Their Support ID (usr_...)";
    public const string GiveAccess = "Give access to all my files";
    public const string RemoveAccess = "Remove access";
    public const string NeedsCode = "First confirm it's you with the code from your email (above).";
    public const string Loading = "Reading...";
    /// <summary>
    /// The {0} slot takes the name of the project whose memory received the note.
    /// </summary>
    public const string Approved = "Approved: the note is now in the memory of {0}.";
    public const string Rejected = "Rejected: the note was not shared.";
    public const string Granted = "Access given. You can remove it at any time.";
    public const string Revoked = "Access removed.";
    public const string Ended = "Confirmation ended.";
    /// <summary>
    /// This is the only member that is a number rather than text: a count of 280 characters.
    /// </summary>
    public const int PreviewChars = 280;
}

/// <summary>Counted nouns of the "your files in the projects" row.</summary>
public static class MyMemoriesTexts
{
    public static string Files(int n) => n == 1 ? "1 file" : n + " files";
    public static string Projects(int n) => n == 1 ? "1 project" : n + " projects";
}
