/*
 * Two singletons: an error store and an alarm object. The error store moves or copies a failed
 * fax's files into a configured errors folder, grouped by message id. The alarm object is
 * initialised with a fixed startup file name. ErrorStore reads its folder once, at construction.
 * Move relocates whole directories or single files, while Copy gathers the original mail file plus
 * any source and converter-error files for an id.
 */
using System;
using System.IO;
using System.ServiceProcess;
using hMailServer;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.Data.SQLite;
using System.Data.Common;
using System.Net.Sockets;
using System.Configuration.Install;
using F2MHelper;
using F2MHelpers;

namespace M2FHM
{
	public class ErrorStore
	{
		public string Folder;

		protected static Logger logger = LogManager.GetCurrentClassLogger();

		static readonly ErrorStore _instance = new ErrorStore();

		private ErrorStore() 
		{
			this.Init();
		}

		public static ErrorStore Instance 
		{ 
			get { return _instance; }
		}

		protected void Init () 
		{
			Folder = Folders.Instance.ErrorsStoreFolder;
		}

        public void Move(DirectoryInfo dir)
        {
            logger.Warn("Found unknown or old folder: {0}. Move to error store folder: {1}.", dir == null ? "" : dir.FullName, Folder);
            Utils.MoveDirectoryFolder(dir, Folder);
        }

        /// <summary>
        /// Files whose name yields no positive id are left in place. Otherwise the file goes into a
        /// subfolder of the error store named after the id.
        /// </summary>
        public void Move(FileInfo info)
        {
            if (info == null)
            {
                return;
            }

            long id = Utils.GetLong(Utils.GetId(info.Name), 0);
            if (id > 0)
            {
                logger.Warn(" Move invalid or old file: {0} to error store folder: {1}", info.FullName, Folder);
                Utils.MoveFile2Folder(info, Utils.Combine(Folder, id));
            }
        }
        /// <summary>
        /// Parses the id from the file name; info must not be null. A name without an id gives 0,
        /// which Copy(long) ignores.
        /// </summary>
        public void Copy(FileInfo info)
        {
            Copy(Utils.GetLong(Utils.GetId(info.Name), 0));
        }

        /// <summary>
        /// The mail file is copied only when the message exists and its file is on disk. The source
        /// and converter-error files are copied in either case. Any exception is logged and
        /// swallowed, so the copy can end part-way.
        /// </summary>
        public void Copy(long id)
        {
            if (id == 0)
                return;

            try
            {
                string folder = FoldersBase.GetPath (Folder,  id);

                Message msg = HMailServer.Instance.GetMessage(id);
                if (msg != null)
                {
                    if (File.Exists(msg.Filename))
                    {
                        FileInfo fileInfo = new FileInfo(msg.Filename);
                        if (fileInfo.Exists)
                        {
                            Utils.Copy(msg.Filename, Utils.Combine(folder, fileInfo.Name), false);
                        }
                    }
                }

                SourceFolder.Instance.CopyAllByIdToFolder(id, Folder);
                Utils.CopyAllByIdToFolder(ConverterErrFolder.Instance.Folder, id, Folder);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to copy failed fax id = {0}. Error = {1}", id, ex.Message);
            }
        }
	}

}

namespace M2FHM
{
	class AlarmM2FHM : AlarmBase
	{
		/// <summary>
		/// File name handed to the alarm base class at construction.
		/// </summary>
		public const string ALARM_M2FHM		= "startingm2fhm.txt";
		private static readonly AlarmM2FHM _instance = new AlarmM2FHM();

		private AlarmM2FHM () 
		{
			this.Init (ALARM_M2FHM);
		}

		public static AlarmM2FHM Instance 
		{ 
			get { return _instance; }
		}

		public override bool Dispose()
		{
			return base.Dispose();
		}
	}
}
