// Stand-in for the Owin, Microsoft.Owin.Cors and Microsoft.Owin.Hosting packages, which NuGet does not
// serve here: only what the CRIMS server calls. WebApp serves the mapped hubs with HubServer.
using System;
using System.Collections.Generic;
using Microsoft.AspNet.SignalR;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, Microsoft.Owin.Cors.CorsOptions options)
        {
            app.Properties["cors"] = options;
            return app;
        }

        public static IAppBuilder MapSignalR(this IAppBuilder app, string path, HubConfiguration configuration)
        {
            app.Properties["signalr.path"] = path;
            return app;
        }
    }
}

namespace Microsoft.Owin.Cors
{
    /// <summary>
    /// Only AllowAll is known: every origin may call.
    /// </summary>
    public class CorsOptions
    {
        public static CorsOptions AllowAll
        {
            get { return new CorsOptions(); }
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Runs TStartup.Configuration, then serves what it mapped at url until disposed.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            AppBuilder app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { app });
            return new HubServer(url, app.Properties);
        }

        private class AppBuilder : global::Owin.IAppBuilder
        {
            private readonly IDictionary<string, object> properties = new Dictionary<string, object>();

            public IDictionary<string, object> Properties
            {
                get { return properties; }
            }
        }
    }
}
