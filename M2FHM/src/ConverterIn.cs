/*
 * Singleton timer that, on each tick, passes control to ConverterInFolder to process incoming
 * converter files. It takes its interval from TIMER_TIMEOUT and its root from Converter.FolderIn.
 * It uses the same attach, detach and raise pattern for its handlers as the other timers.
 */
using F2MHelper;

namespace M2FHM
{
	public class ConverterIn : SSimpleTimer
	{
		protected static readonly ConverterIn _instance = new ConverterIn();

		protected event CoInTimerHandler _timerHandler;
		protected event CoInFolderHandler _folderHandler;

		protected string in_folder;
		protected string mail_folder;

		#region Preferences

		private ConverterIn()
		{
			Init();
		}

		public static ConverterIn Instance
		{
			get { return _instance; }
		}

		#endregion

		#region Init

		protected override void Init()
		{
			base.Init();

			SetProperties(
				GetType().Name,
				Configurations.Instance.GetInt(ConfigRequiredNames.TIMER_TIMEOUT));

			Root = Converter.Instance.FolderIn;
		}

		#endregion

		#region Actions

		public override void TimerRaised()
		{
			// The work is fully delegated: this timer passes null and does nothing else on a tick.
			ConverterInFolder.Instance.HandleFolder(null);
		}

		#endregion

		#region Handling

		public override void CreateHandler()
		{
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
			// Fires only when a handler is attached, with a new object as the sender.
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
