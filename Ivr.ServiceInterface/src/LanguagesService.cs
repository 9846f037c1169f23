/*
 * Exposes the speech language queries as service endpoints. Each call hands the speech-platform
 * lookups to a fresh LanguagesHelper and maps any failure to a 400 BadRequest HttpError. The
 * extended listing merges the installed languages, marked as supporting both recognition and
 * synthesis, with VirtualLanguage rows read from the database, marked as supporting neither, each
 * keyed by its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack.ServiceInterface;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using System.Net;
using ServiceStack.Common.Web;
using System.Data;
using Microsoft.Speech.Synthesis;
using Microsoft.Speech.Recognition;
using NLog;

using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Ivr.ServiceInterface
{
    public class LanguagesService : Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public GetExtendedLanguagesResponse Get(GetExtendedLanguages request)
        {
            return GetExtendedLanguages();
        }

        /// <summary>
        /// Public, so it can also be called without a request object; it enumerates the installed
        /// speech engines again on every call, with nothing cached.
        /// </summary>
        public GetExtendedLanguagesResponse GetExtendedLanguages()
        {
            LanguagesHelper langHelper = new LanguagesHelper();
            GetExtendedLanguagesResponse result = new GetExtendedLanguagesResponse();
            try
            {
                Language installedLanguages = langHelper.GetInstalledLanguages();
                foreach (string language in installedLanguages.Languages)
                {
                    LanguageExtended langExt = new LanguageExtended()
                    {
                        Name = language,
                        IsSR = true,
                        IsTTS = true
                    };
                    // Installed tags come from the intersection in LanguagesHelper, so each has
                    // both a recognizer and a voice, which is why both flags are set to true.
                    result.ExtendedLanguages.Add(language, langExt);
                }
                result.DownloadUrl = installedLanguages.DownloadUrl;
                // Add also virtual languages that exist in application
                List<VirtualLanguage> virtualLangs = Db.Select<VirtualLanguage>();
                // The null check guards the database result; an empty table adds nothing.
                if (virtualLangs != null)
                {
                    foreach (VirtualLanguage virtualLang in virtualLangs)
                    {
                        LanguageExtended langExt = new LanguageExtended()
                        {
                            Name = virtualLang.Name,
                            IsSR = false,
                            IsTTS = false
                        };
                        result.ExtendedLanguages.Add(virtualLang.Name, langExt);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the speech platform and from the database read both end here as 400.
                log.WarnException("error in GetExtendedLanguages", ex);
                throw new HttpError(
                    HttpStatusCode.BadRequest,
                    new ArgumentException(
                        "error in GetExtendedLanguages", ex));
            }
            return result;
        }

        public GetLanguagesResponse Get(GetLanguages request)
        {
            LanguagesHelper langHelper = new LanguagesHelper();
            GetLanguagesResponse result = new GetLanguagesResponse();
            try
            {
                Language installedLanguages = langHelper.GetInstalledLanguages();
                // The whole Language object is passed through, so the response also carries its
                // DownloadUrl.
                result.Languages = installedLanguages;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetLanguages", ex);
                throw new HttpError(
                    HttpStatusCode.BadRequest,
                    new ArgumentException(
                        "error in GetLanguages", ex));
            }
            return result;
        }

        public GetVoicesResponse Get(GetVoices request)
        {
            LanguagesHelper langHelper = new LanguagesHelper();
            GetVoicesResponse result = new GetVoicesResponse();
            try
            {
                // request.Language is compared with voice culture tags ignoring case; an unknown
                // or missing language gives an empty voice set rather than an error.
                Voice voices = langHelper.GetVoices(request.Language);
                result.Voices = voices;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetVoices", ex);
                throw new HttpError(
                    HttpStatusCode.BadRequest,
                    new ArgumentException(
                        "error in GetVoices", ex));
            }
            return result;
        }
    }
}
