/*
 * Web endpoints that keep MOH rows in the database and their WMA files on disk in step. Reads load
 * rows by a single id, an id list, a LIMIT range or in full, then pass them to MohHelper to attach
 * file metadata. Uploads check size and format and write the file first, then insert the row in a
 * transaction and remove the file if the insert fails; file updates replace the file first and
 * write the old bytes back if the row update fails. Deletes remove rows and files inside one
 * transaction. Errors are logged and raised as HttpError, 404 for reads and file steps and 400 for
 * database steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Ivr.Common.Config;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.Common.Web;
using ServiceStack.OrmLite;
using ServiceStack.ServiceInterface;


namespace Ivr.ServiceInterface
{
    // ReSharper disable once InconsistentNaming
    internal class MohsService : Service
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        //GET Mohs/{IdList}
        public GetMohsResponse Get(GetMohById request)
        {
            // The response is built up inside the try and returned only after the row and its file
            // info have both been loaded.
            var getMohByIdRes = new GetMohsResponse();
            var mohHelper = new MohHelper();

            try
            {
                //Get Mohs from DB
                var mohInDB = Db.IdOrDefault<TableMoh>(request.Id);
                // The 404 thrown for a missing id is caught just below and wrapped again, so the
                // client still gets a 404, but with this HttpError as the inner exception.
                if (mohInDB == null)
                {
                    MohsService.log.Warn(string.Format("Moh id '{0}' doesn't exist", request.Id));
                    throw new HttpError(HttpStatusCode.NotFound, string.Format("Moh id '{0}' doesn't exist", request.Id));
                }

                // A one-element list lets a single row go through the same list builder, so a
                // successful response holds exactly one entry.
                var mohs = new List<TableMoh>() { mohInDB };


                //Get Mohs Files from disk
                var mohsAndFileInfo = mohHelper.CreateMohFileInfoList(mohs);
                getMohByIdRes.MohsAndFileInfo = mohsAndFileInfo;
            }
            catch (Exception exp)
            {
                MohsService.log.WarnException("error in GetMohById", exp);
                // Any failure, including a database error, is reported as 404 here rather than
                // 400.
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetMohById", exp));
            }

            return getMohByIdRes;

        }

        //GET Mohs/Download/{Name}
        public object Get(DownloadMohFile request)
        {
            object res;
            // A null or empty name is refused with 404 before any path is built.
            if (!string.IsNullOrEmpty(request.Name))
            {
                try
                {
                    var mohHelper = new MohHelper();
                   
                    // The path is built as on upload, so "song" and "song.mp3" both resolve to
                    // song.wma; new FileInfo does not check that the file exists, so a missing
                    // file does not throw inside this try.
                    res = new HttpResult(new FileInfo(mohHelper.CreateMohFilePath(request.Name)), asAttachment: true)
                    {
                        ContentType = "text/xml"
                    };

                }
                catch (Exception exp)
                {
                    MohsService.log.Warn("error in DownloadMohFile", exp);
                    // Only errors raised while building the result are caught here; the else
                    // branch below throws its own 404 directly.
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in DownloadMohFile", exp));
                }
            }
            else
            {

                MohsService.log.Warn("Name cant be empty");
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Name cant be empty"));
            }

            return res;

        }

        //GET Mohs/Range/{Start}/Range/{Count}
        public GetMohsResponse Get(GetMohs request)
        {
            // Exactly one of three queries is chosen below, in order of priority.
            var mohsRes = new GetMohsResponse();
            var mohHelper = new MohHelper();
            List<TableMoh> mohs = null;
            try
            {
                //Get Mohs from DB
                if (request.IdList != null && request.IdList.Count > 0)
                {
                    // A non-empty IdList takes priority over Start and Count; ids with no row are
                    // simply absent from the result.
                    mohs = Db.GetByIds<TableMoh>(request.IdList);
                }
                else if (request.Start.HasValue && request.Count.HasValue)
                {
                    // Start and Count must both be set to page, and they fill a LIMIT offset,count
                    // clause; for example Start 20 and Count 10 skip 20 rows and return at most
                    // 10. If only one of them is set, every row is returned.
                    mohs = Db.Select<TableMoh>("LIMIT {0},{1}", request.Start.Value, request.Count.Value);
                }
                else
                {
                    mohs = Db.Select<TableMoh>();
                }


                //Get Mohs Files from disk
                var mohsAndFileInfo = mohHelper.CreateMohFileInfoList(mohs);
                mohsRes.MohsAndFileInfo = mohsAndFileInfo;
            }
            catch (Exception exp)
            {
                MohsService.log.WarnException("error in GetMohs", exp);
                // Database and file errors alike are reported as 404.
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetMohs", exp));
            }

            return mohsRes;
        }


        // DELETE Mohs
        public void Delete(DeleteMohsViaBody request)
        {
            // The body and URL routes share DoDelete, so both have the same rules and errors.
            DoDelete(request.IdList);
        }

        // DELETE Mohs/{IdList}
        public void Delete(DeleteMohsViaUrl request)
        {
            DoDelete(request.IdList);
        }

        /// <summary>
        /// A null or empty id list is refused with 400 before any transaction begins.
        /// </summary>
        private void DoDelete(List<long> IdList)
        {
            var mohHelper = new MohHelper();
            var filesToDelete = new List<string>();

            //Delete
            if (IdList != null && IdList.Count > 0)
            {
                using (var tran = Db.BeginTransaction())
                {
                    try
                    {
                        // For each id the row is read and deleted. Files are removed only after
                        // every row of the batch is deleted, so a rollback finds them in place. An
                        // id with no row leaves moh null, so reading its Name throws and the whole
                        // batch is rolled back.
                        foreach (var id in IdList)
                        {
                            //MOH
                            var moh = Db.GetByIdOrDefault<TableMoh>(id);
                            
                            //MOH File
                            Db.DeleteById<TableMoh>(id);
                            filesToDelete.Add(mohHelper.CreateMohFilePath(moh.Name));
                        }
                        foreach (var filePath in filesToDelete)
                        {
                            // Each path goes through the inherited DeleteFile; a failure here
                            // lands in the catch, which rolls back every row deleted in this
                            // batch.
                            mohHelper.DeleteFile(filePath);
                        }

                        // Commit is reached only after every row and every file in the batch has
                        // been removed.
                        tran.Commit();

                       



                    }
                    catch (Exception ex)
                    {

                        try
                        {
                            // If the rollback itself fails, that error is logged and thrown
                            // instead, and the original exception is not logged.
                            tran.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            MohsService.log.ErrorException("An exception of type " + ex2.GetType() +
                                                    " was encountered while attempting to roll back the transaction.",ex2);
                            throw new HttpError(HttpStatusCode.BadRequest,
                                new ArgumentException("Transaction failed", ex2));

                        }

                        MohsService.log.ErrorException("An exception of type " + ex.GetType() +
                                                " was encountered while deleting the data.", ex);

                        MohsService.log.Error("Neither record was written to database.");

                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex));

                    }

                }
            }
            else
            {
                // This path opens no transaction, so nothing needs to be undone.
                MohsService.log.Warn("Can't delete moh/s cause no id had passed");
                throw new HttpError(HttpStatusCode.BadRequest,
                    new ArgumentException("Can't delete moh/s cause no id had passed"));
            }

        }

        // POST Mohs/UploadMohFile
        public PostSingleTextOrFileResponse Post(CreateMohFile request)
        {
            // On success, the response carries the id of the inserted row.
            var res = new PostSingleTextOrFileResponse();
            var mohHelper = new MohHelper();

            // Exactly one file with a non-zero length is accepted; no file, several files or an
            // empty file all get 404.
            if (RequestContext.Files.Count() == 1 && RequestContext.Files[0].ContentLength > 0)
            {
                var mohUploadedFile = RequestContext.Files[0];

                //Save uploaded file to destination dir
                string filePath = null;
                try
                {
                    //Check file size
                    mohHelper.ValidateMohFileSize(mohUploadedFile);

                    //Check file format
                    mohHelper.ValidateMohFile(request.Name, mohUploadedFile);

                    //Create dir if not exist
                    var mohRootPath = mohHelper.GetMohDirPath();
                    // The size and format checks have already passed when this point is reached;
                    // the MOH directory is created on the first upload if it does not exist.
                    if (!string.IsNullOrEmpty(mohRootPath))
                    {
                        if (!Directory.Exists(mohRootPath))
                        {
                            Directory.CreateDirectory(mohRootPath);
                            MohsService.log.Info("Directory {0} had created successfully at {1}.", mohRootPath,
                                Directory.GetCreationTime(mohRootPath));
                        }

                        //Create file path
                        filePath = mohHelper.CreateMohFilePath(request.Name);

                        //Check if file exist
                        if (File.Exists(filePath))
                        {
                            // An existing file with the same resolved name blocks the upload, so
                            // "song" and "song.mp3" collide; an existing file is replaced only
                            // through the PUT route.
                            MohsService.log.Warn(String.Format("Uploaded file already exists, use PUT for update file"));
                            throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Uploaded file already exists, use PUT for update file"));
                        }


                        //Save file to dest dir
                        using (var fileStream = File.Create(filePath))
                        {
                            // The format check left the stream at its end; rewinding makes the
                            // saved file contain the whole upload.
                            mohUploadedFile.InputStream.Position = 0;
                            mohUploadedFile.InputStream.CopyTo(fileStream);
                        }
                    }
                    else
                    {
                        MohsService.log.Warn("Cant find root dir path");
                        throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Cant find MOH root dir path"));
                    }
                }
                catch (Exception ex)
                {
                    // This catch also wraps the HttpErrors thrown above, so every failure before
                    // the insert reaches the client as 404, and at that point no row has been
                    // written.
                    MohsService.log.WarnException("Upload MOH file error", ex);
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Upload MOH file error", ex));
                }


                //Insert moh to db


                using (var tran = Db.BeginTransaction())
                {
                    try
                    {
                        //Insert to moh to DB
                        var moh = new TableMoh
                        {
                            Name = request.Name,
                            Description = request.Description
                        };

                        // The row stores request.Name as given, while the file uses its .wma form;
                        // the file-update route later finds the row by matching this stored name.
                        Db.Insert(new[] { moh });

                        //Get last insert id
                        var lastInsertId = Db.GetLastInsertId();
                        // The id is read on the same connection before Commit, so it belongs to
                        // this insert.
                        tran.Commit();
                        // Id is set only after a successful commit.
                        res.Id = lastInsertId;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            tran.Rollback();
                            // Removes the file saved above, so a failed insert leaves neither a
                            // row nor a file; if Rollback throws, this deletion is skipped.
                            mohHelper.DeleteFile(filePath);
                        }
                        catch (Exception ex2)
                        {
                            MohsService.log.ErrorException("An exception of type " + ex2.GetType() +
                                                    " was encountered while attempting to roll back the transaction.",ex2);
                            throw new HttpError(HttpStatusCode.BadRequest,
                                new ArgumentException("Insert moh/s failed", ex2));

                        }

                        MohsService.log.ErrorException("An exception of type " + ex.GetType() +
                                                " was encountered while inserting the data.", ex);

                        MohsService.log.Error("Neither record was written to database.");

                        throw new HttpError(HttpStatusCode.BadRequest,
                            new ArgumentException("Insert moh/s failed", ex));

                    }
                }
            }
            else
            {
                // The count and length rules match those of the PUT file route.
                MohsService.log.Warn(String.Format("Can upload only one non empty file each time"));
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Can upload only one non empty file each time"));
            }

            return res;
        }

        // PUT Mohs/UploadFile/{Name}
        public void Put(UpdateMohFile request)
        {
            // The PUT file route has the same one-file rule as upload, but it replaces an existing
            // file instead of refusing it.
            var mohHelper = new MohHelper();

            if (RequestContext.Files.Count() == 1 && RequestContext.Files[0].ContentLength > 0)
            {
                var mohUploadedFile = RequestContext.Files[0];


                //Save uploaded file to destination dir
                string filePath;
                byte[] originalBytes = null;
                try
                {
                    //Check file size
                    mohHelper.ValidateMohFileSize(mohUploadedFile);

                    //Check file format
                    mohHelper.ValidateMohFile(request.Name, mohUploadedFile);


                    // Rewinds after the format check so that ReplaceFile gets the upload from its
                    // first byte.
                    mohUploadedFile.InputStream.Position = 0;

                    //Create file path
                    filePath = mohHelper.CreateMohFilePath(request.Name);

                    // The old content is held in memory so the catch in the database step can
                    // write it back; when no file existed, originalBytes stays null.
                    if (File.Exists(filePath))
                        originalBytes = File.ReadAllBytes(filePath);

                    //Replace file
                    mohHelper.ReplaceFile(filePath, mohUploadedFile);

                }
                catch (Exception ex)
                {
                    MohsService.log.WarnException("Update MOH file error", ex);
                    // File errors are reported before any database work, so no transaction has
                    // been opened yet.
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Update MOH file error", ex));
                }


                //Update Moh in DB


                using (var tran = Db.BeginTransaction())
                {
                    try
                    {
                        //Get moh
                        var moh = Db.SelectParam<TableMoh>(q => q.Name.ToLower() == request.Name.ToLower()).SingleOrDefault();
                        // The name is matched case-insensitively by lowering both sides.
                        // SingleOrDefault throws if more than one row matches, and no match
                        // reaches the throw below, so the catch restores the file that was just
                        // replaced.
                        if (moh != null)
                        {
                            // Only Description changes; the name used to find the row is left as
                            // it is.
                            moh.Description = request.Description;
                            Db.Update(new[] { moh });
                        }
                        else
                            throw new ArgumentException(string.Format("Cant find MOH, Name: '{0}'",request.Name));

                        // Committing only after the update keeps the replaced file and the row in
                        // step.
                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // The file at filePath is restored to its previous content before the
                            // transaction is rolled back. If this throws, the rollback is not
                            // attempted.
                            File.WriteAllBytes(filePath, originalBytes);
                            tran.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            MohsService.log.ErrorException("An exception of type " + ex2.GetType() +
                                                    " was encountered while attempting to roll back the transaction.",ex2);
                            throw new HttpError(HttpStatusCode.BadRequest,
                                new ArgumentException("Update moh/s failed", ex2));

                        }

                        MohsService.log.ErrorException("An exception of type " + ex.GetType() +
                                                " was encountered while updating the data.", ex);

                        MohsService.log.Error("Neither record was written to database.");

                        // The client gets 400 whether the row was missing, duplicated or failed to
                        // update.
                        throw new HttpError(HttpStatusCode.BadRequest,
                            new ArgumentException("Update moh/s failed", ex));

                    }

                }
            }
            else
            {
                MohsService.log.Warn(String.Format("Can upload only one non empty file each time"));
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Can upload only one non empty file each time"));
            }
        }

        // PUT Mohs/UpdateMohDb
        public void Put(UpdateMohDb request)
        {
            using (var tran = Db.BeginTransaction())
            {
                try
                {
                    //Get exists mohs from db
                    var existsMohs = Db.GetByIds<TableMoh>(request.Mohs.Select(q => q.Id));

                    // A count mismatch means that some ids have no row or that an id is repeated,
                    // so nothing is updated; for example ids 1, 2 and 9 with no row 9 return 2
                    // rows against 3 requested and throw.
                    if (existsMohs.Count != request.Mohs.Count)
                    {
                        throw new NotSupportedException(
                            "PUT only supports modifying existing data. Use POST to insert new data");
                    }

                    foreach (var moh in request.Mohs)
                    {
                        // Names are compared ignoring case, so only a change of casing passes; any
                        // other name change aborts the whole batch through rollback. All other
                        // columns of the request object are written as given.
                        var existsMoh = existsMohs.Where(m => m.Id == moh.Id).ElementAtOrDefault(0);
                        if (existsMoh != null && existsMoh.Name.Equals(moh.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            Db.Update(new[] { moh });
                        }
                        else
                        {
                            throw new ArgumentException("Cant modify MOH Name");
                        }
                    }

                    // Commit runs only after every MOH in the request has passed the name check
                    // and been updated.
                    tran.Commit();
                }
                catch (Exception ex)
                {

                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        MohsService.log.ErrorException("An exception of type " + ex2.GetType() +
                                                " was encountered while attempting to roll back the transaction.",ex2);
                        throw new HttpError(HttpStatusCode.BadRequest,
                            new ArgumentException("Update moh/s failed", ex2));

                    }

                    MohsService.log.ErrorException("An exception of type " + ex.GetType() +
                                            " was encountered while updating the data.", ex);

                    MohsService.log.Error("Neither record was written to database.");

                    throw new HttpError(HttpStatusCode.BadRequest,
                        new ArgumentException("Update moh/s failed", ex));

                }

            }




        }
    }
}
