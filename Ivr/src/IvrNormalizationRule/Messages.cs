/*
 * Request and response types for the two normalization-rule endpoints. ServiceStack binds each
 * route to a request class, and the service answers with a response that carries either the rules
 * or one translation, plus a ResponseStatus for errors.
 */
using ServiceStack.ServiceHost;
using System.Collections.Generic;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using ServiceStack.ServiceInterface.ServiceModel;
using Ivr.Common;

namespace Ivr.IvrNormalizationRule
{
    public class GetAllNormalizationRulesResponse : IHasResponseStatus
    {
        public GetAllNormalizationRulesResponse()
        {
            // The list is created here so the service can Add rules directly and an empty answer
            // still serializes a list.
            NormalizationRules = new List<IvrNormalizationRule>();
        }
        public ResponseStatus ResponseStatus { get; set; }
        public List<IvrNormalizationRule> NormalizationRules { get; set; }
    }

    public class GetTranslationNumberResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public TranslatedNum TranslatedNumber { get; set; }

    }

    public class TranslatedNum
    {
        public string OrigNumber { get; set; }
        public string NormalizedNumber { get; set; }
        /// <summary>
        /// Holds a copy of the first rule that matched, so a caller can see which pattern produced
        /// NormalizedNumber.
        /// </summary>
        public IvrNormalizationRule MatchRule { get; set; }
    }

    public class IvrNormalizationRule
    {
        public string Pattern { get; set; }
        public string Translation { get; set; }
    }



    [Route("/normalizationRules", "GET", Summary = "Get all normalization rules")]
    public class GetAllNormalizationRules : IReturn<GetAllNormalizationRulesResponse>
    { }

    [Route("/normalizationRules/{Number}", "GET", Summary = "translating number according to Lync's normalization rules")]
    public class GetTranslationNumber : IReturn<GetTranslationNumberResponse>
    {
        /// <summary>
        /// Filled from the {Number} path segment of the route.
        /// </summary>
        public string Number { get; set; }
    }

}
