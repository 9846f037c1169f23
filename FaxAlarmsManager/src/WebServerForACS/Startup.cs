/*
 * Builds the self-hosted web server. An Autofac container holds the API controllers, the single
 * AuthUsersManager and the validators from this assembly's modules. The Web API configuration adds
 * JSON enum-as-string output, a global authorize filter, model validation filters, exception
 * logging and Swagger. The OWIN pipeline is assembled in a fixed order: Autofac scope, OAuth token
 * issuing and bearer authentication, impersonation, Autofac Web API, request logging, and then Web
 * API itself.
 */
using Autofac;
using Autofac.Integration.WebApi;
using FluentValidation.WebApi;
using FaxAlarmsManager.WebServerForACS.Authentication;
using Microsoft.Owin;
using Microsoft.Owin.Security.OAuth;
using NLog;
using Owin;
using Swashbuckle.Application;
using System.IO;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dependencies;
using System.Web.Http.ExceptionHandling;
using FaxAlarmsManager.WebServerForACS.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;






namespace FaxAlarmsManager.WebServerForACS
{
    /// <summary>
    /// Configure the web server
    /// </summary>
    class Startup
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public void Configuration(IAppBuilder appBuilder)
        {
            ContainerBuilder builder = new ContainerBuilder();
            HttpConfiguration httpConfig = ConfigureWebApi();
            // Controllers are registered before Build, since the container cannot be changed once
            // built.
            builder.RegisterApiControllers(Assembly.GetExecutingAssembly());

            AuthUsersManager authUsersManager = AuthUsersManager.Instance;
            // The same AuthUsersManager instance goes to the container and to ConfigureAuth, so
            // tokens issued and impersonation lookups share one store of users.
            builder.Register(c => authUsersManager).SingleInstance();

            // RegisterAssemblyModules loads every Autofac module in this assembly, including the
            // one that registers FluentValidation validators.
            builder.RegisterAssemblyModules(Assembly.GetExecutingAssembly());

            IContainer container = builder.Build();

            httpConfig.DependencyResolver = new AutofacWebApiDependencyResolver(container);

            // Model validation gets its validators from the container through
            // AutofacFluentValidationFactory, so it must be configured after Build.
            FluentValidationModelValidatorProvider.Configure(httpConfig, configAction =>
            {
                configAction.ValidatorFactory = new AutofacFluentValidationFactory(container);
            });

            // Order matters. Authentication and impersonation come before Web API, and
            // LoggingMiddleware sits after impersonation, so both its logging and the Web API call
            // run as the impersonated user.
            appBuilder.UseAutofacMiddleware(container);
            ConfigureAuth(appBuilder, authUsersManager);
            appBuilder.UseAutofacWebApi(httpConfig);
            appBuilder.Use(typeof(LoggingMiddleware));
            appBuilder.UseWebApi(httpConfig);
        }

        private HttpConfiguration ConfigureWebApi()
        {
            HttpConfiguration config = new HttpConfiguration();

            // Where to look for controllers
            config.MapHttpAttributeRoutes();

            // Enums are written as their names rather than numbers, and properties with null
            // values are left out of JSON responses.
            config.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new StringEnumConverter());
            config.Formatters.JsonFormatter.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;

            // Because this filter is global, every action requires an authenticated user unless it
            // is marked AllowAnonymous.
            config.Filters.Add(new AuthorizeAttribute());
            
            // Services.Add appends this logger to any exception loggers already registered rather
            // than replacing them.
            config.Services.Add(typeof(IExceptionLogger), new NlogExceptionLogger());
            
            config.Filters.Add(new ValidateModelAttribute());
            config.Filters.Add(new CheckModelForNullAttribute());

            // The API is described as version "v1". XML documentation comments are included only
            // when an .xml file with the executable's name sits next to it.
            config.EnableSwagger(c =>
            {
                c.SingleApiVersion("v1", "FaxAlarmsManager API");
                c.OperationFilter<SwaggerAddAuthorizationParameterFilter>();
                string exeXmlFile = System.IO.Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, "xml");
                if (File.Exists(exeXmlFile))
                {
                    c.IncludeXmlComments(exeXmlFile);
                }
            })
            .EnableSwaggerUi(c =>
            {
                c.DisableValidator();
            });


            return config;
        }

        /// <summary>
        /// Issues tokens at "/api/oauth-token" through WindowsAuthOauthServerProvider and accepts
        /// them as bearer tokens on later requests. Impersonation is added after bearer
        /// authentication, so the request user is already set when it runs.
        /// </summary>
        private void ConfigureAuth(IAppBuilder app, AuthUsersManager authUserManager)
        {
            // Configure the application for OAuth based flow
            OAuthAuthorizationServerOptions OAuthServerOptions = new OAuthAuthorizationServerOptions
            {
                TokenEndpointPath = new PathString("/api/oauth-token"),
                Provider = new WindowsAuthOauthServerProvider(authUserManager),
                RefreshTokenProvider = new RefreshTokenProvider(), // If isn't supplied then the reresh token isn't supported
                AllowInsecureHttp = true // Remove this in production!!
            };

            // The warning appears in the log each time the server starts with AllowInsecureHttp
            // enabled.
            if (OAuthServerOptions.AllowInsecureHttp)
            {
                log.Warn("AllowInsecureHttp is set!");
            }

            // Token Generation
            app.UseOAuthAuthorizationServer(OAuthServerOptions);

            // Use OAuth for token authentication...
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());

            ImpersonationMiddleware middleware = new ImpersonationMiddleware(authUserManager);
            app.Use(middleware);
        }
    }
}
