// Replacement for Swashbuckle.Swagger's document model (Swagger 2.0) and the operation filter
// interface that the applications implement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Description;
using Newtonsoft.Json;

namespace Swashbuckle.Swagger
{
    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }

    public class SwaggerDocument
    {
        public string swagger = "2.0";
        public Info info;
        public string host;
        public string basePath;
        public IList<string> schemes;
        public IDictionary<string, PathItem> paths = new SortedDictionary<string, PathItem>(StringComparer.Ordinal);
        public IDictionary<string, Schema> definitions;
    }

    public class Info
    {
        public string version;
        public string title;
    }

    /// <summary>
    /// Unlike Swashbuckle's PathItem, this one has no head or options operation, so such actions
    /// never appear.
    /// </summary>
    public class PathItem
    {
        public Operation get;
        public Operation put;
        public Operation post;
        public Operation delete;
        public Operation patch;
    }

    public class Operation
    {
        public IList<string> tags;
        public string summary;
        public string operationId;
        public IList<string> consumes;
        public IList<string> produces;
        public IList<Parameter> parameters;
        public IDictionary<string, Response> responses;
        public bool? deprecated;
    }

    public class Parameter
    {
        public string name;
        public string @in;
        public string description;
        public bool? required;
        public string type;
        public string format;
        public Schema schema;
        public object @default;
    }

    public class Response
    {
        public string description;
        public Schema schema;
    }

    public class Schema
    {
        [JsonProperty("$ref")]
        public string @ref;
        public string type;
        public string format;
        public Schema items;
        public IDictionary<string, Schema> properties;
        public Schema additionalProperties;
        public IList<object> @enum;
    }

    public static class ApiDescriptionExtensions
    {
        public static IEnumerable<TAttribute> GetControllerAndActionAttributes<TAttribute>(this ApiDescription apiDescription) where TAttribute : class
        {
            return apiDescription.ActionDescriptor.ControllerDescriptor.GetCustomAttributes<TAttribute>()
                .Concat(apiDescription.ActionDescriptor.GetCustomAttributes<TAttribute>());
        }
    }
}
