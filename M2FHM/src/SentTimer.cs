/*
 * Singleton timer that periodically processes the sent-OK folder. Init configures the base timer
 * with the class name and the configured timeout and sets its root folder. CreateHandler
 * subscribes the base class's sel and fol handlers to two internal events. HandleTimerElapsed and
 * RaiseFolderHandled then raise those events, passing this timer in the event arguments.
 */
using System;
using NLog;
using F2MHelper;

namespace M2FHM
{
    public class SentTimer : SSimpleTimer
    {   
		private static readonly SentTimer _instance = new SentTimer();

		private SentTimer () 
		{
			this.Init ();
		}

		public static SentTimer Instance 
		{
			get 
			{ 
				return _instance; 
			}
		}

		protected override void Init () 
		{
			base.Init ();

			base.SetProperties (this.GetType().Name, 
				Configurations.Instance.GetInt (ConfigRequiredNames.TIMER_TIMEOUT));

			base.Root = Folders.Instance.SentOk;
		}

		/// <summary>
		/// Handles the sent folders, passing null as the argument.
		/// </summary>
		public override void TimerRaised ()
		{
			SentFolders.Instance.HandleFolder(null);
		}

		public override void CreateHandler ()
		{
			_timerHandler		+= new SentTimerHandler(this.sel.HandleTimer);
			_folderHandler		+= new SentFolderHandler(this.fol.HandleFolder);
		}

		/// <summary>
		/// Removes the same handlers CreateHandler added, so pairing the two calls keeps
		/// subscriptions from piling up.
		/// </summary>
		public override void DisposeHandler ()
		{
			_timerHandler		-= new SentTimerHandler(this.sel.HandleTimer);
			_folderHandler		-= new SentFolderHandler(this.fol.HandleFolder);
		}

		public override void RaiseFolderHandled ()
		{
			SSimpleTimerEventArgs arg = new SSimpleTimerEventArgs (this);

			/// Raise to internal method.
			if (_folderHandler != null)
			{
				_folderHandler(new Object(), arg);
			}
		}

		protected override void HandleTimerElapsed ()
		{
			SSimpleTimerEventArgs arg = new SSimpleTimerEventArgs (this);

			/// Raise to internal method.
			if (_timerHandler != null)
			{
				_timerHandler(new Object(), arg);
			}
		}

		protected event SentTimerHandler _timerHandler;
		protected event SentFolderHandler _folderHandler;
	}
}
