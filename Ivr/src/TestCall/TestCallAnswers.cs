/*
 * Answer types for the test-call service. ResponseStatus, through IHasResponseStatus, lets
 * ServiceStack report errors in the same response shape.
 */
using System;
using System.Collections.Generic;
using ServiceStack.ServiceInterface.ServiceModel;
using Ivr.Common;

namespace Ivr.TestCall
{
    class GetTestCallDetailsAnswer : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public TestCallResult Result { get; set; }
    }

    class GetAllTestCallsLimitedDetailsAnswer : IHasResponseStatus
    {
        public GetAllTestCallsLimitedDetailsAnswer()
        {
            // Created up front so the service can Add entries and an empty result serializes as an
            // empty list.
            Result = new List<TestCallLimitedData>();
        }

        public ResponseStatus ResponseStatus { get; set; }
        public List<TestCallLimitedData> Result { get; set; }
        
    }

    class TestCallLimitedData
    {
        public string SessionId { get; set; }
        public bool IsFinished { get; set; }
        /// <summary>
        /// Nullable so that a test without a finish time can still be sent.
        /// </summary>
        public DateTime? FinishTime { get; set; }
        public string CallDestination { get; set; }
        public string CallerSipUri { get; set; }
        public string CallerTelUri { get; set; }
    }
}
