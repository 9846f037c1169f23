// Replacement for Katana's Microsoft.Owin.Hosting.WebApp (with Microsoft.Owin.Host.HttpListener):
// runs the startup's Configuration on an AppBuilder and serves the built pipeline on
// System.Net.HttpListener until the returned object is disposed.
using System;
using System.Reflection;
using Microsoft.Owin.Builder;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            object startup = Activator.CreateInstance(typeof(TStartup), true);
            MethodInfo configuration = typeof(TStartup).GetMethod("Configuration", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IAppBuilder) }, null)
                ?? throw new MissingMethodException(typeof(TStartup).FullName, "Configuration");
            return Start(url, app =>
            {
                try
                {
                    configuration.Invoke(startup, new object[] { app });
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            });
        }

        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var builder = new AppBuilder();
            builder.Properties["host.Addresses"] = url;
            startup(builder);
            var app = (Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>)builder.Build(typeof(Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>));
            return new OwinHttpListener(url, app);
        }
    }
}
