/*
 * Defines the ServiceStack DTOs for reading, creating, modifying and deleting BuisnessHour
 * records, where GET, POST, PUT and DELETE on /buisnessHours each select a different request
 * class. Reads come back in GetAllBuisnessHoursResponse or GetBuisnessHourResponse, creation
 * returns CreateResponse, and the modify and delete requests return no body through IReturnVoid.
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
	public class GetAllBuisnessHoursResponse : IHasResponseStatus 
	{
		public ResponseStatus ResponseStatus { get; set; }
		public List<BuisnessHour> BuisnessHours { get; set; }
		/// <summary>
		/// Starting with an empty list means a response with no matches serializes as an empty
		/// array rather than null, and the handler can add to it without a null check.
		/// </summary>
		public GetAllBuisnessHoursResponse () 
		{
			this.BuisnessHours = new List<BuisnessHour>();
		}
	}

	public class GetBuisnessHourResponse : IHasResponseStatus 
	{
		public ResponseStatus ResponseStatus { get; set; }
		/// <summary>
		/// Has no initializer, so it stays null unless the handler assigns a record.
		/// </summary>
		public BuisnessHour BuisnessHour { get; set; }
	}

	//----------------------------------------------
	// Request classes
	//----------------------------------------------
	[Route("/buisnessHours", "GET", Summary = "Get all BuisnessHours. Optional parameter: IdList")]
	public class GetAllBuisnessHours : PageOperation, IReturn<GetAllBuisnessHoursResponse>
	{
		/// <summary>
		/// Optional filter that is null when not sent; the paging-related members come from the
		/// PageOperation base class.
		/// </summary>
		public List<long> IdList { get; set; }
	}

	[Route("/buisnessHours/id/{Id}", "GET", Summary = "Get a single BuisnessHour by Id")]
	public class GetBuisnessHourById : IReturn<GetBuisnessHourResponse>
	{
		public long Id { get; set; }
	}

	[Route("/buisnessHours/name/{Name}", "GET", Summary = "Get a single BuisnessHour by Name")]
	public class GetBuisnessHourByName : IReturn<GetBuisnessHourResponse>
	{
		public string Name { get; set; }
	}

	[Route("/buisnessHours", "POST", Summary = "Create multiple BuisnessHours")]
	public class CreateBuisnessHours : IReturn<CreateResponse>
	{
		public List<BuisnessHour> BuisnessHours { get; set; }
	}

	[Route("/buisnessHours", "PUT", Summary = "Modify multiple buisnessHours")]
	public class ModifyBuisnessHours : IReturnVoid
	{
		public List<BuisnessHour> BuisnessHours { get; set; }
	}

	[Route("/buisnessHours", "DELETE", Summary = "Delete multiple buisnessHours by IdList")]
	public class DeleteBuisnessHoursViaBody : IReturnVoid
	{
		/// <summary>
		/// Carries the same IdList as DeleteBuisnessHoursViaUrl; this class reads it from the
		/// request body, the other binds it from the {IdList} path segment.
		/// </summary>
		public List<long> IdList { get; set; }
	}

	[Route("/buisnessHours/{IdList}", "DELETE", Summary = "Delete multiple buisnessHours by IdList")]
	public class DeleteBuisnessHoursViaUrl : IReturnVoid
	{
		public List<long> IdList { get; set; }
	}
}
