/*
 * The reasons a wo.v1 record gives for a null value, under the name the samplers use. The values
 * are the contract's own vocabulary, held by Wo.
 */
namespace GalsaTra.App.Services.Workload;

internal static class WoReason
{
    public const string NOT_OBSERVABLE = Wo.NotObservable;
    public const string NOT_APPLICABLE = Wo.NotApplicable;
    public const string NOT_IN_V1 = Wo.NotInV1;
    public const string SAMPLING_GAP = Wo.SamplingGap;
}
