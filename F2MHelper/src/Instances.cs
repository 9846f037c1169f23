/*
 * Keeps one process-wide registry of ABase objects so they can be disposed together. Append
 * records each distinct object once, and Dispose walks the list, disposes each entry and empties
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace F2MHelper
{
    public class Instances : ABase
    {
        /// <summary>
        /// Built when the class initializes, so Instance never returns null and the list exists
        /// before first use.
        /// </summary>
        protected static readonly Instances _instance = new Instances();
        protected List<ABase> _all;

        public static Instances Instance
        {
            get
            {
                return _instance;
            }
        }

        private Instances()
        {
            Init();
        }

        protected override void Init()
        {
            this._all = new List<ABase>();
        }

        /// <summary>
        /// Runs only when base.Dispose() agrees. A failing item is logged and skipped, and the
        /// method still returns true.
        /// </summary>
        public override bool Dispose()
        {
            if (base.Dispose())
            {
                try
                {
                    foreach (var each in _all)
                    {
                        try
                        {
                            logger.Info("Start to dispose the instance: {0}.", each.ToString());
                            each.Dispose();
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to dispose item: {0}. Error: {1}.", each, ex.Message);
                        }
                    }
                    _all.Clear();
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to clear list. Error: {0}.", ex.Message);
                }
                return true;
            }
            
            return false;
        }

        public void Append(ABase item)
        {
            if (item != null)
            {
                try
                {
                    // Null items are ignored, and duplicates are found by List.Contains, which
                    // compares with Equals, so an item already present is not added twice.
                    if (_all.Contains(item))
                    {
                        return;
                    }
                    logger.Info("Added new instance: {0}.", item.ToString());
                    _all.Add(item);
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to add new item: '{0}' to list. Error: '{1}'.", item, ex.Message);
                }

            }
        }
    }
}
