// Replacement for Autofac's Web API integration (Autofac.Integration.WebApi with its OWIN parts):
// controller registration, the dependency resolver, and the per-request lifetime scope that the
// OWIN middleware opens and Web API resolves from.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using System.Web.Http.Hosting;
using Autofac.Builder;
using Autofac.Features.Scanning;
using Autofac.Integration.WebApi;

namespace Autofac.Integration.WebApi
{
    public static class RegistrationExtensions
    {
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterApiControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            // This stub registers controllers with the default lifetime. The library's
            // RegisterApiControllers also makes them InstancePerRequest.
            return builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(IHttpController).IsAssignableFrom(t) && !t.IsAbstract && t.Name.EndsWith("Controller", StringComparison.Ordinal));
        }
    }

    public class AutofacWebApiDependencyScope : IDependencyScope
    {
        public AutofacWebApiDependencyScope(ILifetimeScope lifetimeScope)
        {
            LifetimeScope = lifetimeScope;
        }

        public ILifetimeScope LifetimeScope { get; }

        public object GetService(Type serviceType) => LifetimeScope.ResolveOptional(serviceType);

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return ((IEnumerable<object>)LifetimeScope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).ToList();
        }

        public void Dispose() => LifetimeScope.Dispose();
    }

    public class AutofacWebApiDependencyResolver : AutofacWebApiDependencyScope, IDependencyResolver
    {
        internal const string RequestScopeTag = "AutofacWebRequest";

        public AutofacWebApiDependencyResolver(ILifetimeScope container) : base(container) { }

        public IDependencyScope BeginScope() => new AutofacWebApiDependencyScope(LifetimeScope.BeginLifetimeScope(RequestScopeTag));
    }

    /// <summary>Makes Web API resolve from the lifetime scope that UseAutofacMiddleware opened.</summary>
    internal class OwinScopeHandler : DelegatingHandler
    {
        internal const string OwinScopeKey = "autofac:OwinLifetimeScope";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Properties.TryGetValue("MS_OwinEnvironment", out object env)
                && ((IDictionary<string, object>)env).TryGetValue(OwinScopeKey, out object scope))
            {
                request.Properties[HttpPropertyKeys.DependencyScope] = new AutofacWebApiDependencyScope((ILifetimeScope)scope);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class AutofacAppBuilderExtensions
    {
        public static IAppBuilder UseAutofacMiddleware(this IAppBuilder app, Autofac.ILifetimeScope container)
        {
            // This stub only opens a tagged per-request scope and stores it in the environment.
            // The library's UseAutofacMiddleware also runs any OwinMiddleware registered in the
            // container.
            return app.Use(new Func<AppFunc, AppFunc>(next => async env =>
            {
                using (Autofac.ILifetimeScope scope = container.BeginLifetimeScope(AutofacWebApiDependencyResolver.RequestScopeTag))
                {
                    env[OwinScopeHandler.OwinScopeKey] = scope;
                    await next(env);
                }
            }));
        }

        public static IAppBuilder UseAutofacWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            if (!configuration.MessageHandlers.OfType<OwinScopeHandler>().Any())
            {
                configuration.MessageHandlers.Insert(0, new OwinScopeHandler());
            }
            return app;
        }
    }
}
