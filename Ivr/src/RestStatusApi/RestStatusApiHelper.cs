/*
 * Sets up the REST status API at startup. RegisterAndVerify registers every ServiceStack Service
 * subclass in this assembly with the AppHost. It then checks fixed pairs of domain type and DTO
 * type. Each public DTO property must have a same-named public property on the domain type or
 * carry IgnoreMapping, and the first gap throws. DTO static constructors call InitMetadata to
 * build a map from property name to its MetadataAttribute, with a type description filled in.
 */
using Ivr.Acd;
using Ivr.Common.Config;
using Ivr.DbServices;
using Ivr.Platform;
using NLog;
using ServiceStack.ServiceInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Ivr.RestStatusApi
{
    static class RestStatusApiHelper
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public static void RegisterAndVerify(AppHost appHost)
        {

            // Registration happens first, so a mapping failure below throws after the services are
            // already registered.
            RegisterAllServicesInExecutingAssembly(appHost);

            VerifyMapping(typeof(AcdAgent), typeof(AgentStatusDto));
            VerifyMapping(typeof(IvrCallSessionManager), typeof(EndpointCallSessionCountersDto));
            VerifyMapping(typeof(IvrCallSessionManager), typeof(TotalCallSessionCountersDto));
            VerifyMapping(typeof(AvCallReceiveSession), typeof(CallSessionStatusDto));
            VerifyMapping(typeof(AcdQueue), typeof(QueueCountersDto));
            VerifyMapping(typeof(AcdQueue), typeof(TotalQueueCountersDto));
            VerifyMapping(typeof(AcdQueueEntry), typeof(QueueDetailsDto));
        }

        private static void RegisterAllServicesInExecutingAssembly(AppHost appHost)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            int count = 0;
            foreach (var type in thisAssembly.GetTypes())
            {
                // IsSubclassOf matches any depth of inheritance but excludes the Service base
                // itself.
                if (type.IsSubclassOf(typeof(Service)))
                {
                    appHost.RegisterService(type);
                    count++;
                }
            }

            // Finding no services is only logged, so startup continues with no status endpoints.
            if (count == 0)
            {
                log.Error("Failed to find any RestStatusApi to register");
            }
            else
            {
                log.Debug("Registered {0} RestStatusApi services", count);
            }
        }

        private static void VerifyMapping(Type source, Type destination)
        {
            var properties = destination.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo property in properties)
            {
                // Only the property name is matched, case-sensitively; the property types are not
                // compared.
                var prop = source.GetProperty(property.Name);

                if (prop == null && property.GetCustomAttribute(typeof(IgnoreMapping)) == null)
                {
                    var ex = new InvalidOperationException(String.Format(
                        "Cannot map from '{0}' to '{1}' because target property '{2}' has no matching source property",
                        source.Name, destination.Name, property.Name));
                    // The fatal log and the rethrow stop RegisterAndVerify at the first unmapped
                    // property.
                    log.Fatal(ex);
                    throw ex;
                }
            }
        }

        public static Dictionary<string, MetadataAttribute> InitMetadata(Type type)
        {
            Dictionary<string, MetadataAttribute> metadata = new Dictionary<string, MetadataAttribute>();

            foreach (PropertyInfo propInfo in type.GetProperties())
            {
                var attr = Attribute.GetCustomAttribute(propInfo, typeof(MetadataAttribute)) as MetadataAttribute;
                if (attr != null)
                {
                    if (propInfo.PropertyType.IsEnum)
                    {
                        // E.g. an enum with names Idle and Busy gives "Enum:Idle|Busy".
                        attr.SetType("Enum:" + string.Join("|", Enum.GetNames(propInfo.PropertyType)));
                    }
                    else if(propInfo.PropertyType.IsGenericType && propInfo.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        // E.g. an int? property gives "Nullable:Int32".
                        attr.SetType("Nullable:" + Nullable.GetUnderlyingType(propInfo.PropertyType).Name);
                    }
                    else
                    {
                        // Uses the short CLR name, so string gives "String" and a generic such as
                        // IEnumerable<string> gives "IEnumerable`1".
                        attr.SetType(propInfo.PropertyType.Name);
                    }

                    // GetCustomAttribute returns a new attribute instance on each call, so SetType
                    // changes only the copy stored in this map.
                    metadata.Add(propInfo.Name, attr);
                }
            }

            return metadata;
        }
    }
}
