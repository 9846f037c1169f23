/*
 * Declares the response DTOs for reading InboundSipTrunk2Ivr records, one for a list and one for a
 * single record, each carrying a ResponseStatus.
 */
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using System.Collections.Generic;

namespace Ivr.ServiceModel.Operations
{
	//----------------------------------------------
	// Response classes
	//----------------------------------------------
	public class GetAllInboundSipTrunk2IvrResponse : IHasResponseStatus
	{
		public ResponseStatus ResponseStatus { get; set; }
		public List<InboundSipTrunk2Ivr> InboundSipTrunk2IvrList { get; set; }
		/// <summary>
		/// Starts with an empty list, so a result with no records serializes as an empty array
		/// rather than null.
		/// </summary>
		public GetAllInboundSipTrunk2IvrResponse()
		{
			this.InboundSipTrunk2IvrList = new List<InboundSipTrunk2Ivr>();
		}
	}

	public class GetInboundSipTrunk2IvrResponse : IHasResponseStatus
	{
        public ResponseStatus ResponseStatus { get; set; }
        /// <summary>
        /// Has no initializer, so it is null unless the handler assigns a record.
        /// </summary>
        public InboundSipTrunk2Ivr InboundSipTrunk2Ivr { get; set; }
	}
}
