// Replacement for Katana's Microsoft.Owin.Builder.AppBuilder: collects the middleware given to
// Use and chains it into one OWIN AppFunc. Accepted forms: an OwinMiddleware type, a type taking
// the next AppFunc in its constructor with Invoke(environment), an object with
// Initialize(next, ...) and Invoke(environment), and a Func<AppFunc, AppFunc>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Builder
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public class AppBuilder : IAppBuilder
    {
        private readonly List<Tuple<object, object[]>> _middleware = new List<Tuple<object, object[]>>();

        public AppBuilder() : this(new Dictionary<string, object>()) { }

        private AppBuilder(IDictionary<string, object> properties)
        {
            Properties = properties;
        }

        public IDictionary<string, object> Properties { get; }

        public IAppBuilder Use(object middleware, params object[] args)
        {
            _middleware.Add(Tuple.Create(middleware ?? throw new ArgumentNullException(nameof(middleware)), args ?? new object[0]));
            return this;
        }

        public IAppBuilder New() => new AppBuilder(Properties);

        public object Build(Type returnType)
        {
            AppFunc app = env =>
            {
                env["owin.ResponseStatusCode"] = 404;
                return Task.FromResult(0);
            };
            for (int i = _middleware.Count - 1; i >= 0; i--)
            {
                app = Wrap(_middleware[i].Item1, _middleware[i].Item2, app);
            }
            return app;
        }

        private static AppFunc Wrap(object middleware, object[] args, AppFunc next)
        {
            if (middleware is Func<AppFunc, AppFunc> factory)
            {
                return factory(next);
            }

            Type type = middleware as Type;
            if (type != null && typeof(OwinMiddleware).IsAssignableFrom(type))
            {
                var owinMiddleware = (OwinMiddleware)Activator.CreateInstance(type, new object[] { new NextMiddleware(next) }.Concat(args).ToArray());
                return env => owinMiddleware.Invoke(new OwinContext(env));
            }

            object instance = middleware;
            if (type != null)
            {
                instance = Activator.CreateInstance(type, new object[] { next }.Concat(args).ToArray());
            }
            else
            {
                MethodInfo initialize = instance.GetType().GetMethod("Initialize");
                if (initialize == null)
                {
                    throw new NotSupportedException("Unsupported middleware: " + instance.GetType());
                }
                initialize.Invoke(instance, new object[] { next }.Concat(args).ToArray());
            }
            MethodInfo invoke = instance.GetType().GetMethod("Invoke", new[] { typeof(IDictionary<string, object>) });
            return env => (Task)invoke.Invoke(instance, new object[] { env });
        }

        /// <summary>Hands an OwinMiddleware's Next call on to the following AppFunc.</summary>
        private class NextMiddleware : OwinMiddleware
        {
            private readonly AppFunc _next;

            public NextMiddleware(AppFunc next) : base(null)
            {
                _next = next;
            }

            public override Task Invoke(IOwinContext context) => _next(context.Environment);
        }
    }
}
