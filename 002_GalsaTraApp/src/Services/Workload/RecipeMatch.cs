/*
 * Recipe id, version and unknown-signature hash, defaulting to UNKNOWN and 1.
 */
namespace GalsaTra.App.Services.Workload
{
    internal sealed class RecipeMatch
    {
        public string RecipeId = "UNKNOWN";
        public int RecipeVersion = 1;
        public string UnknownSignatureHash;
    }
}
