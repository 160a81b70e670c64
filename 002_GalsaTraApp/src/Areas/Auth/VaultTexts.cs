/*
 * Turns the result of a vault lookup into a PasswordFieldState plus a VaultAnswer, then gives the
 * texts the password form shows for that state. FromVault tests its flags in a fixed order: reach,
 * then storage, then readability, and only then reveal rights. Cue gives the short caption under
 * the box, Explanation the longer text, and RevealCodePrompt the text asking for the emailed
 * one-time code. Cue and Explanation both use VaultUnreadableText, so the caption and the first
 * sentence of the explanation always match.
 */
using System;

namespace GalsaTra.App.Areas.Auth
{
    /// <summary>
    /// Copy for a project's password field and the state of the GalsaTra vault behind it.
    /// </summary>
    public static class VaultTexts
    {
        /// <summary>
        /// The caption shown when the vault keeps a password it cannot decrypt.
        /// </summary>
        public const string VaultUnreadableText = "The password in the GalsaTra vault cannot be read: type it again";

        /// <summary>Turns the answer read from the server into what the form shows.</summary>
        public static PasswordFieldState FromVault(bool reached, bool stored, bool unreadable, bool canReveal,
                                                   out VaultAnswer answer)
        {
            // Reach is tested first, so an unreachable vault wins over every other flag:
            // reached=false with stored=true still gives VaultUnreachable and Unknown.
            if (!reached)
            {
                answer = VaultAnswer.Unknown;
                return PasswordFieldState.VaultUnreachable;
            }

            if (!stored)
            {
                // No usable password: asking for one is the right answer.
                answer = VaultAnswer.NotStored;
                return PasswordFieldState.NeedsEntry;
            }

            // Only a stored record gets here, so stored=false with unreadable=true gives
            // NeedsEntry. Both branches set NotStored, so only the returned state tells them
            // apart.
            if (unreadable)
            {
                // Kept in the vault, but it cannot be decrypted: typing one replaces it.
                answer = VaultAnswer.NotStored;
                return PasswordFieldState.VaultUnreadable;
            }

            // Reached, stored and readable: canReveal picks only between the two stored states,
            // and the answer is Stored either way. For example, canReveal=false gives
            // ServerManaged.
            answer = VaultAnswer.Stored;
            // A password the user may not reveal is held by the server; the user can still replace it.
            return canReveal ? PasswordFieldState.InVault : PasswordFieldState.ServerManaged;
        }

        /// <summary>The small cue shown under the password box. Empty when the password is in the form itself.</summary>
        public static string Cue(PasswordFieldState f)
        {
            // Any state not listed here, including FromVault's states before it runs, falls to the
            // empty default.
            switch (f)
            {
                case PasswordFieldState.InVault:
                    return "Stored in the GalsaTra vault";
                case PasswordFieldState.ServerManaged:
                    return "Kept by the GalsaTra server";
                case PasswordFieldState.NeedsEntry:
                    return "Password needed: type it again";
                case PasswordFieldState.Checking:
                    return "Checking the GalsaTra vault...";
                case PasswordFieldState.VaultUnreachable:
                    return "Could not check the GalsaTra vault";
                case PasswordFieldState.VaultUnreadable:
                    return VaultUnreadableText;
                default:
                    return "";
            }
        }

        /// <summary>
        /// The longer explanation of the password field's state. Empty for a state that has none.
        /// </summary>
        public static string Explanation(PasswordFieldState f, string what, string error)
        {
            // A null or empty what falls back to "FTP", so Explanation(InVault, null, null) begins
            // "The FTP password of this project...".
            string w = string.IsNullOrEmpty(what) ? "FTP" : what;
            switch (f)
            {
                case PasswordFieldState.InVault:
                    return "The " + w + " password of this project is in your GalsaTra vault, not on this PC. "
                         + "The eye shows it after GalsaTra sends a one-time code to your email.\n\n"
                         + "Leave the field as it is to keep the password in the vault unchanged (server and user must stay the same). "
                         + "Type a new password only if you want to replace it.";

                case PasswordFieldState.ServerManaged:
                    return "The " + w + " password of this project is not on this PC, so there is nothing to show here. "
                         + "The GalsaTra server keeps the project credential and works with it on your behalf. "
                         + "GalsaTra shows a project password only to a project owner, and only one stored by a project owner.\n\n"
                         + "Leave the field empty to keep it unchanged (server and user must stay the same). "
                         + "Type a new password only if you want to replace it.";

                case PasswordFieldState.NeedsEntry:
                    return "GalsaTra has no usable " + w + " password for this project: the vault does not have it, it was revoked or "
                         + "rejected by the hosting, or the copy on this PC cannot be read.\n\n"
                         + "Type the password and save the project: GalsaTra stores it in your GalsaTra vault.";

                case PasswordFieldState.Checking:
                    return "GalsaTra is asking the vault whether it keeps the " + w + " password of this project. "
                         + "Try again in a moment.";

                case PasswordFieldState.VaultUnreachable:
                    // The error is inserted as given, in brackets, and only when it is non-empty.
                    // For example, error "timeout" gives "could not check the vault (timeout),
                    // so...".
                    return "GalsaTra could not check the vault" + (string.IsNullOrEmpty(error) ? "" : " (" + error + ")") + ", so it does not "
                         + "know whether the " + w + " password of this project is there, and it shows nothing.\n\n"
                         + "Leaving the field empty changes nothing: whatever GalsaTra keeps stays as it is "
                         + "(server and user must stay the same). Type the password to replace it. "
                         + "Reopen the project when GalsaTra is online to see it.";

                case PasswordFieldState.VaultUnreadable:
                    // The shared caption has no final period, so one is added before the
                    // explanation goes on.
                    return VaultUnreadableText + ".\n\n"
                         + "The GalsaTra vault keeps a record for the " + w + " password of this project, but it cannot decrypt it: "
                         + "GalsaTra cannot show it, count its characters or work with it.\n\n"
                         + "Type the password and save the project: GalsaTra stores it again in your GalsaTra vault.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Puts together the reveal prompt. sent picks between the new-code sentence and the
        /// still-valid sentence, and an empty maskedTo becomes "your account email". The sentence
        /// about the code and the 10-minute window always follows.
        /// </summary>
        public static string RevealCodePrompt(string what, string maskedTo, bool sent, string note)
        {
            string w = string.IsNullOrEmpty(what) ? "FTP" : what;
            string to = string.IsNullOrEmpty(maskedTo) ? "your account email" : maskedTo;
            string line = (sent
                              ? String.Format("GalsaTra sent a one-time code to {0}.", to)
                              : String.Format("A code sent to {0} a moment ago is still valid.", to))
                        + String.Format(" Type it to show the {0} password on this PC. For 10 minutes after that, " +
                                        "GalsaTra on this PC shows project passwords without asking again.",
                                        w);
            // A non-empty note comes first, with a blank line between it and the prompt.
            return String.IsNullOrEmpty(note) ? line : note + "\n\n" + line;
        }
    }
}
