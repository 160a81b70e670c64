/*
 * Plain holder of dialog texts; all fields default to empty except Cancel, and Danger defaults to
 * false.
 */
namespace GalsaTra.App.Areas.Projects
{
    // Texts of a confirmation question; Danger marks a destructive choice.
    public sealed class ExistsQuestion
    {
        public bool Danger;
        public string Title = "";
        public string Body = "";
        public string Ok = "";
        public string Cancel = "Cancel";
    }
}
