using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using RevProxy.Controller.Realtime;
using RevProxy.Models;

namespace RevProxy.Controller.Services
{
    /// <summary>
    /// SignalR-backed hint transport. The design has one generation stream for the whole
    /// config store, so every connected client gets the per-store generation hint.
    /// </summary>
    public sealed class SignalRHintTransport : IHintTransport
    {
        private readonly IHubContext<ConfigNotificationsHub> _hubContext;

        /// <summary>
        /// The hub context is a singleton-safe handle, so this transport can send from background
        /// services outside any hub call.
        /// </summary>
        public SignalRHintTransport(IHubContext<ConfigNotificationsHub> hubContext)
        {
            _hubContext = hubContext;
        }

        public Task SendAsync(NotificationHintModel hint, CancellationToken cancellationToken)
        {
            // The method name "configHint" is the wire contract; clients subscribe by this exact
            // string, so renaming it silently stops delivery.
            return _hubContext.Clients.All.SendAsync("configHint", hint, cancellationToken);
        }
    }
}
