using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Owin;

namespace RalleLor.CRIMS.Server
{
  public class Startup
  {
    /// <summary>
    /// Called by WebApp.Start when the OWIN host starts.
    /// </summary>
    public void Configuration(IAppBuilder app)
    {
      // Accepts cross-origin requests from any origin for every route, including the hub.
      app.UseCors(CorsOptions.AllowAll);
      app.MapSignalR("/crims", new HubConfiguration());
            // Caps an incoming WebSocket message at 64 KB for all hubs.
            GlobalHost.Configuration.MaxIncomingWebSocketMessageSize = 64 * 1024;
        }
  }
}
