/*
 * Defines numeric reason codes for IVR call and ACD outcomes, grouped by thousands: 60000s for
 * normal endings, 61000s for expected failures and 62000s for unexpected failures. Each group
 * opens with a member at its round value that marks the group, and the specific reasons follow one
 * by one above it. Code that classifies a reason can compare it against these group values.
 */
using System.Linq;

namespace Ivr.Helpers
{
    //event id starts from 60000

    public enum IvrReasons
    {
        /// <summary>
        /// Start of the success group; the specific normal endings follow at 60001 and up.
        /// </summary>
        IvrSuccessStart = 60000,

        IvrTerminateNodeTermination = 60001,

        /// <summary>
        /// Base of the expected-failure group, such as the caller hanging up or a missing
        /// concurrent-call license.
        /// </summary>
        IvrExpectedFailures = 61000,

        IvrOrigCallTermination = 61001,

        IvrAgentLoser = 61002,

        IvrOrigCallTermination2 = 61002,

        IvrNoConcurrentCallLicense = 61003,


        /// <summary>
        /// Base of the unexpected-failure group; every specific value up to 62053 falls inside this
        /// range.
        /// </summary>
        IvrUnexpectedFailures = 62000,

        IvrTransferTimeout = 62001,

        IvrCallReceiveError = 62002,

        IvrTreeInitError = 62003,

        IvrFirstNodeRunError = 62004,

        IvrNodeRunError = 62005,

        IvrB2bEstablishFail = 62006,

        IvrB2bStartFail = 62007,

        IvrDependentCallTerminated = 62008,

        IvrCallSessionStartFail = 62009,

        IvrEstablishTimeout = 62010,

        IvrCallToAgentsError = 62011,

        IvrB2bTimeout = 62012,

        IvrAcdExprired = 62013,

        IvrAcdExpriredNullDest = 62014,

        IvrStartingOrTerminating = 62015,

        IvrCallToAgentsCreateError = 62016,

        IvrAcdDequeueError = 62017,

        IvrAcdCallToAgentFail1 = 62018,

        IvrAcdCallFail = 62019,

        IvrAcdCallTransferFail = 62020,

        IvrAcdCallTerminateRequested = 62021,

        IvrAcdCallTimeout2 = 62022,

        IvrCallToAgentsError2 = 62023,

        IvrCallToAgentsError3 = 62024,

        IvrCallToAgentsError4 = 62024,

        IvrQueueTimeoutActionFailed = 62025,

        IvrQueueTimeoutAndTimeoutActionFailed = 62026,

        IvrCallEstablisherStartFail = 62027,

        IvrAcdCallOverflowTransferStart = 62028,

        IvrAcdQueueAddFail = 62029,

        IvrAcdCallOverflowTransfer = 62030,

        IvrAcdCallOverflowOtherQueueStart = 62031,

        IvrAcdExpiredOtherQueueStart = 62032,

        IvrAcdCallOtherQueueRun = 62033,

        IvrAcdExpriredTransfer = 62034,

        IvrAcdExpriredTransferStart = 62035,

        IvrAcdExpriredNotEstablished = 62036,

        IvrAcdExpriredInvalidAction = 62037,

        IvrAcdExpriredOtherQueueError = 62038,

        IvrCallToAgentsSessionTerminated = 62039,

        IvrAcdCallSelfTransferError = 62040,

        IvrAcdOfficeClosed = 62041,

        IvrAcdCallToAgentsFailedBeforeTimeout = 62042,

        IvrTransferCallNotUsed = 62043,

        IvrAcdAgentAllocError = 62044,

        IvrCallToAgentsUnexpectedError = 62045,

        IvrAcdUnexpectedTimeoutHanfleError = 62046,

        IvrQueueTimeout = 62047,

        /// <summary>
        /// The numbering resumes at 62050 after 62047.
        /// </summary>
        IvrInCallTerminated = 62050,

        IvrCallCancelled = 62051,

        IvrAppEndpointInCallNotAllowed = 62052,

        IvrAcdCallTransferFailIgnore = 62053

    }
}
