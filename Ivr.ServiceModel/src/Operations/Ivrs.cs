/*
 * Request and response DTOs for managing IVRs: full or limited listing, lookup by id or SIP URI,
 * creation, tree validation, temporary edits, commit, revert, enable toggling and deletion, plus
 * two calls that add or remove a UDP log target. Several routes share one path and differ only in
 * verb; at /ivrs/modify, for example, POST creates an IVR and PUT saves a temporary edit.
 * IvrValidatorAnswer extends ModifyIvrResponse, so a validation result and a commit result share
 * the IsValid, Errors and Exception fields. IvrValidateEventArgs wraps that answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack.ServiceHost;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.ServiceModel.Operations
{
    [Route("/ivrs/AddUdpLogTarget", "POST", Summary = "Add udp log target to Nlog configuration")]
    public class AddUdpLogTarget : IReturn<EmptyAnswer>
    {
        public int Port { get; set; }

        public string Level { get; set; }

        public string Layout { get; set; }
    }

    /// <summary>
    /// The port alone identifies which target to remove.
    /// </summary>
    [Route("/ivrs/RemoveUdpLogTarget", "POST", Summary = "Remove udp log target from Nlog configuration")]
    public class RemoveUdpLogTarget : IReturn<EmptyAnswer>
    {
        public int Port { get; set; }
    }

    /// <summary>
    /// Ties a validation outcome to the IVR being validated. The inherited IsValid, Errors and
    /// Exception describe the result, and the IVR is fixed at construction and exposed read-only.
    /// </summary>
    public class IvrValidatorAnswer : ModifyIvrResponse
    {
        #region Members

        TableIvr _ivr;

        #endregion

        #region Properties

        public TableIvr Ivr
        {
            get
            {
                return _ivr;
            }
        }

        #endregion

        #region Constructors

        public IvrValidatorAnswer(TableIvr ivr)
        {
            _ivr = ivr;
        }

        #endregion

    }
    /// <summary>
    /// Carries the answer that IvrValidateEvent handlers check and fill in.
    /// </summary>
    public class IvrValidateEventArgs : EventArgs
    {
        public IvrValidatorAnswer IvrToValidate { get; set; }
    }

    /// <summary>
    /// Collects the error messages for one node of an IVR tree, identified by its node name and
    /// given a second, friendly name.
    /// </summary>
    public class ErrorDesc
    {
        #region Properties

        public string NodeName { get; set; }
        public string NodeFriendlyName { get; set; }
        public List<string> Errors { get; set; }

        #endregion

        #region Constructors

        public ErrorDesc()
        {
            // Errors starts out empty, so validators can append messages without creating the list
            // first.
            this.Errors = new List<string>();
        }

        #endregion
    }

    public class IvrTreeValidateResponse : IHasResponseStatus, INoChangeDb
    {

        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public IvrValidatorAnswer IvrValidatorAnswer { get; set; }

        #endregion
    }

    public class GetIvrsResponse : IHasResponseStatus
    {

        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public List<TableIvr> Ivrs { get; set; }

        #endregion 

        #region Constructors

        public GetIvrsResponse()
        {
            this.Ivrs = new List<TableIvr>();
        }

        #endregion
    }

    public class GetIvrsLimitedResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public List<IvrWithModifyFlag> Ivrs { get; set; }

        #endregion 

        #region Constructors

        public GetIvrsLimitedResponse()
        {
            this.Ivrs = new List<IvrWithModifyFlag>();
        }

        #endregion
    }

    /// <summary>
    /// Adds a Modified flag to TableIvr. The two copy methods fill this object from a plain
    /// TableIvr, and neither of them touches Modified, so it keeps whatever value it already had.
    /// </summary>
    public class IvrWithModifyFlag : TableIvr
    {
        public bool Modified { get; set; }

        /// <summary>
        /// Copies the same fields as CopyIvrLimited, plus IvrData, IvrTree and IvrTreeTemp.
        /// </summary>
        public void CopyIvr(TableIvr ivr)
        {
            this.Id = ivr.Id;
            this.Name = ivr.Name;
            this.IvrUserEndpointId = ivr.IvrUserEndpointId;
            this.Description = ivr.Description;
            this.IsEnabled = ivr.IsEnabled;
            this.IvrData = ivr.IvrData;
            this.IvrTree = ivr.IvrTree;
            this.IvrTreeTemp = ivr.IvrTreeTemp;
        }

        /// <summary>
        /// Copies only Id, Name, IvrUserEndpointId, Description and IsEnabled. IvrData, IvrTree and
        /// IvrTreeTemp keep whatever this object held before.
        /// </summary>
        public void CopyIvrLimited(TableIvr ivr)
        {
            this.Id = ivr.Id;
            this.Name = ivr.Name;
            this.IvrUserEndpointId = ivr.IvrUserEndpointId;
            this.Description = ivr.Description;
            this.IsEnabled = ivr.IsEnabled;
        }
    }

    public class ModifyIvrResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public bool IsValid { get; set; }

        public List<ErrorDesc> Errors { get; set; }

        public Exception Exception { get; set; }

        #endregion

        #region Constructors

        public ModifyIvrResponse()
        {
            this.Errors = new List<ErrorDesc>();
        }

        #endregion
    }

    public class CreateIvrResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public Int64 Id { get; set; }

        #endregion 
    }

    public class GetIvrResponse : IHasResponseStatus
    {

        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public IvrWithModifyFlag Ivr { get; set; }

        #endregion

    }

    [Route("/ivrs", "GET", Summary = "Get all ivrs")]
    public class GetIvrs : IReturn<GetIvrsResponse>, IReturn
    {
    }

    [Route("/ivrs/limited", "GET", Summary = "Get all ivrs, limited data")]
    public class GetIvrsLimited : IReturn<GetIvrsLimitedResponse>, IReturn
    {
    }

    [Route("/ivrs/id/{Id}", "GET", Summary = "Get a single ivr by Id, include all data")]
    public class GetIvrById : IReturn<GetIvrResponse>, IReturn
    {
        public Int64 Id { get; set; }
    }

    [Route("/ivrs/sipUri/{SipUri}", "GET", Summary = "Get a single ivr by SipUri, include all data")]
    public class GetIvrBySipUri : IReturn<GetIvrResponse>, IReturn
    {
        public string SipUri { get; set; }
    }

    /// <summary>
    /// This shares its path with ModifyIvrTemp, and the verb picks the operation: POST creates a
    /// new IVR and returns its id in CreateIvrResponse.
    /// </summary>
    [Route("/ivrs/modify", "POST", Summary = "Create new ivr")]
    public class CreateIvr : IReturn<CreateIvrResponse>, IReturn
    {
        public TableIvr Ivr { get; set; }
    }

    /// <summary>
    /// Sends only an IvrTreeConfig rather than a whole TableIvr. The result comes back inside
    /// IvrTreeValidateResponse.IvrValidatorAnswer.
    /// </summary>
    [Route("/ivrs/tree/validate", "PUT", Summary = "Validate IvrTree ")]
    public class IvrTreeValidate : IReturn<IvrTreeValidateResponse>, IReturn
    {
        public IvrTreeConfig IvrTree { get; set; }
    }

    [Route("/ivrs/revert", "PUT", Summary = "Ivr revert changes ")]
    public class IvrRevert : IReturnVoid
    {
        public Int64 Id { get; set; }
    }

    /// <summary>
    /// Answers with ModifyIvrResponse, so the caller can receive IsValid along with the per-node
    /// Errors for the committed IVR.
    /// </summary>
    [Route("/ivrs/commit", "PUT", Summary = "Update ivr commited")]
    public class ModifyIvr : IReturn<ModifyIvrResponse>, IReturn
    {
        public TableIvr Ivr { get; set; }
    }

    [Route("/ivrs/modify", "PUT", Summary = "Update ivr temp")]
    public class ModifyIvrTemp : IReturnVoid
    {
        public TableIvr Ivr { get; set; }
    }

    /// <summary>
    /// Selects the IVR by Name rather than by Id.
    /// </summary>
    [Route("/ivrs/isEnable", "PUT", Summary = "Update ivr's IsEnabled property")]
    public class ModifyIvrIsEnabled: IReturnVoid
    {
        public string   Name { get; set; }

        public bool IsEnabled { get; set; }
    }

    [Route("/ivrs", "DELETE", Summary = "Delete multiple ivrs by IdList")]
    public class DeleteIvrsViaBody : IReturnVoid
    {
        public List<Int64> IdList { get; set; }
    }

    /// <summary>
    /// The ids are taken from the path, as in /ivrs/2,5, while DeleteIvrsViaBody above takes the
    /// same list from the request body.
    /// </summary>
    [Route("/ivrs/{IdList}", "DELETE", Summary = "Delete multiple ivrs by IdList")]
    public class DeleteIvrsViaUrl : IReturnVoid
    {
        public List<Int64> IdList { get; set; }
    }
}
