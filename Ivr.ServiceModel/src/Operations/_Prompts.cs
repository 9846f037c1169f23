/*
 * Response DTOs for prompt operations: a prompt path, prompt entries with file details, a list of
 * distinct names, and the ids returned after posting text or a file. Each one carries
 * ResponseStatus for errors, and the list properties start empty in their constructors.
 */
using System;
using System.Collections.Generic;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Operations
{
    public class GetPromptPathResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public string PromptPath { get; set; }
        
        #endregion 
    }

    public class GetPromptsResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public List<PromptAndFileInfo> PromptsAndFileInfo { get; set; }

        #endregion

        public GetPromptsResponse()
        {
            PromptsAndFileInfo = new List<PromptAndFileInfo>();
        }

    }

    public class GetDistinctNamesResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        /// <summary>
        /// The lowercase property name is exactly what appears in the serialized response.
        /// </summary>
        public List<string> names { get; set; }

        #endregion

        public GetDistinctNamesResponse()
        {
            names = new List<string>();
        }

    }

    public class PostSingleTextOrFileResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        /// <summary>
        /// The id of the single created row; CreateMohFile also returns this type.
        /// </summary>
        public Int64 Id { get; set; }

        #endregion 
    }

    public class PostPrompTextResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        /// <summary>
        /// Holds several ids, unlike PostSingleTextOrFileResponse, which has a single Id.
        /// </summary>
        public List<Int64> Ids { get; set; }

        #endregion

        #region Constructors

        public PostPrompTextResponse()
        {
            this.Ids = new List<long>();
        }

        #endregion
    }
}
