/*
 * Describes how strongly an upload was verified, as a level plus bytes, hash use, provider and a
 * reason, with helpers that turn the level into decisions and a label.
 */
namespace GalsaTra
{
    // Explicit result of a post-upload verification in place of a plain bool:
    //   1. Bytes verified
    //   2. Whether a content hash was used
    //   3. Provider profile
    //   4. Reason code and detail
    public enum VerifyLevel
    {
        Strengthened,     // hash content + 226 + probe strict
        Standard,         // 226 + probe
        Weak,             // size match only
        Failed            // verify attempted, content not match
    }

    public class VerifyResult
    {
        public VerifyLevel Level;
        public long BytesVerified;
        public bool HashUsed;
        public bool IsCritical;
        public ProviderProfile Provider;
        public bool IsConfirmedEnoughForAligned()
        {
            // Only Strengthened and Standard pass here, so Weak is neither confirmed nor a hard
            // failure.
            return Level == VerifyLevel.Strengthened || Level == VerifyLevel.Standard;
        }
        public bool IsHardFailure()
        {
            return Level == VerifyLevel.Failed;
        }
        public string LevelLabel()
        {
            switch (Level)
            {
                case VerifyLevel.Strengthened: return "strengthened";
                case VerifyLevel.Standard:     return "standard";
                case VerifyLevel.Weak:         return "weak";
                // Failed and any value outside the named levels both get the label "failed".
                default:                       return "failed";
            }
        }
        public string ReasonCode = "";
        public string Detail = "";
        public string TsUtc = "";
    }
}
