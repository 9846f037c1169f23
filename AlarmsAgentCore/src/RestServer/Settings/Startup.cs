/*
 * Builds the OWIN pipeline for the REST server. A Ninject kernel, loaded from this assembly and
 * from a module given the Controller, serves as the Web API dependency resolver and as the source
 * of FluentValidation validators. Attribute routes, a model-state filter, enum names in JSON and
 * Swagger are configured on one HttpConfiguration, which runs behind the logging middleware.
 */
using FluentValidation;
using FluentValidation.WebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Ninject;
using Owin;
using Swashbuckle.Application;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Web.Http;
using AlarmsAgent.Core.RestServer.Validators;

namespace AlarmsAgent.Core.RestServer.Settings
{
    class Startup
    {
        private Controller _manager;

        public Startup(Controller manager)
        {
            _manager = manager;
                        
        }

        public void Configuration(IAppBuilder appBuilder)
        {
            var config = new HttpConfiguration();

            var kernel = CreateKernel();
            kernel.Load(new NinjectAppModule(_manager));
            // Web API asks this resolver for controllers and their constructor arguments.
            config.DependencyResolver = new NinjectResolver(kernel);
            
            // Configure Web API for self-host. 
            config.MapHttpAttributeRoutes();

            config.Filters.Add(new ValidateModelStateAttribute());
            // Enums such as EAlarams are written by name, e.g. "EventViewer" rather than 0.
            config.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new StringEnumConverter());

            config.EnableSwagger(c =>
            {                
                c.SingleApiVersion("v1", "AlarmsAgent");
                // For an assembly named X.dll this looks for X.xml beside it. Swagger simply runs
                // without XML comments when that file is absent.
                var path = System.IO.Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, "xml");
                if (System.IO.File.Exists(path))
                {
                    c.IncludeXmlComments( path);
                }
            })
            .EnableSwaggerUi(c =>
            {
                
            });
                                  
                        
            // The validator factory set below looks these bindings up in the same kernel.
            RegisterFluentValidators(kernel);
            
            FluentValidationModelValidatorProvider.Configure(config, configAction =>
            {
                configAction.ValidatorFactory = new NinjectValidatorFactory(kernel);
            });

            // OWIN runs middleware in registration order, so LoggingMiddleware sees each request
            // before Web API does.
            appBuilder.Use(typeof(LoggingMiddleware));
            appBuilder.UseWebApi(config);

            config.Formatters.JsonFormatter.SerializerSettings.TypeNameHandling = TypeNameHandling.None;
        }

        private static IKernel CreateKernel()
        {
            var kernel = new StandardKernel();
            kernel.Load(Assembly.GetExecutingAssembly());
            return kernel;
        }

        private static void RegisterFluentValidators(IKernel kernel)
        {
            AssemblyScanner
                .FindValidatorsInAssembly(Assembly.GetExecutingAssembly())
                .ForEach(result => kernel.Bind(result.InterfaceType).To(result.ValidatorType));
        }
    }
}
