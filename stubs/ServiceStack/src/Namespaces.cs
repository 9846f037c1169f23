// ServiceStack v3 namespaces that the IVR sources import but take no member from: each holds only a marker,
// so that the using directives resolve.
namespace ServiceStack.Common.Utils { internal static class NamespaceMarker { } }
namespace ServiceStack.Common.Extensions { internal static class NamespaceMarker { } }
namespace ServiceStack.ServiceModel { internal static class NamespaceMarker { } }
namespace ServiceStack.Configuration { internal static class NamespaceMarker { } }
namespace ServiceStack.Logging { internal static class NamespaceMarker { } }
namespace ServiceStack.Logging.Support.Logging { internal static class NamespaceMarker { } }
namespace ServiceStack.WebHost.Endpoints.Formats { internal static class NamespaceMarker { } }
namespace ServiceStack.ServiceInterface.Formats { internal static class NamespaceMarker { } }
