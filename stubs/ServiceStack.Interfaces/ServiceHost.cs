// Stand-in for ServiceStack v3 request DTO pieces (ServiceStack.ServiceHost): [Route] and the IReturn markers.
using System;

namespace ServiceStack.ServiceHost
{
    /// <summary>
    /// A REST path for a request DTO, e.g. "/agents/{Id}", and the verbs it answers ("GET,POST"; null = all).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path) : this(path, null) { }

        public RouteAttribute(string path, string verbs)
        {
            Path = path;
            Verbs = verbs;
        }

        public string Path { get; set; }
        public string Verbs { get; set; }
        public string Summary { get; set; }
    }

    public interface IReturn { }

    public interface IReturn<T> : IReturn { }

    public interface IReturnVoid : IReturn { }
}
