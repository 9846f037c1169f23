/*
 * Stores fax rows in one SQLite table per instance, named by the Table value. Init hooks a
 * resolver that loads the 32- or 64-bit SQLite library from a Native folder. CreateDB then makes
 * the database file if needed, adds any missing columns to an existing table, or creates the
 * table. Every query goes through Execute, which takes a lock shared by all instances, opens a
 * pooled connection and a transaction, and lets DoAction build and run the SQL. Rows are matched
 * by messageId and, when given, number; the public Select, Insert, Update and Remove methods all
 * reduce to that path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SQLite;
using System.Data;
using System.IO;
using System.Reflection;

namespace M2FHM
{
    public class DbItemsBase
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every table instance and subclass serialises its database work on this same
        /// lock in Execute, not just calls on one table.
        /// </summary>
        protected static readonly object _db_lock_object = new object();

        protected string _db_name = null;
        protected string _db_conn = null;

        /// <summary>
        /// Set by Init before CreateDB runs; its enum name, in brackets, is the table name in every
        /// statement.
        /// </summary>
        public Tablles Table { get; protected set; }

        public string DbPath
        {
            get
            {
                // Read from configuration on first use and cached; an empty result is read again
                // on each access.
                if (String.IsNullOrEmpty(_db_name))
                {
                    _db_name = Configurations.Instance.GetString(ConfigRequiredNames.DB_PATH);
                }

                return _db_name;
            }
        }

        public string DbConn
        {
            get
            {
                if (String.IsNullOrEmpty(_db_conn))
                {
                    // Built once from DbPath. Pooling lets the connection that each Execute call
                    // opens and closes reuse open database handles.
                    _db_conn = F2MHelper.Utils.FormatString("Data Source={0};Version=3;Pooling=True;Max Pool Size=100;", DbPath);
                }

                return _db_conn;
            }
        }

        #region Resolve Assembly

        /// <summary>
        /// Only requests for System.Data.SQLite are served. IntPtr.Size is 8 in a 64-bit process,
        /// so the library is then loaded from Native/X64 under the executing assembly's folder, and
        /// otherwise from Native/X86. Returning null leaves any other assembly to the runtime's
        /// normal lookup.
        /// </summary>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs e)
        {
            logger.Info("Start to load SQLite file: {0}.", e.Name);
            if (e.Name.StartsWith("System.Data.SQLite,", StringComparison.OrdinalIgnoreCase))
            {
                var exe_folder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                var dllfolder = Path.Combine(exe_folder, "Native");

                if (IntPtr.Size == 8)
                {
                    dllfolder = Path.Combine(dllfolder, "X64");
                }
                else
                {
                    dllfolder = Path.Combine(dllfolder, "X86");
                }

                var dllfile = Path.Combine(dllfolder, "System.Data.SQLite.dll");
                logger.Info("Start to load SQLite file: {0}.", dllfile);
                return Assembly.LoadFile(dllfile);
            }
            return null;
        }

        #endregion

        #region DB Prepare

        protected virtual void Init(Tablles table_name)
        {
            // The resolver is attached only around CreateDB, the SQLite work this method starts;
            // an assembly once loaded stays loaded in the AppDomain.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            Table = table_name;
            CreateDB();
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
        }

        /// <summary>
        /// Produces CREATE TABLE [Table] (...) with one definition per column from GetTableColumns.
        /// id is the autoincrement key, time and date are nullable DATETIME, the six columns listed
        /// below are INTEGER NOT NULL, and the rest are VARCHAR(56). Every column except id and
        /// time then gets a DEFAULT appended as the text of a new FaxDbRow cell's
        /// CellDefaultyValue. For messageId this gives "[messageId] INTEGER NOT NULL DEFAULT "
        /// followed by that value.
        /// </summary>
        protected string GetCreateTableText()
        {
            var lst = GetTableColumns();
            var table = new StringBuilder();
            table.Append("CREATE TABLE ");
            table.Append(GetSquaredName(Table.ToString()));
            table.Append(" (");

            var cols = new StringBuilder();

            foreach (var col in lst)
            {
                if (cols.Length > 0)
                {
                    cols.Append(",");
                }

                cols.Append(GetSquaredName(col));

                cols.Append(" ");

                if (col == F2MHelper.Columns.id)
                {
                    cols.Append("INTEGER  NOT NULL PRIMARY KEY AUTOINCREMENT");
                }
                else if (col == F2MHelper.Columns.time || col == F2MHelper.Columns.date)
                {
                    cols.Append("DATETIME NULL");
                }
                else if (col == F2MHelper.Columns.messageId || col == F2MHelper.Columns.partId || col == F2MHelper.Columns.count
                    || col == F2MHelper.Columns.pagecount || col == F2MHelper.Columns.faxError || col == F2MHelper.Columns.resource)
                {
                    cols.Append("INTEGER NOT NULL");
                }
                else
                {
                    cols.Append("VARCHAR(56)");
                }

                switch (col)
                {
                    case F2MHelper.Columns.id:
                        break;
                    case F2MHelper.Columns.time:
                        break;
                    default:
                        cols.Append(" DEFAULT ");

                        // A null cell here throws. The exception propagates out of DoAction, and
                        // Execute then rolls the create back.
                        var cell = new FaxDbRow().GetProp(col);
                        cols.Append(cell.CellDefaultyValue);
                        break;
                }
            }

            table.Append(cols);

            table.Append(")");

            var tableString = table.ToString();

            logger.Info("Create table SQL: {0}", tableString);

            return tableString;
        }

        /// <summary>
        /// Brackets make SQLite read the name as an identifier even if it matches an SQL keyword.
        /// </summary>
        /// <summary>
        /// The table's columns: the columns a FaxDbRow has a cell for, and time.
        /// </summary>
        protected static List<F2MHelper.Columns> GetTableColumns()
        {
            var lst = FaxDbRow.CellColumns;
            lst.Add(F2MHelper.Columns.time);
            return lst;
        }

        protected string GetSquaredName(string name)
        {
            return "[" + name + "]";
        }

        protected string GetSquaredName(F2MHelper.Columns name)
        {
            return GetSquaredName(name.ToString());
        }

        /// <summary>
        /// Check if the Table is exists into DB.
        /// </summary>
        /// <returns>True - if the table is exists, FALSE - if the table is not exists.</returns>
        protected bool IsTableExist()
        {
            try
            {
                using (var conn = new SQLiteConnection(DbConn))
                {
                    conn.Open();

                    using (var cmd = new SQLiteCommand(conn))
                    {
                        // A missing table makes ExecuteReader throw, and the catch turns that into
                        // false; this is how absence is detected.
                        cmd.CommandText = F2MHelper.Utils.FormatString("SELECT * FROM [{0}]", Table.ToString());
                        var colsToAdd = new List<F2MHelper.Columns>();
                        using (var rdr = cmd.ExecuteReader())
                        {
                            logger.Info("DB table exists: {0}", Table);
                            // Only the reader's column names are compared, so no row is read and
                            // an empty table is checked the same way.
                            var lst = GetTableColumns();
                            foreach (var column in lst)
                            {
                                if (!ColumnExists(rdr, column))
                                {
                                    colsToAdd.Add(column);
                                }
                            }
                            // The reader is closed before the same command is reused for the ALTER
                            // TABLE statements.
                            rdr.Close();
                        }
                        // Runs outside any transaction. If one ALTER fails, columns already added
                        // stay and the method returns false.
                        AppendColumns(colsToAdd, cmd);
                    }
                    conn.Close();
                }
                return true;
            }
            catch (Exception exc)
            {
                logger.Warn("Table is NOT exists into DB. Error: '{0}'.", exc.Message);
            }
            return false;
        }

        protected void AppendColumns(List<F2MHelper.Columns> cols, SQLiteCommand cmd)
        {
            if (cols != null)
            {
                foreach (var col in cols)
                {
                    var cell = new FaxDbRow().GetProp(col);
                    var sb = new StringBuilder();
                    // Text columns are declared VARCHAR(56) as in GetCreateTableText; the others
                    // use the CellType enum name, e.g. Int32. DEFAULT is always appended, even
                    // for time.
                    var colType = cell.CellType == DbType.String ? "VARCHAR(56)" : cell.CellType.ToString();
                    sb.Append(F2MHelper.Utils.FormatString("ALTER TABLE [{0}] ADD COLUMN [{1}] {2}", Table.ToString(), col.ToString(), colType));
                    sb.Append(" DEFAULT ");
                    sb.Append(cell.CellDefaultyValue);
                    cmd.CommandText = sb.ToString();
                    // Each column is added by its own statement, and SQLite places it after the
                    // existing columns.
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Compares the enum name with exact, case-sensitive string equality, so a column stored as
        /// MessageId would not match messageId.
        /// </summary>
        public bool ColumnExists(SQLiteDataReader reader, F2MHelper.Columns column)
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (reader.GetName(i) == column.ToString())
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Sql Parameters

        private void SetInsertCmdText(ref SQLiteCommand cmd, FaxDbRow row, ref string cols, ref string vals)
        {
            var s_vals = new StringBuilder();
            var s_cols = new StringBuilder();

            var lst = F2MHelper.DllEnums.GetValues<F2MHelper.Columns>();
            FaxDbCell cell;

            foreach (var col in lst)
            {
                try
                {
                    cell = row.GetProp(col);
                    if (col == F2MHelper.Columns.id || cell == null)
                    {
                        continue;
                    }

                    if (s_cols.Length > 0)
                    {
                        s_cols.Append(",");
                    }

                    s_cols.Append("[");
                    s_cols.Append(cell.CellName.ToString());
                    s_cols.Append("]");

                    SetNextInsertParameter(ref cmd, ref s_vals, cell);
                }
                catch (Exception exc)
                {
                    logger.Error("Failed to create insert sql string for table: {0}. Error: {1}.", Table.ToString(), exc.Message);
                }
            }
            cols = s_cols.ToString();
            vals = s_vals.ToString();
        }

        /// <summary>
        /// The placeholder here and the parameter name from GetParameter are both "@" plus the cell
        /// name; they must stay equal for the INSERT to bind.
        /// </summary>
        private void SetNextInsertParameter(ref SQLiteCommand cmd, ref StringBuilder builder, FaxDbCell cell)
        {
            if (builder.Length > 0)
            {
                builder.Append(",");
            }

            var placeholder = "@" + cell.CellName.ToString();

            builder.Append(placeholder);

            cmd.Parameters.Add(GetParameter(cell));
        }

        protected virtual string GetUpdateCmdText(ref SQLiteCommand cmd, FaxDbRow row)
        {
            var sb = new StringBuilder();

            var lst = F2MHelper.DllEnums.GetValues<F2MHelper.Columns>();
            FaxDbCell cell;

            foreach (var col in lst)
            {
                cell = row.GetProp(col);

                if (cell == null || cell.CellName == F2MHelper.Columns.id)
                {
                    continue;
                }

                SetNextUpdateParameter(ref cmd, ref sb, cell);
            }
            return sb.ToString();
        }

        protected void SetNextUpdateParameter(ref SQLiteCommand cmd, ref StringBuilder builder, FaxDbCell cell)
        {
            // A null builder is replaced, and because it is passed by ref the caller gets the new
            // one.
            if (builder == null)
            {
                builder = new StringBuilder();
            }

            if (builder.Length > 0)
            {
                builder.Append(",");
            }

            var placeholder = "@" + cell.CellName.ToString();

            builder.Append("[");
            builder.Append(cell.CellName.ToString());
            builder.Append("]");
            builder.Append("=");
            builder.Append(placeholder);

            // Same parameter naming as GetParameter, built directly from the cell's DbType and
            // value.
            var par = new SQLiteParameter(placeholder, cell.CellType);
            par.Value = cell.CellValue;
            cmd.Parameters.Add(par);
        }

        protected SQLiteParameter GetParameter(string name, DbType type, object value)
        {
            var placeholder = F2MHelper.Utils.FormatString("@{0}", name);
            var par = new SQLiteParameter(placeholder, type);
            par.Value = value;
            return par;
        }

        protected SQLiteParameter GetParameter(FaxDbCell cell)
        {
            return GetParameter(cell.CellName.ToString(), cell.CellType, cell.CellValue);
        }

        #endregion

        #region Execute

        /// <summary>
        /// Override to the inherit class specific.
        /// </summary>
        /// <param name="rdr"></param>
        /// <returns></returns>
        protected virtual FaxDbRow ReadRowSelect(SQLiteDataReader rdr)
        {
            // Called by DoAction once per row read in a Select, with the reader positioned on that
            // row.
            return new FaxDbRow(rdr);
        }

        protected virtual bool Execute(DbAction action)
        {
            // Used by Create and RemoveDates, which ignore the row's messageId filter.
            return Execute(action, new FaxDbRow());
        }

        protected virtual bool Execute(DbAction action, FaxDbRow row)
        {
            var lst = new List<FaxDbRow>();
            // The list receives selected rows only; here it is discarded.
            return Execute(action, row, ref lst);
        }

        protected virtual bool Execute(DbAction action, FaxDbRow row, ref List<FaxDbRow> lst)
        {
            // Returns true only when DoAction reports a positive count. Select never sets that
            // count, so a Select always returns false here; callers read the rows from lst
            // instead, which is appended to without being cleared.
            if (row == null)
            {
                logger.Warn("Invalid parameters to {0}. Base Row is NULL.  Table {1}", action, Table);
                return false;
            }

            int affected = 0;

            lock (_db_lock_object)
            {
                try
                {
                    using (var conn = new SQLiteConnection(DbConn))
                    {
                        conn.Open();

                        SQLiteTransaction tran;
                        using (var transaction = tran = conn.BeginTransaction())
                        {
                            // Commit happens inside DoAction when rows were affected. If it
                            // reports zero, the transaction is neither committed nor rolled back
                            // here and is discarded when disposed.
                            bool commit = true;
                            SQLiteCommand cmd;
                            using (var command = cmd = new SQLiteCommand(conn))
                            {
                                cmd.Transaction = tran;

                                try
                                {
                                    affected = DoAction(action, ref cmd, ref tran, ref lst, row);
                                }
                                catch (Exception exc)
                                {
                                    logger.Error("Failed to commit transaction, {0} of the table {1}. Error: '{2}'.", action.ToString(), Table.ToString(), exc.Message);
                                    commit = false;
                                }

                                cmd.Parameters.Clear();
                            }
                            // Only failures roll back; a failed Select has nothing to undo.
                            if (!commit && action != DbAction.Select)
                            {
                                tran.Rollback();
                            }
                        }
                        // need to close because the post action may doing something with the file. file will be locked.
                        conn.Close();
                    }
                }
                catch (Exception exc)
                {
                    // Failures opening the connection or starting the transaction land here,
                    // leaving affected at 0, so the call returns false.
                    logger.Error("Failed to {0} from {1}. Error: '{2}'.", action, Table, exc.Message);
                }
            }

            return affected > 0;
        }

        /// <summary>
        /// Builds one statement for the action and runs it on the shared command and transaction.
        /// messageId and number are read here only for the log lines.
        /// </summary>
        protected int DoAction(DbAction action, ref SQLiteCommand cmd, ref SQLiteTransaction tran, ref List<FaxDbRow> lst, FaxDbRow row)
        {
            int affected = 0;

            var msg_id = row.messageId.GetInt();
            var phone = row.number.GetString();

            string text = "";
            string sqlWhere = GetSqlWhere(row);
            if (action == DbAction.Select)
            {
                // sqlWhere starts with a space or is empty. When the row's messageId is 0 or less
                // it is empty, and every row of the table is selected.
                text = F2MHelper.Utils.FormatString("SELECT * FROM [{0}]{1}", Table.ToString(), sqlWhere);
                AddWhereParameters(ref cmd, row);
                cmd.CommandText = text;
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        lst.Add(ReadRowSelect(rdr));
                    }
                    rdr.Close();
                }
            }
            else
            {
                if (action == DbAction.Remove)
                {
                    // With messageId 0 or less the WHERE part is empty, so this deletes every row
                    // of the table.
                    text = F2MHelper.Utils.FormatString("DELETE FROM [{0}] {1}", Table.ToString(), sqlWhere);
                    AddWhereParameters(ref cmd, row);
                }
                else if (action == DbAction.RemoveDates)
                {
                    // Deletes rows whose time is before now minus the configured Days. With Days
                    // 30 the clause is " WHERE [time]<@time", bound to the moment 30 days ago.
                    // Rows with a NULL time do not satisfy the comparison and are kept.
                    var days = ResourcesTimer.Instance.Days;
                    var curr = DateTime.Now.AddDays(-days);
                    var cell = new FaxDbCell(DbType.DateTime, F2MHelper.Columns.time, curr, curr);
                    sqlWhere = GetSqlWhere(cell, "<");

                    text = F2MHelper.Utils.FormatString("DELETE FROM [{0}] {1}", Table.ToString(), sqlWhere);
                    AddWhereParameters(ref cmd, cell);
                }
                else if (action == DbAction.Insert)
                {
                    var cols = "";
                    var vals = "";
                    SetInsertCmdText(ref cmd, row, ref cols, ref vals);
                    // An empty column or value list leaves text empty, so nothing runs and the
                    // count stays 0.
                    if (String.IsNullOrEmpty(cols) || String.IsNullOrEmpty(vals))
                    {
                        logger.Warn("Failed to insert new row to table: {0}. Invalid cols ({1}) or values ({2}).", Table.ToString(), cols, vals);
                    }
                    else
                    {
                        text = F2MHelper.Utils.FormatString("INSERT INTO [{0}] ({1}) VALUES({2})", Table.ToString(), cols, vals);
                    }
                }
                else if (action == DbAction.Update)
                {
                    // As with Remove, a row with messageId 0 or less gives no WHERE, and the SET
                    // then applies to every row.
                    var par = GetUpdateCmdText(ref cmd, row);
                    text = F2MHelper.Utils.FormatString("Update [{0}] SET {1} {2}", Table.ToString(), par, sqlWhere);
                    AddWhereParameters(ref cmd, row);
                }
                else if (action == DbAction.Create)
                {
                    text = GetCreateTableText();
                }


                if (!String.IsNullOrEmpty(text))
                {
                    logger.Trace("Start to execute the sql: {0}", text);
                    cmd.CommandText = text;
                    affected = cmd.ExecuteNonQuery();


                    // CREATE TABLE changes no rows, so its count is forced to 1 to reach the
                    // commit and make CreateDB report success.
                    if (action == DbAction.Create)
                    {
                        affected = 1;
                    }

                    if (affected > 0)
                    {
                        tran.Commit();
                        logger.Info("Commited the table: '{0}' where message id  = '{1}' and fax number = {2}. SQL = {3}", Table, msg_id, phone, text);
                    }
                    else
                    {
                        logger.Info("!!!!!! Command <<ExecuteNonQuery returned result rows = 0>>, table: '{0}' where message id  = '{1}' and fax number = {2}. SQL = {3}", Table, msg_id, phone, text);
                    }
                }
                else
                {
                    logger.Warn("Can't execute an empty sql: {0}", text);
                }
            }
            return affected;
        }

        /// <summary>
        /// Must mirror GetSqlWhere(FaxDbRow) case for case. messageId is bound only when above 0,
        /// and number only together with it and when non-empty, so each placeholder in the WHERE
        /// gets one parameter.
        /// </summary>
        protected void AddWhereParameters(ref SQLiteCommand cmd, FaxDbRow row)
        {
            if (row != null)
            {
                var msg_id = row.messageId.GetInt();
                var number = row.number.GetString();

                if (msg_id > 0)
                {
                    cmd.Parameters.Add(GetParameter(F2MHelper.Columns.messageId.ToString(), DbType.Int32, msg_id));
                    if (!String.IsNullOrEmpty(number))
                    {
                        cmd.Parameters.Add(GetParameter(F2MHelper.Columns.number.ToString(), DbType.String, number));
                    }
                }
            }
        }

        protected void AddWhereParameters(ref SQLiteCommand cmd, FaxDbCell cell)
        {
            if (cell != null)
            {
                cmd.Parameters.Add(GetParameter(cell.CellName.ToString(), cell.CellType, cell.CellValue));
            }
        }

        protected string GetSqlWhere(FaxDbRow row)
        {
            var where = "";
            if (row != null)
            {
                var msg_id = row.messageId.GetInt();
                var number = row.number.GetString();

                if (msg_id > 0)
                {
                    where = F2MHelper.Utils.FormatString(" WHERE [{0}]=@{0}", F2MHelper.Columns.messageId.ToString());
                    if (!String.IsNullOrEmpty(number))
                    {
                        where = F2MHelper.Utils.FormatString("{0} AND [{1}]=@{1}", where, F2MHelper.Columns.number.ToString());
                    }
                }
            }
            return where;
        }

        /// <summary>
        /// A null or empty condition means "=". The placeholder repeats the column name, so the
        /// caller must bind a parameter of that name, as AddWhereParameters(cell) does.
        /// </summary>
        protected string GetSqlWhere(FaxDbCell cell, string condition)
        {
            var where = "";
            if (String.IsNullOrEmpty(condition))
            {
                condition = "=";
            }
            if (cell != null)
            {
                where = F2MHelper.Utils.FormatString(" WHERE [{0}]{1}@{0}", cell.CellName.ToString(), condition);
            }
            return where;
        }

        /// <summary>
        /// Check if DB file and Table exists into DB (override to do more actions if need)
        /// </summary>
        /// <returns>TRUE - if exists, FALSE - if creation faled.</returns>
        public virtual bool CreateDB()
        {
            try
            {
                // Creates an empty database file when none exists. IsTableExist then both detects
                // the table and adds missing columns, and only a missing or unreadable table leads
                // to Create.
                if (!File.Exists(DbPath))
                {
                    SQLiteConnection.CreateFile(DbPath);
                    logger.Info("Data base file is not exist. Create the file: '{0}'.", DbPath);
                }

                if (IsTableExist())
                {
                    return true;
                }
                logger.Info("Start to create the table: {0}.", Table);

                return Execute(DbAction.Create);
            }
            catch (Exception exc)
            {
                logger.Error("Failed to create the data base: {0}. {1}Error: '{2}'.", DbPath, Environment.NewLine, exc.Message);
            }
            return false;
        }

        #endregion

        #region Select Methods

        public virtual List<FaxDbRow> Select()
        {
            // messageId 0 yields no WHERE, so every row is returned.
            return Select(0, null);
        }

        public virtual List<FaxDbRow> Select(long messageId)
        {
            return Select(messageId, null);
        }

        public virtual List<FaxDbRow> Select(long messageId, string number)
        {
            var row = new FaxDbRow();
            row.messageId.CellValue = messageId;

            // An empty number is left unset, so matching is by messageId alone.
            if (!String.IsNullOrEmpty(number))
            {
                row.number.CellValue = number;
            }

            var lst = new List<FaxDbRow>();
            Execute(DbAction.Select, row, ref lst);

            return lst;
        }

        #endregion

        #region Insert

        /// <summary>
        /// Insert a new row into the Table.
        /// </summary>
        /// <param name="row">Fax row to insert</param>
        /// <returns></returns>
        public virtual bool Insert(FaxDbRow row)
        {
            return Execute(DbAction.Insert, row);
        }

        #endregion

        #region Update

        /// <summary>
        /// Update a row into the Table data base.
        /// </summary>
        /// <param name="row">Updated fax params</param>
        public virtual bool Update(FaxDbRow row)
        {
            return Execute(DbAction.Update, row);
        }

        /// <summary>
        /// Update fax error item related to the fax message id and fax phone.
        /// </summary>
        /// <param name="msgId">a fax message id</param>
        /// <param name="number"></param>
        /// <param name="item">an error item</param>
        /// <returns></returns>
        public virtual bool Update(long msgId, string number, F2MHelper.ErrorItem item)
        {
            // Each selected row gets the error and is written back by Update(row), whose WHERE
            // uses messageId and number rather than id, so rows sharing both are updated together.
            // ret holds only the last Update's result, and is false when nothing matched.
            var rows = Select(msgId, number);
            var ret = false;
            if (rows != null && rows.Count > 0)
            {
                foreach (var row in rows)
                {
                    row.SetError(item);
                    ret = Update(row);
                }
            }
            return ret;
        }

        public virtual bool Update(long msgId, F2MHelper.Columns column, object value)
        {
            return Update(msgId, null, column, value);
        }

        public virtual bool Update(long msgId, F2MHelper.Columns column, F2MHelper.ErrorItem value)
        {
            // Because value is typed ErrorItem, this call resolves to the ErrorItem overload below
            // and matches by messageId alone.
            return Update(msgId, null, column, value);
        }

        public virtual bool Update(long msgId, string number, F2MHelper.Columns column, F2MHelper.ErrorItem item)
        {
            var rows = Select(msgId, number);
            var ret = false;
            if (rows != null && rows.Count > 0)
            {
                foreach (var row in rows)
                {
                    row.SetValue(column, item);
                    ret = Update(row);
                }
            }
            return ret;
        }

        public virtual bool Update(long msgId, string number, F2MHelper.Columns column, object value)
        {
            // Same pattern as above using SetValue; only the last row's result is returned.
            var rows = Select(msgId, number);
            var ret = false;
            if (rows != null && rows.Count > 0)
            {
                foreach (var row in rows)
                {
                    row.SetValue(column, value);
                    ret = Update(row);
                }
            }
            return ret;
        }

        public virtual bool Update(long msgId, F2MHelper.ErrorItem item)
        {
            return Update(msgId, null, item);
        }

        #endregion

        #region Remove

        public virtual bool Remove(long messageId)
        {
            return Remove(messageId, null);
        }

        public virtual bool Remove(long messageId, string number)
        {
            var row = new FaxDbRow();
            row.messageId.CellValue = messageId;
            // number is set even when null. GetSqlWhere treats null and empty alike and then
            // filters by messageId only, so Remove(0) deletes every row.
            row.number.CellValue = number;
            return Execute(DbAction.Remove, row);
        }

        public virtual bool RemoveDates()
        {
            // The cutoff comes from ResourcesTimer.Instance.Days; see DoAction.
            return Execute(DbAction.RemoveDates);
        }

        #endregion

        #region Data Read Methods

        public virtual List<FaxDbRow> GetRows(long messageId)
        {
            return GetRows(messageId, null);
        }

        public virtual List<FaxDbRow> GetRows(long messageId, string number)
        {
            return Select(messageId, number);
        }

        public virtual FaxDbRow GetFirstRow(long messageId)
        {
            return GetFirstRow(messageId, null);
        }

        public virtual FaxDbRow GetFirstRow(long messageId, string number)
        {
            var lst = Select(messageId, number);
            // Returns null when nothing matches; otherwise the first row as SQLite returned it,
            // since the SELECT has no ORDER BY.
            if (lst == null || lst.Count <= 0)
            {
                return null;
            }
            return lst[0];
        }

        public bool IsMessageIdExist(long messageId)
        {
            // For messageId 0 or less this is true whenever the table has any row, because no
            // filter is applied.
            return (GetFirstRow(messageId) != null);
        }

        #endregion

    }
}
