/*
 * Hosts the IVR REST services on a self-hosted ServiceStack HTTP listener and configures
 * validation, credentials login, a SQLite OrmLite connection factory and error handling.
 * StartRestServices runs Init, which calls Configure, and only then starts listening on the URL
 * chosen by GetListeningUrl. StopRestServices stops the listener and then disposes the host.
 * Exceptions inside and outside services become ResponseStatus payloads whose Errors list comes
 * from CreateErrors, and a response filter counts successful writes in ChangeDbCount. The private
 * Init*ToDb methods insert fixed sample rows through the connection factory that Configure
 * registers, so they only work after Init.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Text;
using Funq;
using Microsoft.Win32;
using ServiceStack;
using ServiceStack.Common.Utils;
using ServiceStack.Common.Web;
using ServiceStack.Configuration;
using ServiceStack.OrmLite;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.Auth;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.ServiceInterface.Validation;
using ServiceStack.Text;
using ServiceStack.WebHost.Endpoints;
using ServiceStack.WebHost.Endpoints.Support;
using NLog;

using Ivr.ServiceModel;
using Ivr.ServiceModel.Types;
using Ivr.ServiceModel.Validators;
using Ivr.Common.Config;
using Ivr.ServiceInterface;
using Ivr.ServiceModel.Operations;
using Ivr.Common;
using Ivr.Common.IvrConfig;

namespace Ivr.DbServices
{
    /// <summary>
    /// Self-hosted ServiceStack application whose services are found in the assembly that contains
    /// AgentsService.
    /// </summary>
    public class AppHost : AppHostHttpListenerBase
    {
        /// <summary>
        /// One logger shared by the instance, the static validation filter and the exception
        /// handlers.
        /// </summary>
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Incremented atomically by the response filter for each successful POST, PUT or DELETE
        /// whose response is not INoChangeDb, so other code can see that data has changed.
        /// </summary>
        public static Int32 ChangeDbCount = 0;
        /// <summary>
        /// Raised once as the last step of Configure, after the handlers and filters are in place,
        /// so subscribers can add routes to a fully configured host; nothing happens if no one
        /// subscribed.
        /// </summary>
        public event EventHandler RegisterRoutes;

        //Initializes a new instance of your ServiceStack application, with the specifed name and assembly containing the services
        public AppHost()
            : base("IVR REST Host", new Assembly[] {typeof (AgentsService).Assembly})
        {
            // These JSON settings are process-wide and are set in the constructor, so they already
            // apply when Init runs Configure.
            JsConfig.DateHandler = JsonDateHandler.ISO8601;
            JsConfig.TimeSpanHandler = JsonTimeSpanHandler.StandardFormat;
            // Malformed request values cause a deserialization exception instead of being skipped,
            // and that exception then reaches the exception handlers below.
            JsConfig.ThrowOnDeserializationError = true;
        }

        public override void Configure(Container container)
        {
            // This block registers validation, credentials authentication with the login redirect,
            // the SQLite connection factory built from Context._connectionString, and every
            // validator in the validators assembly; any failure is logged and rethrown so Init
            // fails as well.
            try
            {
                //Register custom validation 
                //See: https://github.com/ServiceStack/ServiceStack/wiki/Validation
                var v = new ValidationFeature()
                {
                    ErrorResponseFilter = ValidationErrorTracker,  //Track Validation Errors with ValidationErrorTracker filter
                };
                // Every validation result passes through ValidationErrorTracker, which throws a
                // 400 HttpError for invalid requests instead of returning the default validation
                // response.
                v.Register(this);
                Plugins.Add(v);

                //Register UserAuth and AuthProviders
                Plugins.Add(new AuthFeature(() => new AuthUserSession(),
                    new IAuthProvider[] 
                    {
                        new CustomCredentialsAuthProvider(), //for credentials auth
                    },
                    "~/login"));                        

                //Register Typed Connection with ServiceStack.OrmLite on Startup
                container.Register<IDbConnectionFactory>(new OrmLiteConnectionFactory(Context._connectionString, SqliteDialect.Provider)); //Sqlite Server

                //Register all validators in Assembly
                container.RegisterValidators(typeof(CreateAgentsValidator).Assembly);

                //FluentValidation.net set to stop after the first rule that fails by default
                ServiceStack.FluentValidation.ValidatorOptions.CascadeMode = ServiceStack.FluentValidation.CascadeMode.StopOnFirstFailure;
            }
            catch (Exception e)
            {
                string msg = "error in AppHost ====> Configure()";
                // StartRestServices catches this exception again and logs it a second time with
                // its own context.
                log.ErrorException(msg, e);
                throw e;
            }            

            // Responses with status 404 are produced by MethodNotFoundHandler instead of the
            // default not-found page.
            SetConfig(new EndpointHostConfig
            {
                CustomHttpHandlers =
                {
                    { System.Net.HttpStatusCode.NotFound, new MethodNotFoundHandler() }
                },
            });

            // Handles exceptions thrown inside a service: it logs the exception, builds a
            // ResponseStatus, and fills Errors with the de-duplicated chain of exception messages.
            this.ServiceExceptionHandler = (httpReq, request, ex) =>
               {
                   log.WarnException("Error occurred in service.", ex);

                   var responseStatus = ex.ToResponseStatus();
                   if (EndpointHost.DebugMode)
                   {
                       // Only in debug mode does the StackTrace field carry the request body
                       // together with the full exception text.
                       responseStatus.StackTrace = DtoUtils.GetRequestErrorBody(request) + ex;
                   }
                   // This replaces whatever field errors ToResponseStatus produced with one entry
                   // for each distinct message in the exception chain.
                   responseStatus.Errors = CreateErrors(ex);

                   // The 'as' cast gives null when CreateErrorResponse returns something other
                   // than an HttpError, and in that case the warning is skipped and null is
                   // returned.
                   var httpError = DtoUtils.CreateErrorResponse(request, ex, responseStatus) as HttpError;
                   if (httpError != null)
                       log.Warn(string.Format("'{0}' : '{1}' :  '{2}'",
                                              httpReq.HttpMethod,
                                              httpReq.AbsoluteUri,
                                              httpError.Status));
                   return httpError;
               };


              // Handles exceptions raised outside a service, such as failures while binding a
              // request. The status is always 400, and an OutsideServiceErrorRsp is written with
              // the serializer for the request's response content type.
              this.ExceptionHandler = (req, res, operationName, ex) =>
              {
                  res.StatusCode = 400;  //Bad Request

                  var uncatchedExceptionErr = new OutsideServiceErrorRsp();
                  // The same ResponseStatus shape as inside services, so clients read both kinds
                  // of errors the same way.
                  var responseStatus = ex.ToResponseStatus();
                  responseStatus.Errors = CreateErrors(ex);
                  uncatchedExceptionErr.ResponseStatus = responseStatus;

                  var contentType = req.ResponseContentType;
                  var rs = EndpointHost.AppHost.ContentTypeFilters.GetResponseSerializer(contentType);
                  // If no serializer is registered for the requested content type, a new exception
                  // is thrown from inside the handler and no body is written.
                  if (rs == null)
                      throw new Exception("Content-Type {0} does not exist".Fmt(contentType));
                  var requestContext = new HttpRequestContext(req, res, uncatchedExceptionErr);
                  rs(requestContext, uncatchedExceptionErr, res);

                  log.WarnException("Error occurred outside the service.", ex);
                  log.Debug(string.Format("'{0}' : '{1}' :  '{2}'",
                      req.HttpMethod,
                      req.AbsoluteUri,
                      res.StatusCode));

                  // Ends the response so nothing later in the pipeline writes to it after the
                  // error body.
                  res.End();
                  return;
              };

            //register to log all service ok + db chanegs responses
            this.ResponseFilters.Add((req, res, dto) =>
            {
                //count number of services that can cause change processes
                if (req.HttpMethod.Equals("post", StringComparison.OrdinalIgnoreCase) ||
                    req.HttpMethod.Equals("put", StringComparison.OrdinalIgnoreCase) ||
                    req.HttpMethod.Equals("delete", StringComparison.OrdinalIgnoreCase))
                {
                    // Only successful writes are counted: a PUT that returns 200 raises the
                    // counter from 5 to 6, while a DELETE that ends in 404, or any response marked
                    // INoChangeDb, leaves it unchanged.
                    if (!(dto is INoChangeDb) && !(dto is Exception) && res.StatusCode < 400)
                    {
                        Interlocked.Increment(ref ChangeDbCount);
                        log.Debug("Updated db change counter to '{0}'", ChangeDbCount);
                    }
                }

                //log all responses
                if (!(dto is Exception))
                    log.Debug(string.Format("'{0}' : '{1}' :  '{2}'",
                                                        req.HttpMethod,
                                                        req.AbsoluteUri,
                                                        res.StatusCode));
            });

            // Raised last, after the config, handlers and filters are set.
            if (RegisterRoutes != null)
                RegisterRoutes(this, EventArgs.Empty);
        }

        /// <summary>
        /// Joins the ErrorMessage of each failure with newlines and logs each failure in serialized
        /// form. It throws a 400 HttpError that wraps an ArgumentException holding the joined text
        /// when the result is invalid, and otherwise returns the result unchanged.
        /// </summary>
        private static object ValidationErrorTracker(ServiceStack.FluentValidation.Results.ValidationResult result, object param)
        {
            StringBuilder error = new StringBuilder();
            int charCounter = 0;
            foreach (var failure in result.Errors)
            {
                string validationFailureMsg = failure.SerializeToString();
                log.Warn("Validation error: '{0}'", validationFailureMsg);
                error.Append(failure.ErrorMessage);
                // charCounter tracks the builder's length so that the trailing newline can be cut
                // afterwards.
                charCounter += failure.ErrorMessage.Length;
                error.Append(Environment.NewLine);
                charCounter += Environment.NewLine.Length;
            }
            // Removes the last newline. For failures "A" and "Bc" with a two-character newline,
            // the counter ends at 1+2+2+2=7, so two characters are removed at index 5, which
            // leaves "A", newline, "Bc".
            error.Remove(charCounter - Environment.NewLine.Length, Environment.NewLine.Length);

            if ((result != null) && (!result.IsValid))
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(error.ToString()));

            return result;
        }

        /// <summary>
        /// Walks from the given exception down its InnerException chain, outermost first, and adds
        /// each message that is not already present. For "Save failed" wrapping "save failed"
        /// wrapping "disk full", the list is "Save failed" and "disk full". A null exception gives
        /// null, not an empty list.
        /// </summary>
        private List<ResponseError> CreateErrors(Exception e)
        {
            List<ResponseError> errors = new List<ResponseError>();
            if (e != null)
            {
                do
                {
                    AddToErrorList(errors, e.Message);
                    e = e.InnerException;
                }
                while (e != null);

                return errors;
            }
            return null;
        }

        private void AddToErrorList(List<ResponseError> errors, string errMsg)
        {
            var error = CreateResponseError(errMsg);
            // Duplicates are dropped after the check, so the first spelling of a repeated message
            // is the one kept.
            if (!CheckIfErrorExists(errors, error))
            {
                errors.Add(error);
            }
        }

        private bool CheckIfErrorExists(List<ResponseError> errors, ResponseError error)
        {
            foreach (var err in errors)
            {
                // The comparison ignores case, so "Not Found" and "not found" count as the same
                // message.
                if (String.Compare(err.Message, error.Message, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            }
            return false;
        }

        private ResponseError CreateResponseError(string errMessage)
        {
            ResponseError error = new ResponseError();
            error.Message = errMessage;
            return error;
        }

        /// <summary>
        /// Joins the messages of the exception chain with commas, outermost first, so an exception
        /// wrapping one inner exception gives "outer,inner"; a null exception gives an empty
        /// string.
        /// </summary>
        private string InnerExceptions(Exception e)
        {
            var res = new StringBuilder("");
            if (e != null)
            {
                res.Append(e.Message);
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                    res.Append(",");
                    res.Append(e.Message);
                }
            }
            return res.ToString();
        }


        /// <summary>
        /// Chooses the URL to listen on. A configured value that differs from the default is used
        /// as it is. Otherwise, if the InstallDir registry value under the shown HKLM key exists
        /// and is not empty, a fixed local URL is used and a warning is logged. In all other cases
        /// the default is returned.
        /// </summary>
        private string GetListeningUrl()
        {
            var endPts = AppConfig.Instance.SystemRestrictedConfig.listeningUrl;
            var defEndPts = (string)AppConfig.Instance.SystemRestrictedConfig.GetDefaultValue("listeningUrl");
            if (endPts != defEndPts) return endPts;  //user has set his endPts

            // Registry.GetValue returns the given default, null here, when the key or value is
            // absent, so the branch below is skipped.
            var path = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Dorbevio\\CceAdmin", "InstallDir", null);
            if (!string.IsNullOrEmpty(path))
            {
                const string newEndPts = "http://localhost:8889/";
                log.Warn("Found CceAdmin installation. Using listeningUrl '{0}' instead of '{1}' to avoid conflicts", newEndPts, defEndPts);
                return newEndPts;
            }
            return defEndPts;
        }

        /// <summary>
        /// Init must come first, because it runs Configure and registers plugins and the connection
        /// factory that the services need. Each failure is logged with the failing step and
        /// rethrown to the caller.
        /// </summary>
        public void StartRestServices()
        {
            //init the application    
            try
            {
                Init();
            }
            catch (Exception e)
            {
                string msg = "error in StartRestServices() ----> Init()";
                log.ErrorException(msg, e);
                throw e;
            }

            //Starts listening for incoming requests on the configured domains
            string listeningUrl = null;
            try
            {

                // The URL is computed inside the try so that the log message names the URL that
                // failed; it stays null if GetListeningUrl itself throws.
                listeningUrl = GetListeningUrl();
                Start(listeningUrl);    //running in http mode with http listner
            }
            catch (Exception e)
            {
                string msg = string.Format("error in StartRestServices() ----> Start({0})", listeningUrl);
                log.ErrorException(msg, e);
                throw e;
            }
        }

        /// <summary>
        /// Stops the listener and then disposes the host. If Stop throws, Dispose is not attempted
        /// and the exception goes to the caller.
        /// </summary>
        public void StopRestServices()
        {
            try
            {
                Stop();

            }
            catch (Exception e)
            {
                string msg = "error in StopRestServices() ----> Stop()";
                log.ErrorException(msg, e);
                throw e;
            }
            try
            {
                Dispose();
            }
            catch (Exception e)
            {
                string msg = "error in StopRestServices() ----> Dispose()";
                log.ErrorException(msg, e);
                throw e;
            }
        }

        public void InitData()
        {
        }

        /// <summary>
        /// Inserts two Group2Queue rows that link queue 1 to group 1 with priority 2 and to group 2
        /// with priority 1. The connection comes from the factory registered in Configure and is
        /// closed by the using block.
        /// </summary>
        private void InitGroups2QueuesToDb()
        {
            using (var db = this.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                List<Group2Queue> agents = new List<Group2Queue>();
                var queue = new Group2Queue { QueueId = 1, GroupId = 1, Priority = 2 };
                var queue1 = new Group2Queue { QueueId = 1, GroupId = 2, Priority = 1 };
                agents.Add(queue);
                agents.Add(queue1);
                db.InsertAll(agents);
            }
        }

        /// <summary>
        /// Inserts six Agent2Group rows that put agents 1 to 3 into both group 1 and group 2 with
        /// priorities 3, 2 and 1, so the ranking is the same in each group.
        /// </summary>
        private void InitAgents2GroupsToDb()
        {
            using (var db = this.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                List<Agent2Group> agents = new List<Agent2Group>();
                var agent = new Agent2Group { AgentId = 1, GroupId = 1, Priority = 3 }; //the agent's priority for this group
                var agent1 = new Agent2Group { AgentId = 2, GroupId = 1, Priority = 2 };
                var agent2 = new Agent2Group { AgentId = 3, GroupId = 1, Priority = 1 };

                var agent11 = new Agent2Group { AgentId = 1, GroupId = 2, Priority = 3 };
                var agent12 = new Agent2Group { AgentId = 2, GroupId = 2, Priority = 2 };
                var agent13 = new Agent2Group { AgentId = 3, GroupId = 2, Priority = 1 };


                agents.Add(agent);
                agents.Add(agent1);
                agents.Add(agent2);
                agents.Add(agent11);
                agents.Add(agent12);
                agents.Add(agent13);

                db.InsertAll(agents);
            }
        }

        /// <summary>
        /// The loop bound is 1, so only one external Agent is inserted, built with index 0 in its
        /// SIP URI, tel URI and display name.
        /// </summary>
        private void InitAgentsToDb()
        {
            using (var db = this.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                List<Agent> agents = new List<Agent>();
                for (int i = 0; i < 1; i++)
                {
                    var agent = new Agent { SipUri = "sip:agent" + i + "@ivr.com", TelUri = "tel:+1234"+i,  DisplayName = "Agent " + i, IsExternal = true};
                    agents.Add(agent);
                }
                db.InsertAll(agents);
            }
        }

        /// <summary>
        /// Inserts 30 groups, named with indexes 0 to 29, all using parallel routing.
        /// </summary>
        private void InitGroupsToDb()
        {
            using (var db = this.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                List<TableGroup> groups = new List<TableGroup>();
                for (int i = 0; i < 30; i++)
                {
                    var group = new TableGroup { Name = "group" + i, Description = "group" + i, RoutingMethod = RoutingMethod.parallel };
                    groups.Add(group);
                }
                db.InsertAll(groups);
            }
        }

        /// <summary>
        /// Inserts 20 queues, named with indexes 0 to 19. Each has the timeout enabled with period
        /// 10, the SipAddress timeout action and timeout queue id 10.
        /// </summary>
        private void InitQueuesToDb()
        {
            using (var db = this.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                List<Queue> queues = new List<Queue>();
                for (int i = 0; i < 20; i++)
                {
                    var group = new Queue { Name = "queue" + i, Description = "queue" + i, QueueData = new QueueData { IsEnabledTimeOutPeriod = true, TimeOutPeriod = 10, TimeOutPeriodAction = EAction.SipAddress, TimeOutQueueId = 10} };
                    queues.Add(group);
                }
                db.InsertAll(queues);
            }
        }

        /// <summary>
        /// Inserts 1000 text prompts that differ only in name and description; all share the same
        /// text and language.
        /// </summary>
        private void InitPromptsToDb()
        {
            using (var db = this.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                List<TablePrompt> prompts = new List<TablePrompt>();
                for (int i = 0; i < 1000; i++)
                {
                    var prompt = new TablePrompt { Name = "Prompt Test" + i, Description = "Prompt Test" + i, Text = "Test Test Test", Type = PType.Text, Language = "ru-ru" };
                    prompts.Add(prompt);
                }
                db.InsertAll(prompts);
            }
        }

        /// <summary>
        /// Inserts 10 user endpoints whose SIP URIs carry the indexes 0 to 9.
        /// </summary>
        private void InitIvrUserEndpoints()
        {
            using (var db = this.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                List<IvrUserEndpoint> endPoints = new List<IvrUserEndpoint>();
                for (int i = 0; i < 10; i++)
                {
                    var endPoint = new IvrUserEndpoint { SipUri = "IvrUserEndpoint" + i + "@test.example" };
                    endPoints.Add(endPoint);
                }
                db.InsertAll(endPoints);
            }
        }

        /// <summary>
        /// Inserts 10 holidays. Each holds one activated HolidaysData entry with the same fixed
        /// start and end dates.
        /// </summary>
        private void InitHolidaysToDb()
        {
            using (var db = this.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                List<Holiday> holidays = new List<Holiday>();
                for (int i = 0; i < 10; i++)
                {
                    var holiday = new Holiday { Name =  "holiday" + i, HolidaysData = new List<HolidaysData>() { new HolidaysData { Description = "holiday" + i, IsActivated = true, Name = "holiday" + i, StartDate=new DateTime(2013, 8, 7), EndDate=new DateTime(2013, 8, 9) } } };
                    holidays.Add(holiday);
                }
                db.InsertAll(holidays);
            }
        }

        /// <summary>
        /// One Interval from 10:10 to 12:10 is wrapped in a single DayWorkHours object. That object
        /// is stored for all seven days, and the one week dictionary is shared by all 10
        /// BuisnessHour objects, so any change to it in memory before the insert would show up in
        /// every row.
        /// </summary>
        private void InitBuisnessHoursToDb()
        {
            using (var db = this.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                List<BuisnessHour> holidays = new List<BuisnessHour>();
                Interval interval = new Interval() { StartHour = 10, StartMinute = 10, EndHour = 12, EndMinute = 10 };
                List<Interval> listOfIntervals = new List<Interval>();
                listOfIntervals.Add(interval);
                DayWorkHours dayIntervals = new DayWorkHours { intervals = listOfIntervals, IsEnabled = true };
                Dictionary<DayOfWeek, DayWorkHours> week=new Dictionary<DayOfWeek,DayWorkHours>();
                for(int i=0;i<7;i++)
                {
                    // Casting 0 to 6 covers every DayOfWeek value from Sunday to Saturday.
                    week[(DayOfWeek)i] = dayIntervals;
                }
                for (int i = 0; i < 10; i++)
                {
                    var holiday = new BuisnessHour
                    {
                        Name = "bu" + i,
                        Description = "bu" + i,
                        BuisnessHourData = new BuisnessHourData()
                        {
                            Week = week
                        }
                    };

                    holidays.Add(holiday);
                }
                db.InsertAll(holidays);
            }
        }

        /// <summary>
        /// Inserts 30 workflows whose QueueId runs from 1 to 30. All of them point to business hour
        /// id 10 and holiday id 10 and use the same prompts and call destinations.
        /// </summary>
        private void InitWorkflowsToDb()
        {
            using (var db = this.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                List<WorkFlow> holidays = new List<WorkFlow>();
                for (int i = 0; i < 30; i++)
                {
                    var holiday = new WorkFlow
                    {
                        Name = "workflow" + i,
                        WorkFlowData = new WorkFlowData
                        {
                            BuisnessHourId = 10,
                            QueueId = i+1,
                            HolidayId = 10,
                            HolidaysPrompt = new Prompts { IsEnabled = true, PromptNames = new List<string>() { "dsdsd" } },
                            InHolidaysDestCall = "sip:user1@test.example",
                            BuisnessHoursPrompt = new Prompts { PromptNames = new List<string>() { "dsds" } },
                            OutOfBuisnessHoursIsVoiceMail = true,
                            OutOfBuisnessHoursDestCall = "voicemail",
                            WelcomePrompt = new Prompts { IsEnabled = true,PromptNames = new List<string>() { "dssds" } },
                            Language = "english"
                        }
                    };
                    holidays.Add(holiday);
                }
                db.InsertAll(holidays);
            }
        }


        /// <summary>
        /// Builds four node configs whose "RgsWorkflowDbId" values are 10 to 13, groups them into
        /// three trees, and inserts three IVRs in one InsertAll. The first has no tree, the second
        /// has tree 2 as its tree and tree 1 as its temporary tree, and the third is enabled with
        /// tree 3. The e_1 dictionary object is shared by nodes in all three trees.
        /// </summary>
        private void InitIvrsToDb()
        {
            using (var db = this.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {

                //node 1
                var e_1 = new Dictionary<string, ConfigValueObject>() 
                 { 
                     { 
                         "RgsWorkflowDbId", 
                         new ConfigValueObject() 
                         { 
                             LongVal = 10
                         } 
                     }
                 };
                //node 2
                var e_2 = new Dictionary<string, ConfigValueObject>() 
                 { 
                     { 
                         "RgsWorkflowDbId", 
                         new ConfigValueObject() 
                         { 
                             LongVal = 11
                         } 
                     }
                 };
                
                //node 3
                var e_3 = new Dictionary<string, ConfigValueObject>() 
                 { 
                     { 
                         "RgsWorkflowDbId", 
                         new ConfigValueObject() 
                         { 
                             LongVal = 12
                         } 
                     }
                 };
                
                //node 4
                var e_4 = new Dictionary<string, ConfigValueObject>() 
                 { 
                     { 
                         "RgsWorkflowDbId", 
                         new ConfigValueObject() 
                         { 
                             LongVal = 13
                         } 
                     }
                 };

                //node ivr 1
                var nodesIvr_1 = new List<IvrNodeConfig>() { 
                        new IvrNodeConfig { 
                            // The second node in this list sets no Action, so it keeps the enum's
                            // default value.
                            Name = "test", 
                            Action = IvrActions.Rgs, 
                            Config = e_1 
                            },
                        new IvrNodeConfig { 
                            Name = "test1", 
                            Config = e_2 
                        }  
                };

                //node ivr 2
                var nodesIvr_2 = new List<IvrNodeConfig>() { 
                        new IvrNodeConfig { 
                            Name = "test", 
                            Action = IvrActions.Rgs, 
                            Config = e_1 
                        },
                        new IvrNodeConfig { 
                            Name = "test1", 
                            Config = e_2
                        }
                };

                //node ivr 3

                var nodesIvr_3 = new List<IvrNodeConfig>() { 
                        new IvrNodeConfig { 
                            // This tree has three nodes, all with the Rgs action; the last two
                            // share the name "test1" but use different configs.
                            Name = "test", 
                            Action = IvrActions.Rgs, 
                            Config = e_3 
                        },
                        new IvrNodeConfig { 
                            Name = "test1", 
                            Action = IvrActions.Rgs,
                            Config = e_4 
                        },
                        new IvrNodeConfig { 
                            Name = "test1", 
                            Action = IvrActions.Rgs,
                            Config = e_1 
                        }
                };

                //ivr1
                var treeConfig_1 = new IvrTreeConfig { IvrNodesConfig = nodesIvr_1 };
                //ivr2
                var treeConfig_2 = new IvrTreeConfig { IvrNodesConfig = nodesIvr_2 };                
                //ivr3
                var treeConfig_3 = new IvrTreeConfig { IvrNodesConfig = nodesIvr_3 };


                // An IvrData with only default values, attached to the second IVR.
                var ivrData_1 = new IvrData();

                //List of ivr's
                List<TableIvr> ivrs = new List<TableIvr>();
                //ivr1
                var ivr_1 = new TableIvr
                {
                    Name = "ivr4",
                    Description = "ivr4"
                };
                //ivr2
                var ivr_2 = new TableIvr
                {
                    Name = "ivr5",
                    Description = "ivr5",
                    IvrTree = treeConfig_2,
                    IvrTreeTemp = treeConfig_1,
                    IvrData = ivrData_1
                };
                //ivr3
                var ivr_3 = new TableIvr
                {
                    Name = "ivr6",
                    IsEnabled = true,
                    Description = "ivr6",
                    IvrTree = treeConfig_3
                };

                ivrs.Add(ivr_1);
                ivrs.Add(ivr_2);
                ivrs.Add(ivr_3);
                // All three IVRs are written in a single InsertAll call on the same connection.
                db.InsertAll(ivrs);
            }
        }
    }




}
