/*
 * Service status singleton. It records the assembly version, the process name and the start time,
 * and registers itself as the global StatusBase. It exposes counts of faxes per folder plus the
 * seconds left until the next Ready tick.
 */
using System;
using F2MHelper;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Fax_To_Email
{
    //for single thread
    public class Status : StatusBase
    {
        #region Fields

        private static Status _instance = null;

        #endregion

        #region Public Methods

        /// <summary>
        /// Created lazily on the first call, with Init run right after construction.
        /// </summary>
        public static Status Instance()
        {
            if (_instance == null)
            {
                _instance = new Status();
                _instance.Init();
            }
            return _instance;
        }

        #endregion 

        #region Protected Methods

        protected override void Init()
        {
            base.Init();
            try
            {
                app_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                ServiceName = Process.GetCurrentProcess().ProcessName;
                // Registered as the global before the start-time lookup, so the registration
                // stands even if GetStartTime throws.
                F2MHelper.StatusBase.Global = this;
                StartTime = F2MHelper.Utils.GetStartTime(ServiceName);
            }
            catch (Exception e)
            {
                logger.Error("Failed to init Status. Error: '{0}'.", e.Message);
            }
        }

        #endregion

        #region Public Properties

        public int Success
        {
            get
            {
                // Successful faxes are counted in the Archive folder.
                return RootLength(F2MHelper.FoldersBase.Global.Archive);//Archive.Folder
            }
        }

        public int Failed
        {
            get
            {
                return RootLength(F2MHelper.FoldersBase.Global.Failed);
            }
        }

        public int Unknown
        {
            get
            {
                return RootLength(F2MHelper.FoldersBase.Global.Unknown);
            }
        }

        /// <summary>
        /// Counts only top-level XML files in Retry, not METAFILE files or subfolders. It returns 0
        /// when the folder cannot be read.
        /// </summary>
        public int Retry
        {      
            get
            {
                try
                {
                    DirectoryInfo dir = new DirectoryInfo(FoldersBase.Global.Retry);
                    return dir.GetFiles(F2MHelper.Utils.FormatString("*.{0}", FaxExtensions.XML.ToString()), SearchOption.TopDirectoryOnly).Length;
                }
                catch (Exception e)
                {
                    logger.Warn("Failed to get status xml files count into directory {0}. Error: {1}.", F2MHelper.FoldersBase.Global.Retry, e.Message);
                }
                return 0;
            }
        }

        /// <summary>
        /// Example: a WakeupTime 45.7 seconds ahead gives 45, because the cast truncates. A wakeup
        /// in the past, including the default value before the first Ready tick, gives 0.
        /// </summary>
        public int Interval
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                try
                {
                    DateTime wakeup = ReadyTimer.Instance.WakeupTime;
                    DateTime now = DateTime.Now;

                    TimeSpan ts = wakeup.Subtract(now);
                    int i = (int)ts.TotalSeconds;
                    return i > 0 ? i : 0;                   
                }
                catch (Exception e)
                {
                    logger.Warn("Failed to get status interval. Error: {0}", e.Message);
                }
                return 0;
            }
        }

        #endregion
    }
}
