/*
 * Exposes over HTTP the normalization rules provisioned for the IVR's application endpoint, and
 * translates a single number with them. Both handlers fetch the rule collection through GetRules,
 * which walks from the resolved Application down to the endpoint's location profile and throws at
 * the first missing link. GetTranslationNumber tries the rules in collection order and answers
 * with the first one that yields a translation. Every failure, including no match, is logged and
 * turned into a 400 response.
 */
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using Microsoft.Rtc.Collaboration.Presence;
using NLog;
using Ivr.Common;
using Ivr.Platform;
using Microsoft.Rtc.Collaboration;

namespace Ivr.IvrNormalizationRule
{
    public class NormalizationRulesService : Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public GetAllNormalizationRulesResponse Get(GetAllNormalizationRules request)
        {
            try
            {
                var response = new GetAllNormalizationRulesResponse();
                // GetRules throws instead of returning an empty collection, so an empty rule set
                // reaches the catch below as an error rather than as an empty list.
                var rules = GetRules();

                foreach (var rule in rules)
                {
                    var ivrRule = new IvrNormalizationRule()
                    {
                        Pattern = rule.Pattern,
                        Translation = rule.Translation
                    };
                    response.NormalizationRules.Add(ivrRule);
                }
                return response;

            }
            catch (Exception e)
            {
                const string error = "error in GetAllNormalizationRules";
                log.WarnException(error, e);
                // The original exception is kept as the inner exception of the ArgumentException,
                // so the log and the error keep the cause while the client gets BadRequest.
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(error, e));
            }
        }

        public GetTranslationNumberResponse Get(GetTranslationNumber request)
        {
            try
            {

                var response = new GetTranslationNumberResponse();
                var rules = GetRules();

                // Order matters: the first rule that matches and gives a non-empty result wins,
                // and later rules are not tried. A Pattern that is not a valid regular expression
                // makes the Regex constructor throw, which ends the whole request with 400.
                foreach (var rule in rules)
                {
                    // Create a regular expression that searches for the pattern that the rule specifies.
                    Regex regex = new Regex(rule.Pattern);
                    // Check to see whether the pattern matches the requested number.
                    Match match = regex.Match(request.Number);
                    // Regex.Replace rewrites every match in the number and expands capture
                    // references in Translation. For example, pattern ^(\d{4})$ with translation
                    // +1425555$1 turns 1234 into +14255551234.
                    if (match.Success)
                    {
                        // A match was found. Create the translated number.
                        string translatedNumber = Regex.Replace(request.Number, rule.Pattern, rule.Translation);
                        // A rule whose translation produces an empty string is skipped, and the
                        // loop moves on to the next rule.
                        if (!string.IsNullOrEmpty(translatedNumber))
                        {
                            var matchRule = new IvrNormalizationRule()
                            {
                                Pattern = rule.Pattern,
                                Translation = rule.Translation
                            };

                            var tranlateNumber = new TranslatedNum()
                            {
                                OrigNumber = request.Number,
                                NormalizedNumber = translatedNumber,
                                MatchRule = matchRule
                            };

                            response.TranslatedNumber = tranlateNumber;
                            return response;

                        }
                    }
                }

                // Reached only when no rule produced a translation. It is thrown inside the try,
                // so the catch below turns it into a 400 with this message as the inner cause.
                throw new Exception(string.Format("No rule match requested num '{0}'", request.Number));

            }
            catch (Exception e)
            {
                const string error = "error in GetTranslationNumber";
                log.WarnException(error, e);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(error, e));
            }
        }

        private string GetTranslatedNumber(string number, NormalizationRule rule)
        {
            return Regex.Replace(number, rule.Pattern, rule.Translation);
        }

        private Collection<NormalizationRule> GetRules()
        {
            // TryResolve returns null when no Application is registered in the container, and the
            // check below reports that as an unreachable endpoint.
            var application = TryResolve<Application>();

            if (application != null && application.LyncPlatform != null && application.LyncPlatform.IvrEndpointMgr != null)
            {
                // A null at any link of this chain throws an exception whose message points at
                // that link. The two outermost checks share one message.
                AppEndpointBase appEndpoint = application.LyncPlatform.IvrEndpointMgr.GetSystemAppEndpoint();
                if (appEndpoint != null)
                {
                    ApplicationEndpoint endpoint = appEndpoint.GetApplicationEndpoint();

                    if (endpoint != null)
                    {
                        ProvisioningData provisioningData = null;
                        try
                        {
                            provisioningData = endpoint.GetProvisioningData();
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        if (provisioningData != null)
                        {
                            LocationProfileConfiguration configuration = provisioningData.LocationProfileConfiguration;
                            if (configuration != null)
                            {
                                Collection<NormalizationRule> rules = configuration.NormalizationRules;
                                // An empty collection counts as a failure, the same as a null one.
                                if (rules != null && rules.Count > 0)
                                {
                                    return rules;

                                }
                                else
                                {
                                    throw new Exception("NormalizationRules is null or empty");
                                }
                            }
                            else
                            {
                                throw new Exception("LocationProfileConfiguration is null");
                            }
                        }
                        else
                        {
                            throw new Exception("provisioningData is null");
                        }
                    }
                    else
                    {
                        throw new Exception("application endpoint is null");
                    }
                }
                else
                {
                    throw new Exception("application endpoint is unreachable");
                }
            }
            else
            {
                throw new Exception("application endpoint is unreachable");
            }
        }
    }
}
