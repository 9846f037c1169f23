/*
 * Response for calls with no payload, holding only the ServiceStack error status.
 */
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.ServiceModel.Operations
{
    public class EmptyAnswer : IHasResponseStatus, INoChangeDb
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }
        #endregion
    }
}
