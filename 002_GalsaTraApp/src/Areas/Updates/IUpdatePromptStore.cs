/*
 * Declares where the update prompt keeps its state, its flags and its clock.
 */
namespace GalsaTra.App.Areas.Updates;

public interface IUpdatePromptStore
{
    /// <summary>
    /// Load and Save work on a whole State at a time.
    /// </summary>
    UpdatePromptPolicy.State Load();
    void Save(UpdatePromptPolicy.State state);
    bool PromptVisible { get; set; }
    bool PostponedInSession { get; set; }
    System.DateTime UtcNow { get; }

}
