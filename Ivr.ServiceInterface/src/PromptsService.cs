/*
 * Handles the ServiceStack REST requests for prompts, each stored as a TablePrompt row through the
 * inherited Db connection. File prompts also own an audio file at a path built by PromptHelper
 * under the prompt root and a per-language folder, while Text prompts live only in the database.
 * Failures are logged and rethrown as HttpError, mostly 404 for reads and uploads and 400 for
 * database writes. Writes run in a transaction with disk changes ordered around it: uploads are
 * written before the insert and deleted if it fails, replaced files are restored from saved bytes,
 * and files are deleted only after their rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Data;
using Ivr.ServiceModel;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.Common.Web;
using NLog;
using ServiceStack.OrmLite;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using Microsoft.Speech.Synthesis;
using Microsoft.Speech.AudioFormat;

namespace Ivr.ServiceInterface
{
    public class PromptsService : Service
    {
        /// <summary>
        /// Shared NLog logger; handlers log through it before converting an exception into an
        /// HttpError.
        /// </summary>
        static Logger log = LogManager.GetCurrentClassLogger();

        #region GET Operations
        public GetDistinctNamesResponse Get(GetDistinctNames request)
        {
            GetDistinctNamesResponse response = new GetDistinctNamesResponse();
            try
            {
                // Every row is loaded and duplicates are removed in memory; Distinct uses default
                // string equality, so 'Welcome' and 'welcome' both appear.
                foreach (var name in Db.Select<TablePrompt>().Select(prompts => prompts.Name).Distinct())
                {
                    response.names.Add(name);
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetDistinctNames", ex);
                // Any failure, including a database error, is reported as 404 with the cause kept
                // as the inner exception.
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetDistinctNames", ex));
            }
            return response;
        }

        public GetPromptsResponse Get(GetPromptsByLang request)
        {
            GetPromptsResponse response = new GetPromptsResponse();
            PromptHelper promptHelper = new PromptHelper();
            try
            {
                // Language matches regardless of case because both sides are lowered, e.g. 'EN-us'
                // finds rows stored as 'en-US'.
                List<TablePrompt> prompts = Db.SelectParam<TablePrompt>(q => q.Language.ToLower() == request.Language.ToLower());
                if (prompts != null && prompts.Count > 0)
                {
                    List<PromptAndFileInfo> promptAndFileInfo = promptHelper.CreatePromptFileInfoList(prompts);
                    response.PromptsAndFileInfo = promptAndFileInfo;
                }
                else
                {
                    log.Warn(string.Format("No prompts for language '{0}'", request.Language));
                    // This HttpError is caught by the catch below and wrapped again, so the client
                    // sees 'error in GetPromptsByLang' with this one as the inner exception.
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(string.Format("No prompts for language '{0}'", request.Language)));
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetPromptsByLang", ex);
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetPromptsByLang", ex));
            }
            return response;
        }


        public GetPromptsResponse Get(GetPromptById request)
        {
            GetPromptsResponse response = new GetPromptsResponse();
            PromptHelper promptHelper = new PromptHelper();
            try
            {
                // IdOrDefault returns null for an unknown Id instead of throwing, and the next
                // check turns that into a 404.
                TablePrompt prompt = Db.IdOrDefault<TablePrompt>(request.Id);
                //check if prompt isnt null
                if (prompt == null)
                {
                    log.Warn(string.Format("Prompt id '{0}' doesn't exist", request.Id));
                    throw new HttpError(HttpStatusCode.NotFound, string.Format("Prompt id '{0}' doesn't exist", request.Id));
                }
                // The single row is wrapped in a list so the same PromptHelper conversion used by
                // the list endpoints builds the response.
                List<TablePrompt> prompts = new List<TablePrompt>() { prompt };
                List<PromptAndFileInfo> promptAndFileInfo = promptHelper.CreatePromptFileInfoList(prompts);
                response.PromptsAndFileInfo = promptAndFileInfo;
            }
            catch (Exception ex)
            {
                log.WarnException("error in GetPromptById", ex);
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetPromptById", ex));
            }
            return response;
        }


        public HttpResult Get(DownloadPromptFile request)
        {
            HttpResult httpResult;
            // Both Name and Language are needed because the file path is built from them; if
            // either is empty the request is rejected with 404 before any disk access.
            if(!String.IsNullOrEmpty(request.Name) && !String.IsNullOrEmpty(request.Language))
            {
                try
                {
                    PromptHelper promptHelper = new PromptHelper();
                    string path = promptHelper.CreateFilePath(request.Name, request.Language);
                    // Rejects names that resolve outside the prompt root, e.g. a Name with '..'
                    // segments that climb above it, before anything is served.
                    if (!IsUnderDirectory(path, promptHelper.GetPromptDirPath().PromptPath))
                    {
                        throw new ArgumentException("Prompt path is outside the prompt directory");
                    }
                    // The file is returned as an attachment, so clients receive it as a download
                    // rather than inline.
                    httpResult = new HttpResult(new FileInfo(path), asAttachment: true);
                }
                catch (Exception ex)
                {
                    log.Warn("error in DownloadFile", ex);
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in DownloadFile", ex));
                }
            }
            else
            {
                log.Warn("Name and language cant be empty");
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Name and language cant be empty"));
            }
            return httpResult;
        }

       
        public GetPromptsResponse Get(GetPrompts request)
        {
            GetPromptsResponse response = new GetPromptsResponse();
            PromptHelper promptHelper = new PromptHelper();
            List<TablePrompt> prompts = null;
            try
            {
                // A non-empty IdList takes precedence over paging; paging needs both Start and
                // Count, and without them every row is returned.
                if (request.IdList != null && request.IdList.Count > 0)
                {
                    prompts = Db.GetByIds<TablePrompt>(request.IdList);
                }

                else if ((request.Start != null) && (request.Count != null))
                {
                    // Offset-then-count LIMIT, e.g. Start=10 and Count=5 give 'LIMIT 10,5', the
                    // 11th to 15th rows in database order.
                    prompts = Db.Select<TablePrompt>("LIMIT {0},{1}", request.Start.Value, request.Count.Value);
                }

                else
                {
                    prompts = Db.Select<TablePrompt>();
                }
                // Sorting happens after the fetch, so with paging only the rows of that page are
                // ordered by name, ignoring case.
                prompts = prompts.OrderBy(p => p.Name, new CaseInsensitiveComparer()).ToList();
                List<PromptAndFileInfo> promptAndFileInfo = promptHelper.CreatePromptFileInfoList(prompts);
                response.PromptsAndFileInfo = promptAndFileInfo;

            }
            catch (Exception ex)
            {
                log.WarnException("error in GetPrompts", ex);
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetPrompts", ex));
            }
            return response;
        }

        public GetPromptPathResponse Get(GetPromptPath request)
        {
            PromptHelper promptHelper = new PromptHelper();
            // Returned as is with no try/catch, so any PromptHelper failure reaches the framework
            // without being wrapped.
            return promptHelper.GetPromptDirPath();
        }
        #endregion

        #region DELETE Operations
        //Transactions method
        private void DoDelete(List<long> IdList)
        {
            PromptHelper promptHelper = new PromptHelper();
            List<string> filesToDelete = new List<string>();
            // A null or empty list is rejected with 400 without opening a transaction.
            if (IdList != null && IdList.Count > 0)
            {
                // The whole batch is deleted in one transaction: one missing Id or refused prompt
                // rolls back every deletion made earlier in the batch.
                using (IDbTransaction transaction = Db.BeginTransaction())
                {
                    try
                    {
                        foreach (long Id in IdList)
                        {
                            //check if prompt is referenced by a campaign then throw an exception

                            TablePrompt promptById = Db.GetByIdOrDefault<TablePrompt>(Id);
                            // A missing Id aborts the whole batch rather than being skipped.
                            if (promptById == null)
                            {
                                string err = String.Format("Prompt with Id '{0}' doesn't exist", Id);
                                log.Error(err);
                                throw new Exception(err);
                            }

                            // Runs before the row is deleted, and any exception it throws aborts
                            // and rolls back the batch; the service instance itself is passed in.
                            promptHelper.CheckIfPromptDeleteAllowed(this, promptById);

                            //Delete based on the prompt type.
                            Db.DeleteById<TablePrompt>(Id);
                            
                            // Files are removed only after every row of the batch is deleted, so a
                            // failed file delete still reaches the rollback and the rows come back.
                            // Text prompts have no file to remove.
                            if (promptById.Type == PType.File)
                            {
                                string filePath = promptHelper.CreateFilePath(promptById.Name, promptById.Language);
                                filesToDelete.Add(filePath);
                            }
                        }
                        foreach (string filePath in filesToDelete)
                        {
                            promptHelper.DeleteFile(filePath);
                        }
                        // Commit runs after the file deletions, so a failure there still rolls
                        // back the rows.
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            log.ErrorException("An exception of type " + ex2.GetType()
                                          + " was encountered while attempting to roll back the transaction.", ex2);
                            // If the rollback itself fails, this error is reported in place of the
                            // original one.
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex2));
                        }

                        log.ErrorException("An exception of type " + ex.GetType()
                                           + " was encountered while deleting the data.", ex);
                        log.Error("Neither record was written to database.");
                        // HttpErrors thrown inside the batch end up wrapped here as a 400
                        // 'Transaction failed'.
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex));
                    }
                }
            }
            else
            {
                string err = String.Format("Can't delete prompt/s cause no id had passed");
                log.Error(err);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Can't delete prompt/s cause no id had passed"));
            }
        }

        /// <summary>
        /// The body and URL variants share DoDelete, so both follow the same all-or-nothing rules.
        /// </summary>
        public void Delete(DeletePromptsViaBody request)
        {
            DoDelete(request.IdList);
        }

        public void Delete(DeletePromptsViaUrl request)
        {
            DoDelete(request.IdList);
        }

        #endregion        

        #region PUT Operations

        public EmptyAnswer Put(CreateText2SpeechFile request)
        {
            try
            {
                PromptHelper promptHelper = new PromptHelper();
                // The target path comes from the request, so it must be non-empty and resolve
                // inside the prompt root before a file is created.
                if (String.IsNullOrEmpty(request.Path) || !IsUnderDirectory(request.Path, promptHelper.GetPromptDirPath().PromptPath))
                {
                    throw new ArgumentException("Path is outside the prompt directory");
                }
                // File.Create overwrites any existing file at that path.
                using (FileStream writer = File.Create(request.Path))
                {
                    using (SpeechSynthesizer synthesizer = new SpeechSynthesizer())
                    {
                        // request.Language must be a culture name the runtime knows; otherwise
                        // CultureInfo throws and the request fails with 400.
                        var culture = new System.Globalization.CultureInfo(request.Language);
                        var promptBuilder = new PromptBuilder(culture);
                        // The audio written to the file is 16 kHz, 16-bit, single channel.
                        var formatInfo = new SpeechAudioFormatInfo(
                            samplesPerSecond: 16000, 
                            bitsPerSample: AudioBitsPerSample.Sixteen, 
                            channel: AudioChannel.Mono);

                        // Text is parsed as SSML markup rather than spoken literally.
                        promptBuilder.AppendSsmlMarkup(request.Text);
                        synthesizer.SetOutputToAudioStream(
                            audioDestination: writer,
                            formatInfo: formatInfo);
                        // Speak blocks until the whole prompt has been synthesized into the file
                        // stream; the nesting disposes the synthesizer before the stream is
                        // closed.
                        synthesizer.Speak(promptBuilder);
                    }
                }
                return new EmptyAnswer();
            }
            catch (Exception ex)
            {
                var errorMsg = "error in CreateText2SpeechFile";
                log.ErrorException(errorMsg, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(errorMsg, ex));
            }
        }

        #endregion

        #region POST Operations
        /// <summary>
        /// This method gets only one uploaded file and saves it to disk. the file will be added to the DB only if it doesnt exist.
        /// Use POST for insert data to the DB ONLY(used for only one file insertion),
        /// after creating a record, you can use PUT for updating it.
        /// </summary>
        public PostSingleTextOrFileResponse Post(CreatePromptFile request)
        {
            PostSingleTextOrFileResponse response = new PostSingleTextOrFileResponse();
            PromptHelper promptHelper = new PromptHelper();
            string wavePath;


            // Exactly one uploaded file with non-zero length is accepted; no file, several files
            // or an empty one give 404.
            if (RequestContext.Files.Count() == 1 && RequestContext.Files[0].ContentLength > 0)
            {
                //multipart file from http request
                IFile uploadedFile = RequestContext.Files[0];

                try
                {
                    // The root directory and the language subfolder are created the first time a
                    // prompt is uploaded for that language.
                    var ROOT_PROMPT_DIR = promptHelper.GetPromptDirPath().PromptPath;
                    if (!String.IsNullOrEmpty(ROOT_PROMPT_DIR))
                    {
                        if (!Directory.Exists(ROOT_PROMPT_DIR))
                        {
                            Directory.CreateDirectory(ROOT_PROMPT_DIR);
                            log.Info("Directory '{0}' had created successfully at {1}.", ROOT_PROMPT_DIR,
                                     Directory.GetCreationTime(ROOT_PROMPT_DIR));
                        }

                        var languageDir = Path.Combine(ROOT_PROMPT_DIR, request.Language);
                        if (!Directory.Exists(languageDir))
                        {
                            Directory.CreateDirectory(languageDir);
                            log.Info("Directory '{0}' had created successfully at {1}.", languageDir,
                                     Directory.GetCreationTime(languageDir));
                        }

                        // The saved file takes the PromptHelper.Wav extension, which replaces any
                        // extension already in Name, e.g. a Name of 'hello.mp3' loses '.mp3'.
                        wavePath = Path.ChangeExtension(Path.Combine(languageDir, request.Name), PromptHelper.Wav);

                        // Both the language folder and the file path are checked, because Language
                        // and Name come from the request and could contain '..' segments.
                        if (!IsUnderDirectory(languageDir, ROOT_PROMPT_DIR) || !IsUnderDirectory(wavePath, ROOT_PROMPT_DIR))
                        {
                            throw new ArgumentException("Prompt path is outside the prompt directory");
                        }

                        // An existing file blocks the upload; this HttpError is wrapped again by
                        // the catch below, so the client sees 'CreatePromptFile file error'.
                        if (File.Exists(wavePath))
                        {
                            log.Warn(String.Format("Uploaded file '{0}' already exists, use PUT for update file", wavePath));
                            throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Uploaded file already exists, use PUT for update file"));
                        }

                        //validate file
                        promptHelper.ValidatePromptFileSize(uploadedFile);
                        // Validation runs before anything is written, so an invalid upload leaves
                        // no file behind.
                        promptHelper.ValidatePromptFile(request.Name, uploadedFile);                        

                        //create the file
                        using (FileStream fileStream = File.Create(wavePath))
                        {
                            // Rewinding makes the copy start from the first byte, whatever
                            // position validation left the stream at.
                            uploadedFile.InputStream.Position = 0;
                            uploadedFile.InputStream.CopyTo(fileStream);                            
                        }
                    }
                    else
                    {
                        log.Warn("Cant find root dir path");
                        throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Cant find root dir path"));
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException("CreatePromptFile file error", ex);
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("CreatePromptFile file error", ex));
                }

                // The row is added only after the file is on disk; wavePath is surely set here
                // because every path through the try above that does not set it throws.
                using (IDbTransaction transaction = Db.BeginTransaction())
                {
                    try
                    {                    
                        //add entry to database
                        TablePrompt promptFileToInsert = new TablePrompt()
                        {
                            Name = request.Name,
                            Description = request.Description,
                            Language = request.Language,
                            Type = PType.File
                        };
                        Db.Insert(promptFileToInsert);
                        // The new Id is read on the same connection before commit, so it belongs
                        // to this insert.
                        long insertedId = Db.GetLastInsertId();
                        transaction.Commit();
                        response.Id = insertedId;                        
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            transaction.Rollback();
                            // Deleting the file just written keeps disk and database in step, so a
                            // retry of the same upload is not blocked by a leftover file.
                            promptHelper.DeleteFile(wavePath);
                        }
                        catch (Exception ex2)
                        {
                            log.ErrorException("An exception of type " + ex2.GetType()
                                          + " was encountered while attempting to roll back the transaction.", ex2);
                            // Reached when either the rollback or the file deletion fails; that
                            // error replaces the original insert error.
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert prompt/s failed", ex2));
                        }

                        log.ErrorException("An exception of type " + ex.GetType()
                                           + " was encountered while inserting the data.", ex);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert prompt/s failed", ex));

                    }
                }

            }
            else
            {
                log.Warn(String.Format("Can upload only one non empty file each time"));
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Can upload only one non empty file each time"));
            }
            return response;
        }

        public void Put(UpdatePromptFile request)
        {
            PromptHelper promptHelper = new PromptHelper();          
            string fileToReplacePath = null;
            // Holds the file's earlier contents so they can be written back if the database update
            // fails.
            byte[] originalBytes = null;
            
            if (RequestContext.Files.Count() == 1 && RequestContext.Files[0].ContentLength > 0)
            {
                IFile uploadedFile = RequestContext.Files[0];

                try
                {
                    //Validate prompt
                    promptHelper.ValidatePromptFileSize(uploadedFile);
                    // Validation happens before any disk change, so a rejected upload leaves the
                    // existing file untouched.
                    promptHelper.ValidatePromptFile(request.Name, uploadedFile);
                    //Create paths
                    fileToReplacePath = promptHelper.CreateFilePath(request.Name, request.Language);
                    if (!IsUnderDirectory(fileToReplacePath, promptHelper.GetPromptDirPath().PromptPath))
                    {
                        fileToReplacePath = null;
                        throw new ArgumentException("Prompt path is outside the prompt directory");
                    }
                    //replace the file
                    if (File.Exists(fileToReplacePath))
                        originalBytes = File.ReadAllBytes(fileToReplacePath);
                    // ReplaceFile copies from the stream's current position, so the stream is
                    // rewound after validation.
                    uploadedFile.InputStream.Position = 0;
                    // ReplaceFile throws 404 when no file exists, so only prompts whose file is
                    // already on disk can be updated; reaching the transaction therefore means
                    // originalBytes holds the old contents.
                    promptHelper.ReplaceFile(fileToReplacePath, uploadedFile);                    
                }
                catch (Exception ex)
                {
                    log.WarnException("Upload file error", ex);
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Upload file error", ex));
                }

                using (IDbTransaction transaction = Db.BeginTransaction())
                {
                    try
                    {
                        // Name and Language are matched ignoring case; SingleOrDefault throws if
                        // more than one row matches, which also triggers the restore below.
                        TablePrompt promptFileToUpdate = Db.SelectParam<TablePrompt>(q => q.Name.ToLower() == request.Name.ToLower() && q.Language.ToLower() == request.Language.ToLower()).SingleOrDefault();
                        if (promptFileToUpdate != null)
                        {
                            // Only Description changes in the database; the new audio has already
                            // replaced the file on disk.
                            promptFileToUpdate.Description = request.Description;
                            Db.Update(promptFileToUpdate);
                        }
                        else
                        {
                            throw new System.ArgumentException(string.Format("Cant find prompt, Name: '{0}', Language: '{1}'", request.Name, request.Language));
                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // The old audio is written back before the database rollback, undoing
                            // the file replacement.
                            File.WriteAllBytes(fileToReplacePath, originalBytes);
                            transaction.Rollback();                            
                        }
                        catch (Exception ex2)
                        {
                            log.ErrorException("An exception of type " + ex2.GetType()
                                          + " was encountered while attempting to roll back the transaction.", ex2);
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update prompt/s failed", ex2));
                        }

                        log.ErrorException("An exception of type " + ex.GetType()
                                           + " was encountered while updating the data.", ex);
                        log.Error("Neither record was written to database.");
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update prompt/s failed", ex));                    
                    }
                }
            }
            else
            {
                log.Warn(String.Format("Can upload only one non empty file each time"));
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Can upload only one non empty file each time"));
            }
        }
       

        /// <summary>
        /// Use this method to insert Text prompt records to the DB ONLY.
        /// </summary>
        public PostPrompTextResponse Post(CreateSinglePromptText request)
        {
            // A single text prompt goes through the same batch insert as CreatePromptText, as a
            // one-item list with Type forced to Text.
            List<TablePrompt> textToInsertList = new List<TablePrompt>(1);
            TablePrompt textToInsert = new TablePrompt()
            {
                Name = request.Name,
                Text = request.Text,
                Language = request.Language,
                Type = PType.Text,
                Description = request.Description
            };
            textToInsertList.Add(textToInsert);
            return CreateTextPrompts(textToInsertList);
        }

        public PostPrompTextResponse Post(CreatePromptText request)
        {
            // Rows are inserted exactly as sent, so each prompt keeps whatever Type the client
            // supplied.
            return CreateTextPrompts(request.Prompts);
        }

        #endregion

        #region PUT Operations

        public void Put(UpdatePromptText request)
        {
            // The text and file variants both use UpdateFileTextDb, and neither checks the stored
            // Type.
            UpdateFileTextDb(request.Prompts);
        }

        public void Put(UpdatePromptFileDb request)
        {
            UpdateFileTextDb(request.Prompts);
        }

        /// <summary>
        /// This method updates one prompt only, using Description and Text of the prompt.
        /// Use PUT for modifying DB ONLY.
        /// </summary>
        public void Put(UpdateSinglePromptText request)
        {
            // Only Id, Text and Description are taken from the request; the stored row keeps its
            // Name and Language.
            TablePrompt promptToUpdate = new TablePrompt()
            {
                Id = request.Id,                
                Type = PType.Text,
                Text = request.Text,
                Description = request.Description                
            };

            using (IDbTransaction transaction = Db.BeginTransaction())
            {
                try
                {
                    TablePrompt dbTablePrompt = Db.GetByIdOrDefault<TablePrompt>(promptToUpdate.Id);
                    // Only an existing Text prompt is updated. Commit happens only on this branch,
                    // and both error branches throw into the catch, which rolls back.
                    if (dbTablePrompt != null && dbTablePrompt.Type == PType.Text)
                    {
                        dbTablePrompt.Description = promptToUpdate.Description;
                        dbTablePrompt.Text = promptToUpdate.Text;
                        Db.Update(dbTablePrompt);
                        transaction.Commit();
                    }
                    else
                    {
                        if (dbTablePrompt == null)
                        {
                            log.Warn("PUT only supports modifying existing data. Use POST to insert new data");
                            // This HttpError and the one below are wrapped again by the catch as
                            // 'Update prompt/s failed'.
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("PUT only supports modifying existing data. Use POST to insert new data"));
                        }
                        else
                        {
                            log.Warn("This method updates only Text prompts, use other method for updating File prompts");
                            throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("This method updates only Text prompts, use other method for updating File prompts"));
                        }
                            
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type " + ex2.GetType()
                                      + " was encountered while attempting to roll back the transaction.", ex2);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update prompt/s failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType()
                                       + " was encountered while updating the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update prompt/s failed", ex));
                }
            }
        }

        #endregion

        #region Post/Put Operations Helper

        /// <summary>
        /// Checks that path lies inside baseDir once GetFullPath has resolved '.' and '..'
        /// segments; a null or empty baseDir means the current directory.
        /// </summary>
        private static bool IsUnderDirectory(string path, string baseDir)
        {
            string root = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops sibling folders that share a prefix from passing;
            // without it a root of 'C:\prompts' would accept 'C:\prompts2\a.wav'.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            // The comparison ignores case; the root itself, given without a trailing separator,
            // does not pass.
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Inserts the prompts in one transaction and returns their new Ids in input order; a
        /// failed insert rolls back the whole batch, and an empty list commits nothing and returns
        /// an empty Ids list.
        /// </summary>
        private PostPrompTextResponse CreateTextPrompts(List<TablePrompt> prompts)
        {
            PostPrompTextResponse response = new PostPrompTextResponse();
            List<long> insertedIdList = new List<long>(prompts.Count);

            using (IDbTransaction transaction = Db.BeginTransaction())
            {
                try
                {
                    long insertedId;
                    foreach (TablePrompt promptToInsert in prompts)
                    {
                        Db.Insert(promptToInsert);
                        // Each Id is read straight after its insert on the same connection, before
                        // the next insert changes it.
                        insertedId = Db.GetLastInsertId();
                        insertedIdList.Add(insertedId);
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type " + ex2.GetType()
                                      + " was encountered while attempting to roll back the transaction.", ex2);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert prompt/s failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType()
                                       + " was encountered while inserting the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert prompt/s failed", ex));
                }
                // Reached only after a successful commit, because every failure path above throws.
                response.Ids = insertedIdList;
                return response;
            }
        }

        private void UpdateFileTextDb(List<TablePrompt> promptsList)
        {                       
            using (IDbTransaction transaction = Db.BeginTransaction())
            {
                try
                {
                    //retrieve all dbprompts that have ids from request,validate there are the correct ones.
                    List<TablePrompt> dbPrompts = Db.GetByIds<TablePrompt>(promptsList.Select(q => q.Id));

                    // A count mismatch means some Id has no row, e.g. ids 4 and 9 with only row 4
                    // stored give 1 against 2, and the whole request is refused.
                    if (dbPrompts.Count != promptsList.Count)
                    {
                        throw new NotSupportedException("PUT only supports modifying existing data. Use POST to insert new data");
                    }

                    foreach (var prompt in promptsList)
                    {
                        // Finds the stored row with the same Id; Name and Language must match it
                        // ignoring case, so they cannot be changed through this call.
                        TablePrompt checkPrompt = dbPrompts.Where(p => p.Id == prompt.Id).ElementAtOrDefault(0);
                        if (checkPrompt != null && checkPrompt.Name.Equals(prompt.Name, StringComparison.OrdinalIgnoreCase) && checkPrompt.Language.Equals(prompt.Language, StringComparison.OrdinalIgnoreCase))
                        {
                            // The request object is written whole, so its other columns, such as
                            // Text, Description and Type, replace the stored values.
                            Db.Update(prompt);
                        }
                        else
                        {
                            throw new ArgumentException("Cant modify prompt name and prompt Language");
                        }
                    }
                    // Committed only after every prompt passes, so one bad entry leaves all rows
                    // unchanged.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        log.ErrorException("An exception of type " + ex2.GetType()
                                      + " was encountered while attempting to roll back the transaction.", ex2);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update prompt/s failed", ex2));
                    }

                    log.ErrorException("An exception of type " + ex.GetType()
                                       + " was encountered while updating the data.", ex);
                    log.Error("Neither record was written to database.");
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update prompt/s failed", ex));
                }
            }
        }
       
        #endregion
    }
}
