/*
 * Thread-safe singleton that remembers up to 300 message IDs, dropping the oldest first once the
 * list grows past that. Add, HasId and Clear all lock the same object, so lookups never see a list
 * half-trimmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace M2FHM
{
    public class DeletedMessageIds
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly DeletedMessageIds _instance = new DeletedMessageIds();
        /// <summary>
        /// Kept in insertion order; index 0 is always the oldest ID still held.
        /// </summary>
        protected List<long> _list = new List<long>();

        protected Object _lockObject = new Object();

        private DeletedMessageIds()
        {

        }

        public static DeletedMessageIds Instance
        {
            get
            {
                return DeletedMessageIds._instance;
            }
        }

        public void Add(long id)
        {
            lock (_lockObject)
            {
                try
                {
                    // A duplicate ID is ignored and keeps its old position, so re-adding does not
                    // protect it from being dropped.
                    if (!_list.Contains(id))
                    {
                        _list.Add(id);
                    }
                }
                catch { }
                // Number of entries over the cap of 300; with 301 entries this is 1 and one ID is
                // removed from the front.
                int count = _list.Count - 300;
                if (count < 1)
                {
                    return;
                }
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        _list.RemoveAt(0);//first in first out
                    }
                    catch (Exception ee)
                    {
                        logger.Error("Failed to delete first element from list. Error : {0}", ee.Message);
                    }
                }
            }
        }
        public bool HasId(long id)
        {
            lock (_lockObject)
            {
                try
                {
                    // Linear search over at most 300 entries.
                    return _list.Contains(id);
                }
                catch { }
            }
            return false;
        }

        public void Clear()
        {
            lock (_lockObject)
            {
                // An empty list returns early.
                if (_list.Count == 0)
                {
                    return;
                }
                try
                {
                    _list.Clear();
                }
                catch { }
                _list.Clear();
            }
        }
    }
}
