// Stand-in for ServiceStack v3's service side: the Service base class, HttpError, the error DTO
// helpers, the validation plug-in (ValidationFeature, RegisterValidators) and credentials auth.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Reflection;
using Funq;
using ServiceStack.FluentValidation;
using ServiceStack.FluentValidation.Results;
using ServiceStack.OrmLite;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.Auth;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.WebHost.Endpoints;
using ServiceStack.ServiceInterface;

namespace ServiceStack.Common.Web
{
    /// <summary>An exception that becomes an HTTP reply with its status code.</summary>
    public class HttpError : Exception
    {
        public HttpError(HttpStatusCode statusCode, string errorMessage) : base(errorMessage)
        {
            StatusCode = statusCode;
            ErrorCode = statusCode.ToString();
        }

        public HttpError(HttpStatusCode statusCode, Exception innerException)
            : this(innerException.Message, innerException)
        {
            StatusCode = statusCode;
        }

        public HttpError(string message, Exception innerException) : base(message, innerException)
        {
            StatusCode = HttpStatusCode.InternalServerError;
            ErrorCode = innerException != null ? innerException.GetType().Name : GetType().Name;
        }

        public HttpStatusCode StatusCode { get; set; }
        public int Status { get { return (int)StatusCode; } }
        public string ErrorCode { get; set; }
        /// <summary>The body written for this error; an ErrorResponse when null.</summary>
        public object Response { get; set; }
    }

    public class ErrorResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
    }
}

namespace ServiceStack.ServiceInterface.ServiceModel
{
    public static class ResponseStatusExtensions
    {
        public static ResponseStatus ToResponseStatus(this Exception exception)
        {
            var httpError = exception as Common.Web.HttpError;
            var errorCode = httpError != null ? httpError.ErrorCode : exception.GetType().Name;
            var status = new ResponseStatus(errorCode, exception.Message) { Errors = new List<ResponseError>() };
            var validation = exception as ValidationException;
            if (validation != null)
                status.Errors.AddRange(validation.Errors.Select(e => new ResponseError { ErrorCode = e.ErrorCode, FieldName = e.PropertyName, Message = e.ErrorMessage }));
            return status;
        }
    }
}

namespace ServiceStack.ServiceInterface
{
    using ServiceStack.Common.Web;

    public static class DtoUtils
    {
        public static string GetRequestErrorBody(object request)
        {
            return request == null ? "" : "[" + request.GetType().Name + ": " + Newtonsoft.Json.JsonConvert.SerializeObject(request) + "]\n";
        }

        /// <summary>The HttpError written for an exception: its status code (400 for argument errors, else 500) and ResponseStatus.</summary>
        public static object CreateErrorResponse(object request, Exception ex, ResponseStatus responseStatus)
        {
            var status = ex is HttpError h ? h.StatusCode
                : ex is ArgumentException || ex is NotSupportedException || ex is InvalidCastException ? HttpStatusCode.BadRequest
                : ex is NotImplementedException ? HttpStatusCode.MethodNotAllowed
                : ex is UnauthorizedAccessException ? HttpStatusCode.Unauthorized
                : HttpStatusCode.InternalServerError;
            return new HttpError(ex.Message, ex) { StatusCode = status, ErrorCode = responseStatus.ErrorCode, Response = new ErrorResponse { ResponseStatus = responseStatus } };
        }
    }

    /// <summary>Base of the REST services: one instance per request, with its context and a DB connection opened on first use.</summary>
    public abstract class Service : IServiceBase, IDisposable
    {
        IDbConnection db;

        public IRequestContext RequestContext { get; set; }
        internal Container Container { get; set; }

        public IHttpRequest Request { get { return RequestContext.Get<IHttpRequest>(); } }
        public IHttpResponse Response { get { return RequestContext.Get<IHttpResponse>(); } }

        public virtual IDbConnection Db
        {
            get { return db ?? (db = TryResolve<IDbConnectionFactory>().OpenDbConnection()); }
        }

        public virtual T TryResolve<T>()
        {
            return Container == null ? default(T) : Container.TryResolve<T>();
        }

        public virtual T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        public virtual void Dispose()
        {
            if (db != null) db.Dispose();
        }
    }

    /// <summary>Registers /auth/{provider}: a POST with UserName and Password signs in through the matching provider.</summary>
    public class AuthFeature : IPlugin
    {
        internal static readonly Dictionary<string, IAuthSession> Sessions = new Dictionary<string, IAuthSession>();

        public AuthFeature(Func<IAuthSession> sessionFactory, IAuthProvider[] authProviders, string htmlRedirect = null)
        {
            SessionFactory = sessionFactory;
            AuthProviders = authProviders;
            HtmlRedirect = htmlRedirect;
        }

        public Func<IAuthSession> SessionFactory { get; private set; }
        public IAuthProvider[] AuthProviders { get; private set; }
        public string HtmlRedirect { get; set; }

        public void Register(IAppHost appHost)
        {
            appHost.Container.Register(this);
            appHost.RegisterService(typeof(AuthService));
        }
    }
}

namespace ServiceStack.ServiceInterface.Auth
{
    using ServiceStack.Common.Web;

    [Route("/auth/{provider}")]
    public class Auth
    {
        public string provider { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class AuthResponse
    {
        public string SessionId { get; set; }
        public string UserName { get; set; }
    }

    public class AuthService : Service
    {
        public object Post(Auth request)
        {
            var feature = Resolve<AuthFeature>();
            var provider = feature.AuthProviders.FirstOrDefault(p => string.Equals(p.Provider, request.provider, StringComparison.OrdinalIgnoreCase));
            if (provider == null)
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("No configuration was added for OAuth provider '" + request.provider + "'"));
            return provider.Authenticate(this, feature.SessionFactory(), request);
        }
    }

    public interface IAuthSession
    {
        string Id { get; set; }
        string UserAuthName { get; set; }
        bool IsAuthenticated { get; set; }
    }

    public interface IOAuthTokens { }

    public class AuthUserSession : IAuthSession
    {
        public string Id { get; set; }
        public string UserAuthName { get; set; }
        public bool IsAuthenticated { get; set; }
    }

    public interface IAuthProvider
    {
        string Provider { get; }
        object Authenticate(IServiceBase authService, IAuthSession session, Auth request);
    }

    public class CredentialsAuthProvider : IAuthProvider
    {
        public CredentialsAuthProvider()
        {
            SessionExpiry = TimeSpan.FromDays(14);
        }

        public string Provider { get { return "credentials"; } }
        public TimeSpan? SessionExpiry { get; set; }

        /// <summary>
        /// Always false in this stub, so every sign-in fails unless a subclass overrides it;
        /// ServiceStack's version checks the user name and password against the registered user
        /// auth repository.
        /// </summary>
        public virtual bool TryAuthenticate(IServiceBase authService, string userName, string password)
        {
            return false;
        }

        public virtual void OnAuthenticated(IServiceBase authService, IAuthSession session, IOAuthTokens tokens, Dictionary<string, string> authInfo)
        {
            authService.SaveSession(session, SessionExpiry);
        }

        public object Authenticate(IServiceBase authService, IAuthSession session, Auth request)
        {
            if (!TryAuthenticate(authService, request.UserName, request.Password))
                throw new HttpError(HttpStatusCode.Unauthorized, new UnauthorizedAccessException("Invalid UserName or Password"));
            session.Id = Guid.NewGuid().ToString("N");
            session.UserAuthName = request.UserName;
            session.IsAuthenticated = true;
            OnAuthenticated(authService, session, null, new Dictionary<string, string>());
            authService.RequestContext.Get<IHttpResponse>().AddHeader("Set-Cookie", "ss-id=" + session.Id + "; path=/; HttpOnly");
            return new AuthResponse { SessionId = session.Id, UserName = request.UserName };
        }
    }

    public static class AuthSessionExtensions
    {
        public static void SaveSession(this IServiceBase service, IAuthSession session, TimeSpan? expiresIn = null)
        {
            // Keeps the session in a static in-memory dictionary keyed by its Id and ignores
            // expiresIn; ServiceStack writes it to the registered cache client with that expiry.
            lock (AuthFeature.Sessions) AuthFeature.Sessions[session.Id] = session;
        }
    }
}

namespace ServiceStack.ServiceInterface.Validation
{
    /// <summary>Validates each request with the IValidator registered for its type before the service runs.</summary>
    public class ValidationFeature : IPlugin
    {
        public Func<ValidationResult, object, object> ErrorResponseFilter { get; set; }

        public void Register(IAppHost appHost)
        {
            if (!appHost.RequestFilters.Contains(Validate))
                appHost.RequestFilters.Add(Validate);
        }

        void Validate(IHttpRequest req, IHttpResponse res, object requestDto)
        {
            var validator = EndpointHost.AppHost.Container.TryResolve(typeof(IValidator<>).MakeGenericType(requestDto.GetType())) as IValidator;
            if (validator == null) return;
            var result = validator.ValidateRequest(requestDto, req.HttpMethod);
            if (result.IsValid) return;
            var ex = new ValidationException(result.Errors);
            var errorResponse = DtoUtils.CreateErrorResponse(requestDto, ex, ex.ToResponseStatus());
            if (ErrorResponseFilter != null)
                errorResponse = ErrorResponseFilter(result, errorResponse);
            // Throws the error for the host to write, whereas ServiceStack's validation filter
            // writes the error response to res itself and ends the request.
            throw errorResponse as Exception ?? ex;
        }
    }

    public static class ValidationContainerExtensions
    {
        /// <summary>Registers every validator class of the assemblies under IValidator of its request type.</summary>
        public static void RegisterValidators(this Container container, params Assembly[] assemblies)
        {
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition))
                foreach (var iface in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidator<>)))
                {
                    var validatorType = type;
                    // Each validator is built with Activator.CreateInstance, so it needs a
                    // parameterless constructor and gets nothing injected; ServiceStack registers
                    // validators auto-wired in the container.
                    container.Register(iface, c => Activator.CreateInstance(validatorType));
                }
        }
    }
}
