/*
 * Provides an in-memory report service whose outcome the harness picks through two public fields.
 * It records each request in LastRequest before deciding the answer. It returns fixed detail rows
 * and a fixed install id, so captures don't depend on the live application state.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Account
{
    // A working IReportService for the sample (Sample.cs): independent of
    // the controller's state, so the captured shapes do not follow a
    // backgrounded or signed-out engine.
    public sealed class SampleReportService : IReportService
    {
        // null = the send goes through; otherwise the failure text, for the
        // harness's refusal captures.
        public string Fail;

        // Holds the send in flight (control captures).
        public bool Never;

        public ReportRequest LastRequest;

        public List<string[]> DetailRows(string pageLabel)
        {
            // Passes fixed values and the given page label to ReportPayload.DetailRows, so the
            // rows differ only by page.
            return ReportPayload.DetailRows(
                "mario.rossi@example.com", "Mario Rossi", "usr_7f3a9c21e4b8",
                "13.2.48.97", "Microsoft Windows NT 10.0.26100.0 64-bit",
                "10.0.0", "100%", pageLabel, 1104);
        }

        public string InstallId()
        {
            return "inst_3c9e1f0a";
        }

        public Task<ReportSendResult> SendAsync(ReportRequest request)
        {
            LastRequest = request;
            // Checked first, so a held send never completes even for a null request, and
            // LastRequest is still recorded.
            if (Never) return new TaskCompletionSource<ReportSendResult>().Task;
            // An empty request fails with NothingToSend before Fail is looked at.
            if (request == null || request.Payload == null)
                return Task.FromResult(
                    ReportSendResult.Failed(ReportTexts.NothingToSend));
            if (Fail != null)
                return Task.FromResult(ReportSendResult.Failed(Fail));
            return Task.FromResult(
                ReportSendResult.Sent("rpt_20261111_0042"));
        }
    }
}
