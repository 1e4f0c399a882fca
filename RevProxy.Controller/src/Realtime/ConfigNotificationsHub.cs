using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace RevProxy.Controller.Realtime;

/// <summary>
/// Proxy workers listen here for "configHint" messages; the hub itself takes no calls.
/// </summary>
[Authorize(Policy = "RevProxy.Worker")]
public sealed class ConfigNotificationsHub : Hub
{
}
