using System;
using System.Xml.Linq;
using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// Clean-up timer: once a day, at its Hour, it asks the web admin for the delete info (getDeleteInfo) and,
    /// for each item, deletes the folders (deleteDir) or cleans the folders (cleanDir) of dir
    /// older than days, or runs a file (runFile).
    /// </summary>
    public abstract class F2MBase : SSimpleTimer
    {
        public int Hour { get; protected set; }

        protected override void Init()
        {
            base.Init();
            Hour = ConfigAppSettings.Instance.delete_archive_hour;
            SetProperties(GetType().Name, 60);
        }

        // The day of the last run: the clean-up runs once a day.
        protected DateTime _lastRun;

        public override void TimerRaised()
        {
            if (DateTime.Now.Hour != Hour || _lastRun == DateTime.Today)
                return;
            _lastRun = DateTime.Today;
            XElement[] items = WebRequestManager.GetDeleteInfo(Configurations.Instance.WebAdminUriBuilder);
            if (items == null)
                return;
            foreach (XElement item in items)
            {
                string action = (string)item.Attribute(WatchFaxElements.action.ToString());
                string dir = (string)item.Attribute(WatchFaxElements.dir.ToString());
                var offset = new DeleteFoldersOffset(Utils.GetInt((string)item.Attribute(WatchFaxElements.days.ToString()), ConfigAppSettings.Instance.delete_archive_after));
                logger.Info("Delete info: action = {0}, dir = {1}, older than {2}.", action, dir, offset.DeleteAfter);
                if (action == WatchFaxElements.deleteDir.ToString())
                    FoldersBase.DeleteDirsAfter(dir, offset);
                else if (action == WatchFaxElements.cleanDir.ToString())
                    FoldersBase.CleanFoldersAfter(dir, offset);
                else if (action == WatchFaxElements.runFile.ToString())
                    new RunFile((string)item.Attribute(WatchFaxElements.filePath.ToString()), (string)item.Attribute(WatchFaxElements.fileArgs.ToString()),
                        Utils.GetInt((string)item.Attribute(WatchFaxElements.fileProcessTimeout.ToString()), 0)).Run();
            }
        }
    }
}
