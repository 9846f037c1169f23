/*
 * Declares ServiceStack DTOs for Holiday records on /holidays, following the same shape as the
 * group and business-hour DTOs. GET lists holidays or fetches one by id or name, POST creates a
 * batch and returns CreateResponse, PUT modifies a batch, and DELETE removes by IdList taken from
 * either the body or the path.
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
	public class GetAllHolidaysResponse : IHasResponseStatus 
	{
		public ResponseStatus ResponseStatus { get; set; }
		public List<Holiday> Holidays { get; set; }
		/// <summary>
		/// Starting with an empty list lets a response with no holidays serialize as an empty array
		/// and lets the handler add without a null check.
		/// </summary>
		public GetAllHolidaysResponse () 
		{
			this.Holidays = new List<Holiday>();
		}
	}

	public class GetHolidayResponse : IHasResponseStatus 
	{
		public ResponseStatus ResponseStatus { get; set; }
		/// <summary>
		/// Has no initializer, so it is null unless the handler assigns a holiday.
		/// </summary>
		public Holiday Holiday { get; set; }
	}



	//----------------------------------------------
	// Request classes
	//----------------------------------------------
	[Route("/holidays", "GET", Summary = "Get all Holidays. Optional parameter: IdList")]
	public class GetAllHolidays : PageOperation, IReturn<GetAllHolidaysResponse>
	{
		/// <summary>
		/// Optional filter that is null when not sent; the paging-related members come from the
		/// PageOperation base class.
		/// </summary>
		public List<long> IdList { get; set; }
	}

	[Route("/holidays/id/{Id}", "GET", Summary = "Get a single Holiday by Id")]
	public class GetHolidayById : IReturn<GetHolidayResponse>
	{
		public long Id { get; set; }
	}

	[Route("/holidays/name/{Name}", "GET", Summary = "Get a single holiday by Name")]
	public class GetHolidayByName : IReturn<GetHolidayResponse>
	{
		public string Name { get; set; }
	}

	[Route("/holidays", "POST", Summary = "Create multiple Holidays")]
	public class CreateHolidays : IReturn<CreateResponse>
	{
		public List<Holiday> Holidays { get; set; }
	}

	[Route("/holidays", "PUT", Summary = "Modify multiple Holidays")]
	public class ModifyHolidays : IReturnVoid
	{
		public List<Holiday> Holidays { get; set; }
	}

	[Route("/holidays", "DELETE", Summary = "Delete multiple Holidays by IdList")]
	public class DeleteHolidaysViaBody : IReturnVoid
	{
		public List<long> IdList { get; set; }
	}

	[Route("/holidays/{IdList}", "DELETE", Summary = "Delete multiple Holidays by IdList")]
	public class DeleteHolidaysViaUrl : IReturnVoid
	{
		/// <summary>
		/// Bound from the {IdList} path segment, while DeleteHolidaysViaBody reads the same list
		/// from the request body.
		/// </summary>
		public List<long> IdList { get; set; }
	}
}
