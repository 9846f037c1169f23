/*
 * Declares the ServiceStack request and response shapes for the prompt endpoints. Each request
 * class pairs a route and HTTP verb with the properties the framework binds from path, query or
 * body, and its IReturn or IReturnVoid marker tells typed clients what comes back. Reads go by
 * language, by id or by an optional id list. Writes go as single text prompts, as batches of
 * TablePrompt rows or as file uploads, and deletes take an id list from the body or from the path.
 * The classes hold data only.
 */
using System;
using System.Collections.Generic;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Common.Web;
using System.ComponentModel.DataAnnotations;

namespace Ivr.ServiceModel.Operations
{

    /// <summary>
    /// Merges a prompt row's fields with metadata about its file into one object. The file fields
    /// are nullable, so they can stay null when no file details are set, for example on a prompt
    /// that only has Text.
    /// </summary>
    public class PromptAndFileInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PType Type { get; set; }
        public string Text { get; set; }
        public string Language { get; set; }
        public PromptData Data { get; set; }

        public string FullName { get; set; }
        public DateTime? CreationTime { get; set; }
        public DateTime? LastWriteTime { get; set; }
        public long? Length { get; set; }
    }

    /// <summary>
    /// Non-nullable counterpart of the file fields above: an unset instance reads as
    /// DateTime.MinValue and 0 rather than null.
    /// </summary>
    public class MyFileInfo
    {
        public string FullName { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Length { get; set; }
    }

    // /prompts/root
    [Route("/prompts/root", "GET", Summary = "Get prompt directory path")]
    public class GetPromptPath : IReturn<GetPromptPathResponse>
    {
    }
    
    // /prompts/language/{Language}
    [Route("/prompts/language/{Language}", "GET", Summary = "Get prompts by language")]
    public class GetPromptsByLang : IReturn<GetPromptsResponse>
    {
        /// <summary>
        /// Bound from the {Language} path segment, so GET /prompts/language/en sets it to "en".
        /// </summary>
        public string Language { get; set; }
    }

    // /prompts/Id/{Id}
    [Route("/prompts/Id/{Id}", "GET", Summary = "Get prompt by Id")]
    public class GetPromptById : IReturn<GetPromptsResponse>
    {
        public long Id { get; set; }
    }

    /// <summary>
    /// Inherits the members of PageOperation alongside the optional IdList.
    /// </summary>
    [Route("/prompts", "GET", Summary = "Get all prompts. Optional parameter: IdList")]
    public class GetPrompts  : PageOperation, IReturn<GetPromptsResponse>
    {
        public List<long> IdList { get; set; }
    }

    // /prompts/distinctNames
    [Route("/prompts/distinctNames", "GET", Summary = "Get distinct names")]
    public class GetDistinctNames : IReturn<GetDistinctNamesResponse> { }

    /// <summary>
    /// This POST and the PUT below share the path /prompts/uploadFile and differ only by verb.
    /// Neither carries the file content as a property, only Name, Language and Description.
    /// </summary>
    [Route("/prompts/uploadFile", "POST", Summary = "POST Uploads prompt file and adds row to TablePrompt in db ")]
    public class CreatePromptFile : IReturn<PostSingleTextOrFileResponse>
    {
        public string Name { get; set; }
        public string Language { get; set; }
        public string Description { get; set; }
    }

    [Route("/prompts/uploadFile", "PUT", Summary = "PUT replace file in disk")]
    public class UpdatePromptFile : IReturnVoid
    {
        public string Name { get; set; }
        public string Language { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Creating a single prompt returns PostPrompTextResponse, whereas the batch create at
    /// /prompts/text returns PostSingleTextOrFileResponse.
    /// </summary>
    [Route("/prompts/text/single", "POST", Summary = "POST create one text prompt")]
    public class CreateSinglePromptText : IReturn<PostPrompTextResponse>
    {
        public string Name { get; set; }
        public string Language { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// The prompt is addressed by Id alone; Name and Language are not part of this request, so only
    /// Text and Description are sent for change.
    /// </summary>
    [Route("/prompts/text/single", "PUT", Summary = "PUT update one text prompt")]
    public class UpdateSinglePromptText : IReturnVoid
    {
        public long Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }

    [Route("/prompts/text", "POST", Summary = "POST create text prompts")]
    public class CreatePromptText : IReturn<PostSingleTextOrFileResponse>
    {
        public List<TablePrompt> Prompts { get; set; }
    }

    [Route("/prompts/text", "PUT", Summary = "PUT update text prompts")]
    public class UpdatePromptText : IReturnVoid
    {
        public List<TablePrompt> Prompts { get; set; }
    }

    /// <summary>
    /// Same body shape as UpdatePromptText but a separate path, so batches of file-backed rows go
    /// to /prompts/file.
    /// </summary>
    [Route("/prompts/file", "PUT", Summary = "PUT update file prompts in db")]
    public class UpdatePromptFileDb : IReturnVoid
    {
        public List<TablePrompt> Prompts { get; set; }
    }

    [Route("/prompts", "DELETE", Summary = "Delete multiple prompts by IdList")]
    public class DeletePromptsViaBody: IReturnVoid
    {
        public List<long> IdList { get; set; }
    }

    /// <summary>
    /// ServiceStack fills IdList from a comma-separated path segment, so DELETE /prompts/4,9 gives
    /// [4, 9]. DeletePromptsViaBody reads the same list from the request body instead.
    /// </summary>
    [Route("/prompts/{IdList}", "DELETE", Summary = "Delete multiple prompts by IdList")]
    public class DeletePromptsViaUrl: IReturnVoid
    {
        public List<long> IdList { get; set; }
    }

    /// <summary>
    /// Both segments are part of the route. The declared reply is ServiceStack's HttpResult, which
    /// wraps raw content with its own headers rather than a DTO.
    /// </summary>
    [Route("/prompts/downloadFile/{Name}/{Language}", "GET", Summary = "Download prompt file")]
    public class DownloadPromptFile : IReturn<HttpResult>
    {
        public string Name { get; set; }
        public string Language { get; set; }
    }

    /// <summary>
    /// Declares EmptyAnswer as its reply rather than IReturnVoid, so typed clients still expect a
    /// response body.
    /// </summary>
    [Route("/prompts/text2speech", "PUT", Summary = "Creates text 2 speech file")]
    public class CreateText2SpeechFile : IReturn<EmptyAnswer>
    {
        public string Text { get; set; }
        public string Path { get; set; }
        public string Language { get; set; }
    }
}
