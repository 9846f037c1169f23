/*
 * Drives periodic folder processing with three SSimpleTimer singletons: ReadyTimer, ConverterErr
 * and EmailTimer. Each takes its interval from Configurations, sets Root to the folder it watches,
 * and on TimerRaised calls the matching folder singleton. Each owns two events that CreateHandler
 * subscribes to sel.HandleTimer and fol.HandleFolder and DisposeHandler unsubscribes.
 * HandleTimerElapsed and RaiseFolderHandled raise them with a fresh object as sender and the timer
 * itself in the arguments. JsonFax is a JsonFaxOut whose short constructors default to the
 * SourceFolder root, and it only traces CDR changes.
 */
using NLog;
using System;
using System.Linq;
using System.Timers;
using F2MHelper;

namespace M2FHM
{
    /// <summary>
    /// Polls the Ready folder at the required TIMER_TIMEOUT interval and passes a null argument to
    /// ReadyFolders.HandleFolder.
    /// </summary>
    public class ReadyTimer : SSimpleTimer
    {
        #region members

        private readonly static ReadyTimer _instance = new ReadyTimer(); //thread safe singleton

        /// <summary>
        /// The event is protected, so subscribers are added only through CreateHandler.
        /// </summary>
        protected event ReadyTimerHandler _timerHandler;

        protected event ReadyFolderHandler _folderHandler;

        #endregion

        #region properties

        private ReadyTimer() { Init(); }

        public static ReadyTimer Instance { get { return _instance; } }

        #endregion

        #region interfaces

        protected override void Init()
        {
            base.Init();
            SetProperties(this.GetType().Name, Configurations.Instance.GetInt(ConfigRequiredNames.TIMER_TIMEOUT));
            Root = Folders.Instance.Ready;
        }

        public override void TimerRaised()
        {
            ReadyFolders.Instance.HandleFolder(null);
        }

        /// <summary>
        /// Each call adds one more subscription to both events; without a matching DisposeHandler,
        /// a repeated call makes every raise run the handler twice.
        /// </summary>
        public override void CreateHandler()
        {
            _timerHandler += this.sel.HandleTimer;
            _folderHandler += this.fol.HandleFolder;
        }

        /// <summary>
        /// Removing a handler that was never added does nothing, so this is harmless before
        /// CreateHandler.
        /// </summary>
        public override void DisposeHandler()
        {
            _timerHandler -= this.sel.HandleTimer;
            _folderHandler -= this.fol.HandleFolder;
        }

        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);
            // The null check skips the raise when nothing is subscribed; invoking a null event
            // would throw.
            if (_folderHandler != null)
            {
                _folderHandler(new object(), e);
            }
        }

        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);
            if (_timerHandler != null)
            {
                _timerHandler(new object(), e);
            }
        }

        #endregion
    }

    /// <summary>
    /// Same scheme as ReadyTimer for the converter's error folder, logging Init and each tick at
    /// info level.
    /// </summary>
    public class ConverterErr : SSimpleTimer
    {
        #region members

        protected readonly static ConverterErr _instance = new ConverterErr(); //thread safe singleton

        protected event CoErrTimerHandler _timerHandler;

        protected event CoErrFolderHandler _folderHandler;

        #endregion

        #region properties

        private ConverterErr() { Init(); }

        public static ConverterErr Instance { get { return _instance; } }

        #endregion

        #region interfaces

        protected override void Init()
        {
            base.Init();
            SetProperties(this.GetType().Name, Configurations.Instance.GetInt(ConfigRequiredNames.TIMER_TIMEOUT));
            Root = Converter.Instance.FolderError;
            logger.Info("ConverterErr.Init");
        }

        public override void TimerRaised()
        {
            logger.Info("ConverterErr.TimerRaised");
            ConverterErrFolder.Instance.HandleFolder(null);
        }

        public override void CreateHandler()
        {
            _timerHandler += this.sel.HandleTimer;
            _folderHandler += this.fol.HandleFolder;
        }

        public override void DisposeHandler()
        {
            _timerHandler -= this.sel.HandleTimer;
            _folderHandler -= this.fol.HandleFolder;
        }

        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);
            if (_folderHandler != null)
            {
                _folderHandler(new object(), e);
            }
        }

        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);
            if (_timerHandler != null)
            {
                _timerHandler(new object(), e);
            }
        }

        #endregion
    }

    /// <summary>
    /// Constructors without a root argument use SourceFolder.Instance.Folder as the root.
    /// </summary>
    public class JsonFax : JsonFaxOut
    {
        public JsonFax(long _id, string number) : base(SourceFolder.Instance.Folder, _id, number) { }
        public JsonFax(long _id) : base(SourceFolder.Instance.Folder, _id) {   }
        public JsonFax(string root, long _id, string number) : base(root, _id, number) { }
        public JsonFax(string root, long _id) : base(root, _id) {   }
        public JsonFax(string filepath) : base(filepath) {   }
        public JsonFax(object from) : base(from) {  }
        public JsonFax() { }

        /// <summary>
        /// Only writes a trace entry, naming a JsonFax by its messageId and any other fax by its
        /// FilePath; no property is changed.
        /// </summary>
        public override void ChangeCdr(JsonChangedEventArgs e)
        {
            if (e.Fax is JsonFax)
            {
                JsonFax fax = e.Fax as JsonFax;
                logger.Trace("ChangeCdr  raised. {0}", fax.messageId, e.PropertyName, e.PropertyValue);
                return;
            }
            logger.Trace("ChangeCdr  raised. {0}", e.Fax.FilePath, e.PropertyName, e.PropertyValue);
        }
    }

    /// <summary>
    /// Polls the email folder. Unlike the other timers, it takes its interval from the optional
    /// TIMER_TIMEOUT_EMAIL setting, calls EmailFolder.Handle, and is internal to the assembly.
    /// </summary>
    class EmailTimer : SSimpleTimer
    {
        #region members

        private readonly static EmailTimer _instance = new EmailTimer(); //thread safe singleton

        protected event EmailTimerHandler _timerHandler;

        protected event EmailFolderHandler _folderHandler;

        #endregion

        #region properties

        private EmailTimer() { Init(); }

        public static EmailTimer Instance { get { return _instance; } }

        #endregion

        #region interfaces

        protected override void Init()
        {
            base.Init();
            SetProperties(this.GetType().Name, Configurations.Instance.GetInt(ConfigOptionalNames.TIMER_TIMEOUT_EMAIL));
            Root = Folders.Instance.EmailFolder;
        }

        public override void TimerRaised()
        {
            EmailFolder.Instance.Handle();
        }

        public override void CreateHandler()
        {
            _timerHandler += this.sel.HandleTimer;
            _folderHandler += this.fol.HandleFolder;
        }

        public override void DisposeHandler()
        {
            _timerHandler -= this.sel.HandleTimer;
            _folderHandler -= this.fol.HandleFolder;
        }

        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);
            if (_folderHandler != null)
            {
                _folderHandler(new object(), e);
            }
        }

        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);
            if (_timerHandler != null)
            {
                _timerHandler(new object(), e);
            }
        }

        #endregion
    }
}
