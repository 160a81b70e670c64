/*
 * Names the four outcomes of loading the app core, with NotLoaded as the zero default.
 */
namespace GalsaTra.App;

public enum CoreBootStatus
{
    NotLoaded = 0,
    Loaded = 1,
    SecondInstance = 2,
    Failed = 3,
}
