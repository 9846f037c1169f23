/*
 * Puts every fax record write behind one lock and sends it to several stores: FaxManager's tables,
 * the web admin CDR store, the per-number XML file and the archive. Inserts go to the fax table
 * and the web admin store. Updates go to the web admin store first, then to the XML and archive,
 * and then to the fax table for the columns that table holds. Archive errors are only logged, so
 * they do not stop an update.
 */
using F2MHelper;
using HtmlAgilityPack;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace M2FHM
{
    public class UpdateData
    {
        protected FaxManager _FaxManager;
        protected UpdateWebAdminCdr _WebAdmin;
        /// <summary>
        /// One lock is shared by every insert, delete and update here, so changes from different
        /// threads are not interleaved.
        /// </summary>
        protected object _lockObject = new object();
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        //--------------------------------
        private UpdateData()
        {
            Init();
        }
        //---------------------------------
        public static UpdateData Instance
        {
            get { return _instance; }
        }
        //--------------------------------
        protected void Init()
        {
            _FaxManager = FaxManager.Instance;
            _WebAdmin = UpdateWebAdminCdr.Instance;
        }

        protected static readonly UpdateData _instance = new UpdateData();

        public bool Insert(FaxDbRow row)
        {
            if (row == null) return false;

            lock (_lockObject)
            {
                //now id field value auto genereted
                bool faxIns = _FaxManager.Insert(Tablles.faxes, row);

                //Insert web admin
                faxIns = _WebAdmin.Insert(row);
                // Returns the web admin insert result; the fax table result is overwritten and not
                // reported.
                return faxIns;
            }
        }

        public bool Insert(BaseXml bxml)
        {
            if(bxml == null) return false;

            lock (_lockObject)
            {
                FaxDbRow row = new FaxDbRow(bxml);
                //now id field value auto genereted
                bool faxIns = _FaxManager.Insert(Tablles.sent, row);

                //Insert web admin
                _WebAdmin.Insert(bxml);
                // Here the fax table result is returned and the web admin result is not checked.
                return faxIns;
            }
        }

        public bool DeleteFaxOut(long id)
        {
            lock (_lockObject)
            {
                return _WebAdmin.DeleteFaxOut(id);
            }
        }
        public bool DeleteFaxOutChild(long id)
        {
            lock (_lockObject)
            {
                return _WebAdmin.DeleteFaxOutChild(id);
            }
        }

        public bool Update(long id, string number, Columns column, object value)
        {
            // Wraps a single column and value in a one-entry dictionary for the general overload.
            return Update(id, number, new Dictionary<Columns, object>() { { column, value } });
        }

        public bool Update(long id, string number, ErrorItem value)
        {
            // An error item writes two columns, error and note, in one locked update.
            return Update(id, number, new Dictionary<Columns, object>()
            {
                {Columns.error, value.Error }, 
                {Columns.note, value.Note }, 
            });
        }

        public bool Update(long id, string number, Dictionary<Columns, object> dict)
        {
            // A null or empty dictionary writes nothing and counts as success.
            if (dict == null || dict.Count == 0) return true;

            lock (_lockObject)
            {
                // The web admin record is read once, each pair is merged into it under the
                // column's enum name, and the record is written back once.
                Dictionary<string, object> result = _WebAdmin.GetDictionary(id, number);
                int Count = result.Count;
                bool arhivated = ArchiveFolder.Instance.IsArchive;

                foreach (KeyValuePair<Columns, object> pair in dict)
                {
                    result = _WebAdmin.AddOrUpdate(result, pair.Key.ToString(), pair.Value);
                }

                //Update web admin
                bool adminUpdate = _WebAdmin.Update(result);

                // Runs inside the lock, so the XML and archive are updated before another update
                // can start.
                UpdateXml(id, number, dict);

                //Update fax: only the table's columns, the others are XML and CDR fields
                List<Columns> table_columns = FaxDbRow.CellColumns;
                foreach (KeyValuePair<Columns, object> pair in dict)
                {
                    // Columns outside FaxDbRow.CellColumns are stored only in the web admin store,
                    // the XML and the archive.
                    if (table_columns.Contains(pair.Key))
                    {
                        _FaxManager.Update(id, number, pair.Key, pair.Value);
                    }
                }
                // The result reflects only the web admin write; the XML, archive and fax table
                // outcomes are not returned.
                return adminUpdate;
            }
        }

        private void UpdateXml(long id, string number, Dictionary<Columns, object> dict)
        {
            // Without a fax number no XML file can be found, so both the XML and the archive are
            // left unchanged.
            if(string.IsNullOrEmpty(number)) return;

            BaseXml bxml = new BaseXml(id, number);
            // If the XML file is missing, the archive update is skipped too.
            if (!bxml.FileExist) return;

            bxml.Update(dict);
            Dictionary<string, object> archiveDict = new Dictionary<string, object>();
            foreach (KeyValuePair<Columns, object> pair in dict)
                archiveDict[pair.Key.ToString()] = pair.Value;
            UpdateArchive(id, number, archiveDict, bxml.FileName);
        }

        private void UpdateXml(long id, string number, ErrorItem value)
        {
            if (string.IsNullOrEmpty(number)) return;

            BaseXml bxml = new BaseXml(id, number);
            if (!bxml.FileExist) return;

            bxml.Update(value);
            Dictionary<string, object> dict = new Dictionary<string, object>()
                {
                    {Columns.note.ToString(), value.Note }, 
                    {Columns.error.ToString(), value.Error }, 
                };
            UpdateArchive(id, number, dict, bxml.FileName);
        }



        public void UpdateXml(long id, string number, Columns column, object value)
        {
            if (string.IsNullOrEmpty(number)) return;

            BaseXml bxml = new BaseXml(id, number);
            if (!bxml.FileExist) return;

            bxml.Update(column.ToString(), value);
            // This public per-column form writes only the XML and the archive, without taking the
            // lock and without touching the database stores.
            UpdateArchive(id, number, column, value, bxml.FileName);
        }

        protected void UpdateArchive(long id, string number, Columns column, object value, string FileName)
        {
            try
            {
                ArchiveFolder.Instance.UpdateNode(id, number, FileName, XmlNodes.faxoutinfo, column, value);
            }
            catch (Exception ex)
            {
                // Archive errors are logged as a warning and swallowed, so the caller's update
                // still goes through.
                logger.Warn("Archive disabled. Impossible to save to archive file. Error: {0}", ex.Message);
            }

        }

        protected void UpdateArchive(long id, string number, Dictionary<string, object> dict, string FileName)
        {
            try
            {
                ArchiveFolder.Instance.UpdateNode(id, number, FileName, XmlNodes.faxoutinfo, dict);
            }
            catch (Exception ex)
            {
                logger.Warn("Archive disabled. Impossible to save to archive file. Error: {0}", ex.Message);
            }

        }
    }
}
