/*
 * DTOs for MOH entries, each pairing a database row with a file on disk. Listing and lookup return
 * MohAndFileInfo items, uploads create or replace the file, UpdateMohDb rewrites the rows, and
 * deletions come in body and path forms. A created entry's id comes back in
 * PostSingleTextOrFileResponse, the same response the prompt operations use.
 */
using System;
using System.Collections.Generic;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Operations
{
    public class GetMohsResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public List<MohAndFileInfo> MohsAndFileInfo { get; set; }

        #endregion

        public GetMohsResponse()
        {
            MohsAndFileInfo = new List<MohAndFileInfo>();
        }
    }

    /// <summary>
    /// Merges the row fields with file metadata. CreationTime, LastWriteTime and Length are
    /// nullable, so they can stay empty when no file details are set.
    /// </summary>
    public class MohAndFileInfo
    {
        public Int64 Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public MohData Data { get; set; }

        public string FullName { get; set; }

        public DateTime? CreationTime { get; set; }

        public DateTime? LastWriteTime { get; set; }

        public Int64? Length { get; set; }
    }
   

    /// <summary>
    /// Returns the list-shaped GetMohsResponse, so the match has to be read from MohsAndFileInfo.
    /// </summary>
    [Route("/mohs/Id/{Id}", "GET", Summary = "Get moh by Id")]
    public class GetMohById : IReturn<GetMohsResponse>, IReturn
    {

        public Int64 Id { get; set; }
    }

    [Route("/mohs", "GET", Summary = "Get all mohs. Optional parameter: IdList")]
    public class GetMohs : PageOperation, IReturn<GetMohsResponse>, IReturn
    {
        public List<Int64> IdList { get; set; }
    }

    /// <summary>
    /// Declares no IReturn type, so typed clients get no response type from it.
    /// </summary>
    [Route("/mohs/downloadFile/{Name}", "GET", Summary = "Download moh file")]
    public class DownloadMohFile
    {
        public string Name { get; set; }
    }

    [Route("/mohs", "DELETE", Summary = "Delete multiple mohs by IdList")]
    public class DeleteMohsViaBody : IReturnVoid
    {
        public List<Int64> IdList { get; set; }
    }
    [Route("/mohs/{IdList}", "DELETE", Summary = "Delete multiple mohs by IdList")]
    public class DeleteMohsViaUrl : IReturnVoid
    {
        public List<Int64> IdList { get; set; }
    }

    // Uploading a file and create a new MOH in data base. The operation returns the MOH Id
    [Route("/mohs/uploadFile", "POST", Summary = "POST Uploads moh file and adds row to TableMoh in db ")]
    public class CreateMohFile : IReturn<PostSingleTextOrFileResponse>, IReturn
    {
        /// <summary>
        /// Only the name and description are properties here; the file contents are not part of
        /// this DTO and must come with the upload request itself.
        /// </summary>
        public string Name { get; set; }

        public string Description { get; set; }
    }

    [Route("/mohs/uploadFile", "PUT", Summary = "PUT replace moh file in a disk")]
    public class UpdateMohFile : IReturnVoid
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }

    [Route("/mohs", "PUT", Summary = "Update MOHs in db")]
    public class UpdateMohDb : IReturnVoid
    {
        /// <summary>
        /// Takes whole TableMoh rows, unlike the file routes, which take only a name and
        /// description.
        /// </summary>
        public List<TableMoh> Mohs { get; set; }
    }
}
