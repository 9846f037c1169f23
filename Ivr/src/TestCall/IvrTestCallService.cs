/*
 * Web service for IVR test calls. It starts one test call at a time through TestCallTrigger, and
 * it lists or looks up results held in the Application's TestCallResultCollection. Starting a call
 * blocks the request until the session id arrives or the trigger times out. Every handler logs
 * failures and rethrows them as HTTP 400 with the cause as inner exception.
 */
using ServiceStack.ServiceInterface;
using System;
using Ivr.Common;
using NLog;
using System.Threading;

namespace Ivr.TestCall
{
    class IvrTestCallService : Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// setting test call, single test call can be run at a time, return once the session id of the test is received
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public EstablishTestCallAnswer Post(EstablishTestCall request)
        {
            try
            {

                // Atomically sets IvrTestCallHandler.IsTestRunning from 0 to 1 and returns the old
                // value, so a nonzero result means another test already holds the flag. For
                // example, with two concurrent posts the first sees 0 and sets 1, and the second
                // sees 1 and is rejected.
                if (Interlocked.CompareExchange(ref IvrTestCallHandler.IsTestRunning, value: 1, comparand: 0) != 0)
                {
                    var error = "Test call already running, can't run more than 1 tests in parallel";
                    log.Warn(error);
                    // The rejection goes through the catch below, so the caller gets a 400
                    // wrapping this message.
                    throw new Exception(error);
                }

                var application = TryResolve<Application>();
                var answer = new EstablishTestCallAnswer();

                //run the test call first and wait until get sessionID back
                var testCallTrigger = new TestCallTrigger(application, request.IvrSipUri, request.ImpersonateUserSipUri, request.ImpersonateUserTelUri, request.ImpersonateUserDisplayName, request.DtmfString);
                // Start blocks until the handler reports a session id or the one-minute timer
                // fires. The timer case, and a failed start task, end in an exception.
                var sessionId = testCallTrigger.Start();
                answer.SessionId = sessionId;
                return answer;

            }
            catch (Exception e)
            {
                const string error = "error in  Service - EstablishTestCall";
                log.WarnException(error, e);
                throw new ServiceStack.Common.Web.HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(error, e));
            }
        }

        public GetAllTestCallsLimitedDetailsAnswer Get(GetAllTestCallsLimitedDetails request)
        {
            try
            {

                var answer = new GetAllTestCallsLimitedDetailsAnswer();
                // Each entry is cast with as to TestCallResult and reduced to summary fields,
                // leaving full details to GetTestCallDetails.
                var tests = TryResolve<Application>().TestCallResultCollection.GetAllTests();

                // A null collection gives an empty Result list, since the answer's constructor
                // already created it.
                if (tests != null)
                {
                    foreach (var t in tests)
                    {
                        var test = t as TestCallResult;
                        if (t != null)
                        {
                            var limitedData = new TestCallLimitedData()
                            {
                                FinishTime = test.FinishTime,
                                IsFinished = test.IsFinal,
                                SessionId = test.SessionId,
                                CallDestination = test.CallDestination,
                                CallerSipUri = test.CallerSipUri,
                                CallerTelUri = test.CallerTelUri
                            };
                            answer.Result.Add(limitedData);
                        }
                    }
                }
                return answer;

            }
            catch (Exception e)
            {
                const string error = "error in GetAllTestCallsLimitedDetails";
                log.WarnException(error, e);
                throw new ServiceStack.Common.Web.HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(error, e));
            }
        }

        public GetTestCallDetailsAnswer Get(GetTestCallDetails request)
        {
            try
            {
                var answer = new GetTestCallDetailsAnswer();
                TestCallResult testAnswer;

                var appication = TryResolve<Application>();
                // Looks up the SessionId taken from the route. An unknown id is logged and becomes
                // a 400 rather than an empty answer.
                if (appication.TestCallResultCollection.TryGetTestCallResult(request.SessionId, out testAnswer))
                {
                    answer.Result = testAnswer;
                    return answer;
                }
                else
                {
                    var error = string.Format("no answer for sesionId '{0}'", request.SessionId);
                    log.Warn(error);
                    throw new Exception(error);
                }
            }
            catch (Exception e)
            {
                const string error = "error in GetTestCallDetails";
                log.WarnException(error, e);
                throw new ServiceStack.Common.Web.HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(error, e));
            }
        }
    }
}
