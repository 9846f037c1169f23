/*
 * Per-message caches keyed by message ID, each a singleton that registers itself with
 * LictInstnceCleaner on creation so that entries can later be dropped through DeleteId.
 * AMessageNumbers stores a list computed once per ID by the subclass's GetList. SMessageNumbers
 * fills it with a message's fax numbers. SValidNumbers keeps only those whose BaseXml loads as
 * valid, so it depends on SMessageNumbers. CreateTimeSeconds stores the epoch seconds of the first
 * request for each ID. IDs reported by CleanArray.HasId bypass every cache and are never stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using F2MHelper;

namespace M2FHM
{
    public abstract class AMessageNumbers : IListInstnceCleaner
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected Object _lockObject = new Object();

        /// <summary>
        /// Cached result per message ID; guarded by _lockObject.
        /// </summary>
        protected Dictionary<long, List<string>> numbers = new Dictionary<long, List<string>>();
       
        protected AMessageNumbers()
        {
        }
        protected abstract List<string> GetList(long id);

        /// <summary>
        /// On the first call for an ID, GetList runs inside the lock and its result (an empty list
        /// if null) is stored; later calls return the same list object, so callers share it. If
        /// GetList throws, the error is logged, nothing is stored and an empty list is returned, so
        /// the next call tries again.
        /// </summary>
        public List<string> GetOrAdd(long id)
        {
            // IDs flagged by CleanArray get a fresh empty list without touching the cache.
            if (F2MHelper.CleanArray.Instance.HasId(id))
            {
                return new List<string>();
            }
            lock (_lockObject)
            {
                try
                {
                    if (!numbers.ContainsKey(id))
                    {
                        List<string> list = GetList(id);
                        if (list == null)
                        {
                            list = new List<string>();
                        }
                        numbers.Add(id, list);
                    }
                    if (numbers.ContainsKey(id))
                    {
                        return numbers[id];
                    }
                }
                catch (Exception ee)
                {
                    logger.Error("Failed to get or add email valid numbers from message ID = {0}. Error: {1}", id, ee.Message);
                }
            }
            return new List<string>();
        }
        /// <summary>
        /// Drops the cached list for an ID; an unknown ID is ignored.
        /// </summary>
        public void Delete(long id)
        {
            lock (_lockObject)
            {
                try
                {
                    if (numbers.ContainsKey(id))
                    {
                        numbers.Remove(id);
                    }
                }
                catch (Exception ee)
                {
                    logger.Error("Failed to get or add email valid numbers from message ID = {0}. Error: {1}", id, ee.Message);
                }
            }
        }

        public void AddToLict()
        {
            LictInstnceCleaner.Instance.Add(this);
        }

        /// <summary>
        /// Entry point for the cleaner; an ID that converts to 0 or less is ignored.
        /// </summary>
        public void DeleteId(Object id)
        {
            long lID = Utils.GetLong(id, 0);
            if (lID > 0)
            {
                Delete(lID);
            }
        }
    }

    public class SMessageNumbers : AMessageNumbers
    {
        private static readonly SMessageNumbers _instance = new SMessageNumbers();
        private SMessageNumbers()
        {
            AddToLict();
        }
        public static SMessageNumbers Instance
        {
            get
            {
                return SMessageNumbers._instance;
            }
        }

        /// <summary>
        /// The message may not be found; FaxToNumbers then logs and returns an empty list, which is
        /// cached as is.
        /// </summary>
        protected override List<string> GetList(long id)
        {
            
            hMailServer.Message msg = HMailServer.Instance.GetMessage(id);
            return MailUtils.FaxToNumbers(msg);
        }
    }

    public class SValidNumbers : AMessageNumbers
    {
        private static readonly SValidNumbers _instance = new SValidNumbers();
        private SValidNumbers()
        {
            AddToLict();
        }
        public static SValidNumbers Instance
        {
            get
            {
                return SValidNumbers._instance;
            }
        }

        /// <summary>
        /// Takes the recipient numbers from SMessageNumbers, which uses its own lock, so this call
        /// inside GetOrAdd does not deadlock. Each number whose BaseXml loads as valid is kept, and
        /// each invalid one is passed to SourceFolder to be marked handled. Cover page paths are
        /// then created for the valid list.
        /// </summary>
        protected override List<string> GetList(long id)
        {

            try
            {
                List<string> numbers = SMessageNumbers.Instance.GetOrAdd(id);

                // With no numbers, no BaseXml is loaded and no cover page paths are created.
                if (numbers.Count == 0)
                {
                    return new List<string>();
                }
                BaseXml xml;
                List<string> valids = new List<string>();
                foreach (string number in numbers)
                {
                    logger.Info("Start to load the number: {0}. ID = {1}.", number, id);
                    xml = new BaseXml(id, number);
                    xml.Load();
                    if (xml.IsValid)
                    {
                        valids.Add(number);
                    }
                    else
                    {
                        SourceFolder.Instance.SetInvalidNumberHandled(xml);
                    }

                }
                CoverPageFolders.Instance.CreatePaths(id, valids);

                return valids;
            }
            catch (Exception ee)
            {
                logger.Error("Failed to get list of valid numbers by ID = {0}. Error: {1}", id, ee.Message);
                // Rethrown so GetOrAdd logs it and stores nothing for this ID.
                throw;
            }
        }
    }

    public class CreateTimeSeconds : IListInstnceCleaner
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected Object _lockObject = new Object();

        /// <summary>
        /// First-request time per message ID, in seconds since 1970 UTC; guarded by _lockObject.
        /// </summary>
        protected Dictionary<long, long> _seconds = new Dictionary<long, long>();
        private static readonly CreateTimeSeconds _instance = new CreateTimeSeconds();
        private CreateTimeSeconds()
        {
            AddToLict();
        }
        public static CreateTimeSeconds Instance
        {
            get
            {
                return CreateTimeSeconds._instance;
            }
        }

        /// <summary>
        /// Returns the time first recorded for an ID, so repeated calls give the same value until
        /// Delete removes it. ID 0 or an ID flagged by CleanArray gets the current time on every
        /// call and is never stored.
        /// </summary>
        public long GetOrAdd(long id)
        {
            if (F2MHelper.CleanArray.Instance.HasId(id) || id == 0)
            {
                return F2MHelper.Utils.GetSecondsUTCFrom1970();
            }
            lock (_lockObject)
            {
                try
                {
                    if (!_seconds.ContainsKey(id))
                    {
                        _seconds.Add(id, F2MHelper.Utils.GetSecondsUTCFrom1970());
                    }
                    if (_seconds.ContainsKey(id))
                    {
                        return _seconds[id];
                    }
                }
                catch (Exception ee)
                {
                    logger.Error("Failed to get or add email valid numbers from message ID = {0}. Error: {1}", id, ee.Message);
                }
            }
            return F2MHelper.Utils.GetSecondsUTCFrom1970();
        }
        public void Delete(long id)
        {
            lock (_lockObject)
            {
                try
                {
                    if (_seconds.ContainsKey(id))
                    {
                        _seconds.Remove(id);
                    }
                }
                catch (Exception ee)
                {
                    logger.Error("Failed to get or add email valid numbers from message ID = {0}. Error: {1}", id, ee.Message);
                }
            }
        }

        public void AddToLict()
        {
            LictInstnceCleaner.Instance.Add(this);
        }

        /// <summary>
        /// Entry point for the cleaner; an ID that converts to 0 or less is ignored.
        /// </summary>
        public void DeleteId(Object id)
        {
            long lID = Utils.GetLong(id, 0);
            if (lID > 0)
            {
                Delete(lID);
            }
        }
    }
}
