/*
 * Declares ServiceStack DTOs for group records, stored as TableGroup: listing with an optional
 * IdList filter, fetching one by id or by name, and creating, modifying or deleting several at
 * once. The four verbs on /groups select different request classes, and deletion is declared twice
 * so the ids can come either from the body or from the URL.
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
	public class GetAllGroupsResponse : IHasResponseStatus 
	{
		public ResponseStatus ResponseStatus { get; set; }
		public List<TableGroup> Groups { get; set; }
		/// <summary>
		/// Starts Groups as an empty list, so an answer with no groups serializes as an empty array
		/// and the handler can append directly.
		/// </summary>
		public GetAllGroupsResponse () 
		{
			this.Groups = new List<TableGroup>();
		}
	}

	public class GetGroupResponse : IHasResponseStatus 
	{
		/// <summary>
		/// Has no initializer, so it is null unless the handler assigns a group.
		/// </summary>
		public TableGroup Group { get; set; }

		public ResponseStatus ResponseStatus { get; set; }
	}

	//----------------------------------------------
	// Request classes
	//----------------------------------------------
	[Route("/groups", "GET", Summary = "Get all groups. Optional parameter: IdList")]
	public class GetAllGroups : PageOperation, IReturn<GetAllGroupsResponse>
	{
		/// <summary>
		/// Optional filter that is null when not sent; the paging-related members come from the
		/// PageOperation base class.
		/// </summary>
		public List<long> IdList { get; set; }
	}

	[Route("/groups/id/{Id}", "GET", Summary = "Get a single group by Id")]
	public class GetGroupById : IReturn<GetGroupResponse>
	{
		public long Id { get; set; }
	}

	[Route("/groups/name/{Name}", "GET", Summary = "Get a single group by Name")]
	public class GetGroupByName : IReturn<GetGroupResponse>
	{
		public string Name { get; set; }
	}

	[Route("/groups", "POST", Summary = "Create multiple groups")]
	public class CreateGroups : IReturn<CreateResponse>
	{
		/// <summary>
		/// The groups to insert arrive as a list, and the answer is a CreateResponse rather than
		/// the created groups themselves.
		/// </summary>
		public List<TableGroup> Groups { get; set; }
	}

	[Route("/groups", "PUT", Summary = "Modify multiple groups")]
	public class ModifyGroups : IReturnVoid
	{
		public List<TableGroup> Groups { get; set; }
	}

	[Route("/groups", "DELETE", Summary = "Delete multiple groups by IdList")]
	public class DeleteGroupsViaBody : IReturnVoid
	{
		public List<long> IdList { get; set; }
	}

	[Route("/groups/{IdList}", "DELETE", Summary = "Delete multiple groups by IdList")]
	public class DeleteGroupsViaUrl : IReturnVoid
	{
		/// <summary>
		/// Bound from the {IdList} path segment, unlike DeleteGroupsViaBody, which reads the same
		/// list from the body.
		/// </summary>
		public List<long> IdList { get; set; }
	}
}
