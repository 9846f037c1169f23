/*
 * Supports the prompt service in managing prompt records and their audio files. Deletion checks go
 * from a same-name count through global config, workflows and each ivr's default and per-node
 * config, throwing an Exception that names the first place the prompt is used. Uploads are
 * size-checked, written to disk and played through AudioPromptFileValidator while the caller
 * blocks on the shared event. File paths are built from the configured prompts directory under
 * AppPath, a language subfolder and the prompt name with a .wav extension, and listings pair each
 * prompt row with its file's metadata.
 */
namespace Ivr.ServiceInterface
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Xml.Serialization;
    using Ivr.Common.Config;
    using Ivr.ServiceModel.Operations;
    using Ivr.ServiceModel.Types;
    using NLog;
    using ServiceStack.Common.Web;
    using ServiceStack.OrmLite;
    using ServiceStack.ServiceHost;

    public class PromptHelper : FilesHelper
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        public static string Wav = "wav";

        /// <summary>
        /// Returns normally when deletion may go ahead and throws on the first reference found. If
        /// rows "Hello" and "hello" both exist, the count is 2 and the method returns without
        /// checking references, since the name is still held by another row. This count ignores
        /// case, but the reference checks below use case-sensitive Contains.
        /// </summary>
        public void CheckIfPromptDeleteAllowed(PromptsService service, TablePrompt promptToDelete)
        {
            List<TablePrompt> promptsList = service.Db.SelectParam<TablePrompt>(q => q.Name.ToLower() == promptToDelete.Name.ToLower());
            if (promptsList.Count > 1)
            {
                log.Debug("Number of Prompts '{0}' is '{1}' so prompt can be deleted", promptToDelete.Name, promptsList.Count);
                return;
            }

            // The global-config check throws before any workflow is read.
            SearchPromptInIvrGlobalConfig(promptToDelete);

            var workFlows = service.Db.Select<WorkFlow>();
            foreach (WorkFlow flow in workFlows)
            {
                // Only these three prompt properties of each workflow are checked.
                if (flow.WorkFlowData.WelcomePrompt.PromptNames.Contains(promptToDelete.Name))
                {
                    throw new Exception(String.Format("Prompt '{0}' can't be deleted because it is used in workflow '{1}' on Property 'WelcomePrompt'",
                        promptToDelete.Name, flow.Name));
                }

                if (flow.WorkFlowData.BuisnessHoursPrompt.PromptNames.Contains(promptToDelete.Name))
                {
                    throw new Exception(String.Format("Prompt '{0}' can't be deleted because it is used in workflow '{1}' on Property 'BuisnessHoursPrompt'",
                        promptToDelete.Name, flow.Name));
                }

                if (flow.WorkFlowData.HolidaysPrompt.PromptNames.Contains(promptToDelete.Name))
                {
                    throw new Exception(String.Format("Prompt '{0}' can't be deleted because it is used in workflow '{1}' on Property 'HolidaysPrompt'",
                        promptToDelete.Name, flow.Name));
                }
            }

            var ivrs = service.Db.Select<TableIvr>();
            foreach (TableIvr ivr in ivrs)
            {
                string keyName = "";
                // An ivr without a tree or default config is skipped entirely, including its node
                // configs.
                if (ivr.IvrTree != null && ivr.IvrTree.IvrTreeDefaultConfig != null)
                {
                    if (IsPromptInIvrConfigMetadata(ivr.IvrTree.IvrTreeDefaultConfig, promptToDelete, out keyName))
                    {
                        throw new Exception(String.Format("Can't delete prompt '{0}' because it is used in ivr '{1}', configuration item '{2}'",
                            promptToDelete.Name, ivr.Name, keyName));
                    }

                    if (ivr.IvrTree.IvrNodesConfig != null)
                    {
                        foreach (IvrNodeConfig config in ivr.IvrTree.IvrNodesConfig)
                        {
                            if (IsPromptInIvrConfigMetadata(config.Config, promptToDelete, out keyName))
                            {
                                throw new Exception(String.Format("Can't delete prompt '{0}' because it is used in ivr '{1}', node '{2}' , configuration item '{3}'",
                                    promptToDelete.Name, ivr.Name, config.Name, keyName));
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Walks each configurable property of the global config whose ConfigurationProperty name
        /// is flagged as a prompt in the metadata table, rejecting deletion if the name appears in
        /// the attribute's default value or in the current value.
        /// </summary>
        private void SearchPromptInIvrGlobalConfig(TablePrompt promptToDelete)
        {
            IEnumerable<PropertyInfo> properties =
                AppConfig.Instance.IvrGlobalConfig.GetConfigurableNonPublicPropeties();
            foreach (var propInfo in properties)
            {
                var confAttrib = Attribute.GetCustomAttribute(propInfo, typeof(ConfigurationPropertyAttribute)) as ConfigurationPropertyAttribute;
                Ivr.Common.IvrConfig.IvrConfigValueMetadata configValueMetadata;
                if (Ivr.Common.IvrConfig.IvrConfigMetadata.ConfigValueMetadata.TryGetValue(confAttrib.Name, out configValueMetadata) &&
                    configValueMetadata.IsPrompt)
                {
                    // A null or empty default skips the default check; otherwise the default
                    // string is split into prompt names.
                    string defaultPromptString = confAttrib.DefaultValue as string;
                    if(!String.IsNullOrEmpty(defaultPromptString))
                    {
                        var defaultPrompts = AppConfig.Instance.IvrGlobalConfig.ConvertPromptStringToList(defaultPromptString);
                        if (defaultPrompts.Contains(promptToDelete.Name))
                        {
                            throw new Exception(String.Format("Can't delete prompt '{0}' because it is a sytem default prompt '{1}'",
                                promptToDelete.Name, confAttrib.Name));
                        }                        
                    }
                    // The current value is read with the same key as the attribute name.
                    var ivrGlobalConfigPrompts = AppConfig.Instance.IvrGlobalConfig.GetValue(confAttrib.Name) as List<string>;
                    if (ivrGlobalConfigPrompts.Contains(promptToDelete.Name))
                    {
                        throw new Exception(String.Format("Can't delete prompt '{0}' because it is assigned as general setting configuration prompt value '{1}'",
                            promptToDelete.Name, confAttrib.Name));
                    }
                }
            }
        }
        /// <summary>
        /// Returns true at the first entry whose key is flagged as a prompt in the metadata and
        /// whose StringList contains the name, giving that key in keyName; on false keyName is
        /// empty. Entries with a null StringList or a key missing from the metadata are ignored.
        /// </summary>
        private bool IsPromptInIvrConfigMetadata(Dictionary<string, Ivr.Common.IvrConfig.ConfigValueObject> ivrTreeDefaultConfig, TablePrompt promptToDelete, out string keyName)
        {
            foreach (var item in ivrTreeDefaultConfig)
            {
                Ivr.Common.IvrConfig.IvrConfigValueMetadata configValueMetadata;
                if (Ivr.Common.IvrConfig.IvrConfigMetadata.ConfigValueMetadata.TryGetValue(item.Key, out configValueMetadata) &&
                    configValueMetadata.IsPrompt && item.Value.StringList != null && item.Value.StringList.Contains(promptToDelete.Name))
                {
                    keyName = item.Key;
                    return true;
                }
            }

            keyName = "";
            return false;
        }

        /// <summary>
        /// Writes the upload to fileName, overwriting any existing file, then plays it through the
        /// validator. Throws an ArgumentException carrying the synthesizer's message when the
        /// format is invalid.
        /// </summary>
        public void ValidatePromptFile(string fileName, IFile uploadedFile)
        {
            using (FileStream outputFileStream = File.Create(fileName))
            {
                uploadedFile.InputStream.CopyTo(outputFileStream);
            }

            ManualResetEvent mre = new ManualResetEvent(false);
            MreAndFlag mreAndFlag = new MreAndFlag();
            mreAndFlag.MRE = mre;
            var validator = new AudioPromptFileValidator(fileName, mreAndFlag);
            try
            {
                validator.Validate();
            }
            catch (Exception ex)
            {
                log.ErrorException(string.Format("error occured in validator.Validate() '{0}'", ex.Message), ex);               
            }
            // Blocks until the validator's completion handler signals, which happens after it has
            // called DeleteFile on the written file.
            mreAndFlag.MRE.WaitOne();
            // Disposed only after the signal, so the synthesizer is not torn down while still
            // speaking.
            validator.Dispose();

            if (mreAndFlag.Fail)
            {
                var exe = new ArgumentException(string.Format("File format is invalid. more details '{0}'", mreAndFlag.ErrMsg));
                log.Warn(exe.Message);
                throw exe;
            }
        }

        /// <summary>
        /// Path.GetFileName keeps only the last segment of both name and language, so neither can
        /// add directories. For example, name "greet.mp3" and language "en-US" are combined under
        /// the prompts directory, and ChangeExtension turns the ending into "greet.wav".
        /// </summary>
        public string CreateFilePath(string name, string language)
        {
            string fileName = Path.GetFileName(name);            
            string lang = Path.GetFileName(language);
            string promptsDirName = GetPromptDirPath().PromptPath;
            return Path.ChangeExtension(CombinePaths(promptsDirName, lang, fileName), Wav);
        }

        public void ValidatePromptFileSize(IFile uploadedFile)
        {
            // The limit is in bytes; a stream exactly at the limit passes. A larger one is
            // rejected as a 400 HttpError wrapping an ArgumentException.
            long maxfilesize = AppConfig.Instance.SystemConfig.promptMaxFileSize;
            if (uploadedFile.InputStream.Length > maxfilesize)
            {
                var exe = new ArgumentException(string.Format("File size '{0}' bytes, is bigger than max allowed file size '{1}' bytes. ", uploadedFile.InputStream.Length, maxfilesize));
                log.Warn(exe.Message);
                throw new HttpError(System.Net.HttpStatusCode.BadRequest,exe);
            }
        }

        /// <summary>
        /// Produces one entry per prompt, in input order. Only File-type prompts look up their
        /// file; other types, and file prompts for which GetFileInfo returns null, get null file
        /// fields. Any error while resolving a file aborts the whole list with a 400 HttpError.
        /// </summary>
        public List<PromptAndFileInfo> CreatePromptFileInfoList(List<TablePrompt> prompts)
        {
            List<PromptAndFileInfo> promptWithInfoFilesList = new List<PromptAndFileInfo>();

            foreach (var prompt in prompts)
            {
                MyFileInfo myFileInfo = null;
                if (prompt.Type == PType.File)
                {
                    try
                    {
                        string fileFullPath = CreateFilePath(prompt.Name, prompt.Language);

                        var fileInfo = GetFileInfo(fileFullPath);
                        if (fileInfo != null)
                        {
                            myFileInfo = new MyFileInfo
                            {
                                FullName = fileInfo.FullName,
                                CreationTime = fileInfo.CreationTime,
                                LastWriteTime = fileInfo.LastWriteTime,
                                Length = fileInfo.Length
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WarnException("error in CreatePromptFileInfoList", ex);
                        throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException("error in CreatePromptFileInfoList", ex));
                    }
                }

                var promptAndFileInfo = CreatePromptAndFileInfo(myFileInfo, prompt);
                promptWithInfoFilesList.Add(promptAndFileInfo);
            }

            return promptWithInfoFilesList;
        }

        /// <summary>
        /// Copies the prompt's fields and takes the file fields from myFileInfo, or sets them to
        /// null when it is null.
        /// </summary>
        private PromptAndFileInfo CreatePromptAndFileInfo(MyFileInfo myFileInfo, TablePrompt prompt)
        {
            PromptAndFileInfo pwinfo;
            if (myFileInfo != null)
            {
                pwinfo = new PromptAndFileInfo
                {
                    Id = prompt.Id,
                    Name = prompt.Name,
                    Language = prompt.Language,
                    Description = prompt.Description,
                    Data = prompt.Data,
                    Type = prompt.Type,
                    Text = prompt.Text,
                    FullName = myFileInfo.FullName,
                    CreationTime = myFileInfo.CreationTime,
                    LastWriteTime = myFileInfo.LastWriteTime,
                    Length = myFileInfo.Length
                };
            }
            else
            {
                pwinfo = new PromptAndFileInfo
                {
                    Id = prompt.Id,
                    Name = prompt.Name,
                    Language = prompt.Language,
                    Description = prompt.Description,
                    Data = prompt.Data,
                    Type = prompt.Type,
                    Text = prompt.Text,
                    FullName = null,
                    CreationTime = null,
                    LastWriteTime = null,
                    Length = null
                };
            }

            return pwinfo;
        }

        /// <summary>
        /// Combines AppPath with the configured directory name and passes it through Uri.LocalPath
        /// to get a local file-system path. If the configured name is rooted, Path.Combine returns
        /// it without AppPath.
        /// </summary>
        public GetPromptPathResponse GetPromptDirPath()
        {
            GetPromptPathResponse response = new GetPromptPathResponse();
            string p = Path.Combine(AppPath,  GetPromptFromConfig());
            var promptsDirectory = new Uri(p).LocalPath;
            response.PromptPath = promptsDirectory;
            return response;
        }

        /// <summary>
        /// Raw directory name taken from the restricted system config.
        /// </summary>
        public string GetPromptFromConfig()
        {
            return AppConfig.Instance.SystemRestrictedConfig.PromptsDirName;
        }
    }
}
