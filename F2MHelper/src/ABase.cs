/*
 * Gives derived objects a shared lifecycle: Init logs and registers the object with
 * Instances.Instance, Start raises LoopFlag and Stop lowers it, and Dispose goes through Stop.
 * Start, Stop and both LoopFlag accessors are synchronized on the instance, so a loop polling
 * LoopFlag sees a consistent value while another thread stops it.
 */
using System.Runtime.CompilerServices;

namespace F2MHelper
{
    public class ABase
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private bool _loopFlag;

        protected virtual void Init()
        {
            logger.Trace("Start to initialize object: {0}.", this);
            Instances.Instance.Append(this);
        }

        /// <summary>
        /// Returns whatever Stop returns; if Stop throws, the error is logged and true is still
        /// returned.
        /// </summary>
        public virtual bool Dispose()
        {
            try
            {
                logger.Info("Start to dispose the object: {0}. Start from Stop().", ToString());
                return Stop();
            }
            catch (System.Exception e)
            {
                logger.Error("Failed to stop: '{0}'. Error: '{1}'.", this, e.Message);
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual bool Start()
        {
            logger.Trace("Start method of the object: {0}", ToString());
            LoopFlag = true;
            return true; 
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual bool Stop()
        {
            logger.Info("Stop method of the object: {0}", ToString());
            LoopFlag = false;
            return true;
        }


        public bool LoopFlag
        {
              [MethodImpl(MethodImplOptions.Synchronized)]
              get { return _loopFlag; }
              [MethodImpl(MethodImplOptions.Synchronized)]
              set { _loopFlag = value; }
        }
    }
}
