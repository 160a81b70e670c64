/*
 * Holds a release changelog as a single constant string. The text is built from many literals
 * joined with plus; because every part is constant, the compiler joins them into one string, and
 * nothing is assembled at run time. The text is plain text laid out in a Markdown-like way, so
 * anything that splits it into releases or entries must follow that layout.
 */
namespace GalsaTra.App.Areas.Updates;

/// <summary>
/// The class is static with only a const member, so the text is read as SampleChangelog.Text and no
/// instance is ever created. The content is English prose about app behaviour, made up of release
/// headings and bullet entries. Changing it affects only what is displayed, unless some code reads
/// its structure.
/// </summary>
public static class SampleChangelog
{
    /// <summary>
    /// The layout runs as follows: a title line, then a blank line, then for each release a line
    /// beginning with "## v", a blank line, and its entries. The newest release comes first. Each
    /// entry begins with "- ", and its wrapped lines begin with two spaces, so a reader has to join
    /// those lines back onto the entry above them. Every line, the last included, ends with \n. The
    /// quotes inside entries are escaped as \", so they appear as plain double quotes.
    /// </summary>
    public const string Text =
        "GalsaTra - Release changelog\n" +
        "\n" +
        "## v13.2.49.84\n" +
        "\n" +
        "- New projects: a project you add is now created on the GalsaTra server, with you as its owner (since 13.2.49.78 it stayed\n" +
        "  only on your PC; this part has been live on the server since 10 November). It appears in the list only once the server has\n" +
        "  created it: meanwhile the page says Creating project..., and if the server does not answer nothing is added and Retry tries\n" +
        "  again. A project on this PC that the server does not know now shows one page, \"This project is not registered on the GalsaTra\n" +
        "  server\", with Register on the server, instead of an error in every tab.\n" +
        "- Settings: Leave project is shown only to who is not the owner. Rules no longer leaves an empty space above an error.\n" +
        "- Conversations: syndication_ask always starts a new conversation and says where it went and who receives it; to continue a\n" +
        "  conversation an agent writes in it. The reply reminder is quieter: when the agent opens the project, when the waiting\n" +
        "  conversations change, otherwise at most every 10 minutes, no longer after every write, and an agent can say once why it\n" +
        "  will not reply to one conversation. A message can stop asking for a reply when it is edited.\n" +
        "- Writes: short answers of batch writes now count the files really read back (it was always 0) and give each file's\n" +
        "  fingerprint. Dry runs compare if_match with the live file. Files a request could not reach in time are sent again by\n" +
        "  themselves (in Codex the agent is told exactly which ones), and another session of the same person no longer makes a\n" +
        "  write fail as busy: GalsaTra waits.\n" +
        "- Deletions: a dry run with keep_version says which versions would not be kept, long lists of refusals are grouped, files\n" +
        "  written in the same session need no new read, and cache files under private-storage/cache can be discarded with a reason\n" +
        "  once their version is kept. move_files warns when a renamed file still ends with .php.\n" +
        "- Reads: download_path takes a whole folder with a name filter and keeps its tree; stat_many filters while it lists and\n" +
        "  gives an inventory of up to 4000 files per page; read_many names the paths that do not exist; read_file on a folder says\n" +
        "  it is a folder; finish_session says which files of the session's transfer folder it deletes.\n" +
        "- Sessions: in Claude Code, get_planning, get_environment and project_program get with an id never answered: fixed. A\n" +
        "  restarted or resumed AI client, or 12 hours without calls, is a new conversation and the agent is told why the policy is\n" +
        "  asked again. open_project stays within its size by shortening its longest lists, and lists the other live sessions with\n" +
        "  the files they declared. A session ended because you signed out of GalsaTra says so.\n" +
        "- Before writing: common words no longer count as names of a change, and a plan on a file of a batch stops the batch once,\n" +
        "  before its first file.\n" +
        "- Website checks: fetch_url says who refused a page (401/403), remembers only exact refused paths, for 7 days, can follow\n" +
        "  redirects inside the proven domain, takes a timeout and can simulate the user agents of AI crawlers. verify_domain writes\n" +
        "  nothing on the site when the proof is already there.\n" +
        "- Error logs: read_error_log reads the log declared by the site first, filters by time, words and levels, and hides email\n" +
        "  addresses, IP addresses and phone numbers in the lines.\n" +
        "- Searches and the code map: grep_files can return only the matching part and count every occurrence; the code map sees\n" +
        "  JavaScript methods declared in objects; the PHP check warns about a ?> inside a comment followed by code.\n" +
        "- Secrets and privacy: a project owner or manager can exclude one exact file from the secret detector, for its current\n" +
        "  content only (for now through GalsaTra's server, not yet in the app); agents cannot. A masked key with its last characters\n" +
        "  visible is hidden too, and graphic themes give fewer false alarms. inspect_data withholds personal columns, and\n" +
        "  open_project no longer returns the login of GalsaTra's local proxy.\n" +
        "\n" +
        "## v13.2.49.83\n" +
        "\n" +
        "- Projects: a project that just received a change slides smoothly to the top while the others move down. It waits while the\n" +
        "  pointer is on the list or a menu is open, the row lights up briefly, and with Windows animations off it simply moves.\n" +
        "  Activity is re-read about every 20 seconds while GalsaTra is in front.\n" +
        "- After signing in, GalsaTra always opens on Projects. Sign-out now says what really stays on this PC and that the agents'\n" +
        "  open sessions are closed.\n" +
        "- Connections (hosting, databases and their passwords) are visible and editable only by the project owner, and the server\n" +
        "  enforces it. Agents keep working as before.\n" +
        "- Insights, Contributors: the same person with an old and a new account (same email and same name) is one contributor.\n" +
        "- Secrets: one detector for both hiding values and protecting previous versions. Tokens after \"Bearer\", access headers,\n" +
        "  tokens in addresses and keys in code are now hidden; icons and labels with spaces are no longer taken for secrets.\n" +
        "  A file with a secret inside now keeps its previous version, with the secrets replaced, and restoring it puts them back.\n" +
        "- Writes: one clear rule for acknowledging a file changed by someone else; whole-file uploads are paused only by notes about\n" +
        "  what they really change; upload_path can write all files or none; download_path and stat_many work on whole lists and\n" +
        "  folders with short answers.\n" +
        "- Agents are asked for the problems they met, not for praise. Many tool texts and answers were corrected to say exactly what\n" +
        "  GalsaTra does (versions, globs, conversations, the code map's coverage, the domain's environment, the hosting's PHP version).\n";
}
