/*
 * Keeps one shared list of IListInstnceCleaner objects and asks each to drop its data for an id.
 * Delete exposes that id through CurrentID while it runs and resets it to null afterwards.
 * CleanArray cleaners are run after all the others.
 */
using System;
using System.Collections.Generic;

namespace F2MHelper
{
    public class LictInstnceCleaner
    {
        protected static readonly LictInstnceCleaner _instance = new LictInstnceCleaner();

        public static LictInstnceCleaner Instance
        {
            get { return _instance; }
        }
        protected List<IListInstnceCleaner> _objects;

        protected object _currentId;
        /// <summary>
        /// Reads and writes go through a static lock, so another thread sees either the id being
        /// deleted or null.
        /// </summary>
        public object CurrentID
        {
            get
            {
                object val;
                lock (SynchronizationObject)
                {
                    val = _currentId;
                }
                return val;
            }
            protected set
            {
                lock (SynchronizationObject)
                {
                    _currentId = value;
                }
            }
        }
        private LictInstnceCleaner()
        {
            Init();
        }
        protected static object SynchronizationObject = new object();
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected void Init()
        {
            _objects = new List<IListInstnceCleaner>();
        }

        /// <summary>
        /// A value already in the list, by Contains, is not added again, and any exception is
        /// swallowed.
        /// </summary>
        public void Add(IListInstnceCleaner value)
        {
            try
            {
                if (!_objects.Contains(value))
                {
                    _objects.Add(value);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// A failure in one cleaner is swallowed so the rest still run. If several items are
        /// CleanArray, only the last one found is called. That final call is outside the try, so an
        /// exception from it leaves Delete before CurrentID is reset.
        /// </summary>
        public void Delete(object id)
        {
            CurrentID = id; 

            IListInstnceCleaner cleaner = null;
            foreach (var item in _objects)
            {
                try
                {
                    if (item is CleanArray)
                    {
                        cleaner = item;
                        continue;
                    }

                    item.DeleteId(id);
                }
                catch
                {
                }
            }
            if (cleaner != null)
            {
                cleaner.DeleteId(id);
            }

            CurrentID = null;
        }
    }
}
