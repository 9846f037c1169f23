/*
 * Performs disk operations for prompt files: replacing an existing file from an uploaded stream
 * while keeping a backup copy, looking up a file, joining path segments and deleting a file.
 * Failures meant for a client become ServiceStack HttpError responses, 404 for replacing a missing
 * file and 400 for a failed delete, and are logged through the shared class logger.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using NLog;
using ServiceStack.Common.Web;
using ServiceStack.ServiceHost;

namespace Ivr.ServiceInterface
{
    public class FilesHelper
    {
        static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Directory that holds the executing assembly, taken from its CodeBase URI converted to a
        /// local file path and computed once at type initialization.
        /// </summary>
        public static string AppPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
       
        /// <summary>
        /// This method replace the existing file, the method makes a copy of the existing file in case of downtime.
        /// </summary>
        public void ReplaceFile (string path, IFile uploadedFile)
        {
            if (File.Exists(path))
            {
                // The backup sits beside the original with 'temp' appended to the full name, e.g.
                // 'a.wav' becomes 'a.wavtemp'.
                var tempPath = path+"temp";
                // A backup left over from an earlier run is removed first, because File.Move
                // throws when the destination already exists.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
                //create a temp file in case the replace fails so the user wont lose his existing file
                File.Move(path, tempPath);

                try
                {
                    using (FileStream fileStream = File.Create(path))
                    {
                        uploadedFile.InputStream.CopyTo(fileStream);
                    }
                }
                catch
                {
                    //restore the existing file when the replace fails
                    File.Delete(path);
                    // The partly written new file is deleted first so the backup can be moved back
                    // under the original name; the bare throw keeps the original exception and its
                    // stack trace.
                    File.Move(tempPath, path);
                    throw;
                }
                //clean temp file if everything was successful
                File.Delete(tempPath);
            }
            else
            {
                log.Warn("File you are trying to replace doesnt exists, for upload new files use POST");
                // Only existing files can be replaced; a missing path becomes a 404 so callers are
                // steered to the create operation.
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("File you are trying to replace doesnt exists, for upload new files use POST"));
            }            
        }

        public FileInfo GetFileInfo(string filePath)
        {            
            try
            {
                if (File.Exists(filePath))
                {
                   return new FileInfo(filePath);  
                }
                else                
                {
                    // A missing file yields null rather than an exception, so callers must check
                    // the result.
                    return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string CombinePaths(params string[] paths)
        {
            if (paths == null)
            {
                throw new ArgumentNullException("paths");
            }
            // Folds the segments left to right, e.g. ("a","b","c") becomes
            // Combine(Combine("a","b"),"c"); an empty array makes Aggregate throw
            // InvalidOperationException, and a rooted later segment discards everything before it,
            // as Path.Combine does.
            return paths.Aggregate(Path.Combine);
        }
        
        public void DeleteFile(string path)
        {
            try
            {
                // File.Delete does not throw for a path that does not exist, so only real failures
                // such as access or invalid-path errors reach the catch and become a 400.
                System.IO.File.Delete(path);
            }
            catch (Exception ex)
            {
                log.WarnException(String.Format("error while delete file: '{0}'", path), ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error while delete file: '{0}'",path, ex));
            }            
        }
    }
}
