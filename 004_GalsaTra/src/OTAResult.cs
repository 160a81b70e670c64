/*
 * Declares the four outcomes an update check reports, with UpToDate as the default.
 */
using System.Net.Http.Json;
using System.Text.Json;
namespace GalsaTra;

public enum OTAResult
{
    UpToDate,
    UpdateAvailable,
    UpdateRequired,
    Error
}
