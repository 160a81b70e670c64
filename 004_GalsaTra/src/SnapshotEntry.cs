/*
 * Declares a class that carries no data, only a parameterless constructor.
 */
namespace GalsaTra
{
    public class SnapshotEntry
    {
        public SnapshotEntry() { }
    }
}
