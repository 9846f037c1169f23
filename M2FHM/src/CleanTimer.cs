/*
 * Periodic cleanup timer: on each tick it reads the ID list held by CleanArray and removes what is
 * tied to each ID, such as the mail message, fax and sent records, and folders. It is a
 * process-wide singleton whose constructor runs Init, so the timeout and root folder are set when
 * the instance is first used. CreateHandler and DisposeHandler attach and detach the handlers that
 * HandleTimerElapsed and RaiseFolderHandled fire.
 */
using F2MHelper;

namespace M2FHM
{
	public class CleanTimer : SSimpleTimer
	{
		private static readonly CleanTimer _instance = new CleanTimer();

		protected event CleanTimerHandler _timerHandler;
		protected event CleanFolderHandler _folderHandler;

		#region Preferences

		private CleanTimer()
		{
			Init();
		}

		public static CleanTimer Instance
		{
			get { return _instance; }
		}

		#endregion

		#region Init

		/// <summary>
		/// The timeout comes from the shared TIMER_TIMEOUT setting, and the watched root is the
		/// CleanArray folder.
		/// </summary>
		protected override void Init()
		{
			base.Init();

			Configurations config = Configurations.Instance; 	
            SetProperties(
				GetType().Name,
				config.GetInt(ConfigRequiredNames.TIMER_TIMEOUT));

			Root = CleanArray.Instance.Folder; 
		}

		#endregion

		#region Actions

		public override void TimerRaised()
		{
			var jarray = CleanArray.Instance.Ids();
			// A missing or empty list ends the tick without any work.
			if ((jarray == null) || (jarray.Items.Count == 0))
				return;
			try
			{
				long id = 0;
				foreach (string str in jarray.Items)
				{
					id = Utils.GetLong(str, 0);
					// Each ID has its own try block, so a failure is logged and the loop moves on
					// to the next ID.
					try
					{
						// IDs below 1 only get their folders cleaned and are removed from
						// CleanArray.
						if (id < 1)
						{
							Folders.Instance.CleanFolders(id);
							CleanArray.Instance.Delete(id);

							continue;
						}

						// Clean messages
						HMailServer.Instance.DeleteMessage(id);

						// Clean fax
						FaxItems.Instance.Remove(id);

						// Clean sent
						SentItems.Instance.Remove(id);

						// Clean folders
						Folders.Instance.CleanFolders(id);

						LictInstnceCleaner.Instance.Delete(id);
					}
					catch (System.Exception ex)
					{
						logger.Error("Failed to clean folders, files and resources of the ID = {0}. Error: {1}.", id,
							ex.Message);
					}
				}
			}
			catch (System.Exception ex)
			{
				logger.Error("Failed to clean folders, files and resources by file ids: {0}. Error: {1}.",
					CleanArray.Instance.FilePath, ex.Message);
			}
		}

		#endregion

		#region Handling

		public override void CreateHandler()
		{
			// Each call adds one more subscription, so pair it with one DisposeHandler call or a
			// handler will be invoked twice.
			_timerHandler += sel.HandleTimer;
			_folderHandler += fol.HandleFolder;
		}

		public override void DisposeHandler()
		{
			_timerHandler -= sel.HandleTimer;
			_folderHandler -= fol.HandleFolder;
		}

		public override void RaiseFolderHandled()
		{
			SSimpleTimerEventArgs args = new SSimpleTimerEventArgs(this);
			// The null check skips the raise when nothing is subscribed; the sender is a new
			// object and the args carry this timer.
			if (_folderHandler != null)
				_folderHandler(new object(), args);
		}

		protected override void HandleTimerElapsed()
		{
			SSimpleTimerEventArgs args = new SSimpleTimerEventArgs(this);
			if (_timerHandler != null)
				_timerHandler(new object(), args);
		}

		#endregion
	}
}
