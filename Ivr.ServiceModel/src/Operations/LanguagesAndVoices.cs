/*
 * DTOs for reading the installed languages, the voices of one language, and an extended language
 * list. Each is served by a GET route and answered with a response that carries ResponseStatus.
 */
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using Ivr.ServiceModel.Types;
using System.Collections.Generic;

namespace Ivr.ServiceModel.Operations
{
    public class GetLanguagesResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public Language Languages { get; set; }

        #endregion
    }
    public class GetVoicesResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public Voice Voices { get; set; }

        #endregion
    }

    public class GetExtendedLanguagesResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        /// <summary>
        /// Entries are looked up by string key, and the download URL is returned alongside them as
        /// a plain string.
        /// </summary>
        public Dictionary<string, LanguageExtended> ExtendedLanguages { get; set; }

        public string DownloadUrl { get; set; }

        #endregion

        #region Constructors

        public GetExtendedLanguagesResponse()
        {
            // Starts with an empty dictionary, so a response with no entries still serializes as
            // an empty object rather than null.
            this.ExtendedLanguages = new Dictionary<string, LanguageExtended>();
        }

        #endregion
    }

    [Route("/languages", "Get", Summary = "Get list of installed languages")]
    public class GetLanguages : IReturn<GetLanguagesResponse>, IReturn
    {
    }
    /// <summary>
    /// The {Language} path segment fills the Language property, which limits the result to that
    /// language's voices.
    /// </summary>
    [Route("/voices/{Language}", "Get", Summary = "Get all installed voices of specific language")]
    public class GetVoices : IReturn<GetVoicesResponse>, IReturn
    {
        public string Language { get; set; }
    }

    [Route("/extendedLanguages", "Get", Summary = "Get list of installed and virtual languages ")]
    public class GetExtendedLanguages : IReturn<GetExtendedLanguagesResponse>, IReturn
    {
    }
}
