/*
 * Singleton front end to the three fax tables. Init walks every Tablles value so that each table
 * singleton is created up front, logging instead of throwing on failure. GetTableInstance maps a
 * table value to its accessor. The Update overloads choose a table from the fax number: a null or
 * empty number updates the faxes row for the message id, and any other number updates the sent row
 * for that id and number.
 */
using System;
using System.Collections.Generic;
using F2MHelper;
using hMailServer;
using NLog;

namespace M2FHM
{
    public class FaxManager
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Follows logger so that Init, run by the constructor, can already log.
        /// </summary>
        protected static readonly FaxManager _instance = new FaxManager();

        private FaxManager()
        {
            Init();
        }

        public static FaxManager Instance
        {
            get { return _instance; }
        }
        
        private void Init()
        {
            logger.Trace("Start to initialize the instances");
            try
            {
                IEnumerable<Tablles> enums = DllEnums.GetValues<Tablles>();

                foreach (Tablles t in enums)
                {
                    GetTableInstance(t);
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to init DB. Error : {0}. Inner exception {1}.", e.Message, e.InnerException);
            }
        }

        public DbItemsBase GetTableInstance(Tablles table)
        {
            if (table == Tablles.deleted)
            {
                return DeletedItems.Instance;
            }

            if (table == Tablles.sent)
            {
                return SentItems.Instance;
            }
            // Any other table value falls through to the faxes accessor.
            return FaxItems.Instance;    
        }

        public bool Update(long msgId, string number, ErrorItem item)
        {
            if (string.IsNullOrEmpty(number))
            {
                return FaxItems.Instance.Update(msgId, item);
            }

            return SentItems.Instance.Update(msgId, number, item);
        }

        public bool Update(long msgId, ErrorItem item)
        {
            return FaxItems.Instance.Update(msgId, item);
        }

        public bool Update(long msgId, Columns column, object value)
        {
            // Passes a null number, so this overload always writes to the faxes table. Because
            // value stays typed as object, the object overload is chosen, not the ErrorItem one.
            return Update(msgId, null, column, value);
        }

        public bool Update(long msgId, string number, Columns column, object value)
        {
            if (string.IsNullOrEmpty(number))
            {
                return FaxItems.Instance.Update(msgId, column, value);
            }
            return SentItems.Instance.Update(msgId, number, column, value);
        }
        /// <summary>
        /// Chosen over the object overload when the value's static type is ErrorItem; for example,
        /// Update(id, "123", col, err) goes to the sent row for id and "123".
        /// </summary>
        public bool Update(long msgId, string number, Columns column, ErrorItem value)
        {
            if (string.IsNullOrEmpty(number))
            {
                return FaxItems.Instance.Update(msgId, column, value);
            }
            return SentItems.Instance.Update(msgId, number, column, value);
        }
        public bool Update(Tablles table, FaxDbRow row)
        {
            DbItemsBase dbTable = GetTableInstance(table);
            return dbTable.Update(row);
        }       
        public bool Insert(Tablles table, FaxDbRow row)
        {
            DbItemsBase dbTable = GetTableInstance(table);
            return dbTable.Insert(row);
        }
    }
}
