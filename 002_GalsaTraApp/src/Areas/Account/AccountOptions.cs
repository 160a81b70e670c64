/*
 * A plain bag of public option fields that the Account page reads. ForApp fills the fields with
 * platform-backed options, and ForSample fills the same fields without the platform behind them.
 */
using GalsaTra.App.Services.Harvest;

namespace GalsaTra.App.Areas.Account
{
    /// <summary>
    /// The options the shell configures on the Account page.
    /// </summary>
    public sealed class AccountOptions
    {
        public OpenAtLoginOption OpenAtLogin;   // the local preference and the platform's idea, the one click that reconciles them
        /// <summary>
        /// Stays null in both factories wherever DockIconOption.Supported is false.
        /// </summary>
        public DockIconOption DockIcon;          // Supported only: the other platforms have no Dock to show
        public WorkloadDiagnosticsOption WorkloadDiagnostics;
        public MarkdownHarvestOption MarkdownHarvest;
        /// <summary>
        /// A delegate that gives the status line when it is called. ForSample never sets it, so
        /// there it stays null.
        /// </summary>
        public System.Func<string> MarkdownHarvestStatus;        // the status line of the Markdown harvest
        public HarvestSharingService HarvestSharing;            // the harvest sharing service

        /// <summary>The app's configuration, backed by the platform.</summary>
        public static AccountOptions ForApp() => new AccountOptions
        {
            OpenAtLogin = new OpenAtLoginOption(),
            DockIcon = DockIconOption.Supported ? DockIconOption.ForApp() : null,
            WorkloadDiagnostics = WorkloadDiagnosticsOption.ForApp(),
            MarkdownHarvest = MarkdownHarvestOption.ForApp(),
            MarkdownHarvestStatus = GalsaTra.App.Services.Harvest.HarvestService.StatusLine,
            HarvestSharing = HarvestSharingService.ForApp()
        };

        /// <summary>
        /// The same configuration without the platform behind it, for samples.
        /// </summary>
        public static AccountOptions ForSample() => new AccountOptions
        {
            OpenAtLogin = new OpenAtLoginOption(UnsupportedLoginItem.Instance),   // always unsupported here
            DockIcon = DockIconOption.Supported ? new DockIconOption(null) : null,
            WorkloadDiagnostics = new WorkloadDiagnosticsOption(null),
            MarkdownHarvest = new MarkdownHarvestOption(null),
            HarvestSharing = HarvestSharingService.ForSample()
        };
    }
}
