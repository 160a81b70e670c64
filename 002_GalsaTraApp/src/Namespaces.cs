/*
 * Namespaces that the app's files name in using lines but that hold no types any more. Declaring
 * them empty keeps those using lines legal without touching each file.
 */
namespace GalsaTra.Core { }
namespace GalsaTra.Core.Auth { }
namespace GalsaTra.Core.Compat { }
namespace GalsaTra.Core.Config { }
namespace GalsaTra.Core.Feedback { }
namespace GalsaTra.Core.Mcp { }
namespace GalsaTra.Core.McpBridge { }
namespace GalsaTra.Core.Networking { }
namespace GalsaTra.Core.OTA { }
namespace GalsaTra.Core.Ota { }
namespace GalsaTra.Core.Session { }
namespace GalsaTra.Core.Settings { }
namespace GalsaTra.App.Areas.Devices { }
namespace GalsaTra.App.Areas.Onboarding { }
namespace GalsaTra.App.Builders { }
namespace GalsaTra.App.Services.Agent { }
namespace GalsaTra.App.Services.DeviceIdentity { }
namespace GalsaTra.App.Services.Secrets { }
