/*
 * Resolves MOH names to .wma paths inside a directory taken from configuration, checks uploaded
 * files for size and for whether they open as WMA, and builds the list that pairs each TableMoh
 * row with metadata of its file on disk. MohsService uses it for path building, upload checks and
 * listing. Both checks read the upload stream, and the format check leaves it at its end, which is
 * why callers rewind it before saving. File lookup and deletion come from the inherited
 * FilesHelper members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Ivr.Common.Config;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.Common.Web;
using ServiceStack.ServiceHost;


namespace Ivr.ServiceInterface
{
    public class MohHelper : FilesHelper
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Given without a dot, because Path.ChangeExtension adds the separator itself.
        /// </summary>
        public static string Wma = "wma";

        /// <summary>
        /// Only the file-name part of name is kept, so directory parts are dropped, and the
        /// extension is forced to wma; for example "a/b/song.mp3" and "song" both become "song.wma"
        /// inside the MOH directory.
        /// </summary>
        public string CreateMohFilePath(string name)
        {
            string fileNameInc = Path.GetFileName(name);
            return Path.ChangeExtension(Path.Combine(GetMohDirPath(), fileNameInc), MohHelper.Wma);
        }

        public void ValidateMohFileSize(IFile uploadedFile)
        {
            // The limit is in bytes and the comparison is strict, so a file exactly
            // mohsMaxFileSize bytes long passes.
            long maxFileSize = AppConfig.Instance.SystemConfig.mohsMaxFileSize;
            if (uploadedFile.InputStream.Length > maxFileSize)
            {
                MohHelper.log.Warn(String.Format("File size '{0}' bytes, is bigger than max allowed file size '{1}' bytes. ", uploadedFile.InputStream.Length, maxFileSize));
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(String.Format("File size '{0}' bytes, is bigger than max allowed file size '{1}' bytes. ", uploadedFile.InputStream.Length,maxFileSize)));
            }
        }

        public void ValidateMohFile(string fileName,IFile uploadedFile)
        {
            WmaFileSource wmaFileSource = null;
            var filesHelper = new FilesHelper();
            // The format check runs on a temporary copy under a random name, so the MOH directory
            // is not touched while checking.
            var checkFilePath = Path.Combine(Path.GetTempPath(),
                Path.ChangeExtension(Path.GetRandomFileName(), MohHelper.Wma));

            //Save to destination dir
            using (var fileStream = File.Create(checkFilePath))
            {
                // Copies from the stream's current position to its end and leaves it there, so
                // callers must reset Position before reading the upload again.
                uploadedFile.InputStream.CopyTo(fileStream);
            }


            //WmaFile check
            try
            {
                wmaFileSource = new WmaFileSource(checkFilePath);
                // The Begin and End calls are made back to back, so preparation runs
                // synchronously; a file that the source cannot prepare throws here, and the
                // exception is logged and rethrown.
                wmaFileSource.EndPrepareSource(wmaFileSource.BeginPrepareSource(MediaSourceOpenMode.Unbuffered, null, null));
            }
            catch (Exception ex)
            {
                MohHelper.log.WarnException("Error:",ex);
                throw ex;
            }
            finally
            {
                if(wmaFileSource!=null)
                    wmaFileSource.Close();

                // The temporary copy is removed, once closed, whether the check passes or fails.
                filesHelper.DeleteFile(checkFilePath);
            }
        }


        /// <summary>
        /// Each row keeps its place in the result even when its file is missing: a null from
        /// GetFileInfo leads to null file fields, while any exception aborts the whole list as a
        /// 400.
        /// </summary>
        public List<MohAndFileInfo> CreateMohFileInfoList(List<TableMoh> mohs)
        {
            var res = new List<MohAndFileInfo>();
           

            foreach (var moh in mohs)
            {
                MyFileInfo myFileInfo = null;
                try
                {
                    var filePath =this.CreateMohFilePath(moh.Name);
                    var fileInfo = GetFileInfo(filePath);

                    if (fileInfo != null)
                    {
                        myFileInfo = new MyFileInfo()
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
                    MohHelper.log.WarnException("error in CreateMohFileInfoList", ex);
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in CreateMohFileInfoList", ex));
                }
            

                var mohAndFileInfo = CreateMohAndFileInfo(myFileInfo, moh);
                res.Add(mohAndFileInfo);
            }
            return res;
        }

        /// <summary>
        /// Copies the row's Id, Name, Description and Data; the four file fields come from
        /// myFileInfo, or are null when no file was found.
        /// </summary>
        private MohAndFileInfo CreateMohAndFileInfo(MyFileInfo myFileInfo, TableMoh moh)
        {
            MohAndFileInfo mohAndFileInfo;
            if (myFileInfo != null)
            {
                mohAndFileInfo = new MohAndFileInfo()
                {
                    Id = moh.Id,
                    Name = moh.Name,
                    Description = moh.Description,
                    Data = moh.Data,
                    FullName = myFileInfo.FullName,
                    CreationTime = myFileInfo.CreationTime,
                    LastWriteTime = myFileInfo.LastWriteTime,
                    Length = myFileInfo.Length
                };
            }
            else
            {
                mohAndFileInfo = new MohAndFileInfo()
                {
                    Id = moh.Id,
                    Name = moh.Name,
                    Description = moh.Description,
                    Data = moh.Data,
                    FullName = null,
                    CreationTime = null,
                    LastWriteTime = null,
                    Length = null
                };
            }

            return mohAndFileInfo;

        }


        /// <summary>
        /// The configured directory name is joined to FilesHelper.AppPath, and Uri.LocalPath gives
        /// the local path form; new Uri needs an absolute path, so a relative combination throws
        /// UriFormatException.
        /// </summary>
        public string GetMohDirPath()
        {
            var pathUri = new Uri(Path.Combine(FilesHelper.AppPath, GetMohDirNameFromConfig()));
            return pathUri.LocalPath;
         
        }

        public string GetMohDirNameFromConfig()
        {
            // Read from AppConfig.Instance on every call; nothing is cached in this class.
            var dir = AppConfig.Instance.SystemRestrictedConfig.MohsDirName;
            return dir;
        }
    }
}
