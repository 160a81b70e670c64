/*
 * Declares two classes that carry no data, each with only a parameterless constructor.
 */
namespace GalsaTra
{
        public class SnapshotResult
        {
            public SnapshotResult() { }
        }
    public class UpdateInfo
    {
        public UpdateInfo() { }
    }
}
