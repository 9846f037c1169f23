/*
 * Represents one fax record as a fixed set of FaxDbCell fields, one per table column, and moves it
 * between a mail message, a fax XML file, an SQLite reader and name/value lists. GetProp and
 * SetPropValue map column enums or names to those fields, and CellColumns derives the table
 * columns from the enum members GetProp answers for. The constructors that take a message or XML
 * also register the message's creation time in CreateTimeSeconds, which CDR updates later read
 * back as the record time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Web;
using F2MHelper;
using hMailServer;
using System.Web.UI;
using NLog;

namespace M2FHM
{
	public class FaxDbRow
	{
		#region Properties

		protected static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// These initial values are the state of a new row, with error starting at 201 and faxError
		/// at -1. The fourth argument is the column default written as an SQL literal.
		/// </summary>
		public FaxDbCell callednum = new FaxDbCell(DbType.String, Columns.callednum, "", "''");
		public FaxDbCell callingnum = new FaxDbCell(DbType.String, Columns.callingnum, "", "''");
		public FaxDbCell retry = new FaxDbCell(DbType.Int32, Columns.retry, 0, 0);
		public FaxDbCell localid = new FaxDbCell(DbType.String, Columns.localid, "", "''");
		public FaxDbCell destinationip = new FaxDbCell(DbType.String, Columns.destinationip, "", "''");
		public FaxDbCell id = new FaxDbCell(DbType.Int32, Columns.id, 0, 0);
		public FaxDbCell messageId = new FaxDbCell(DbType.Int64, Columns.messageId, 0, 0);
		public FaxDbCell fromaddress = new FaxDbCell(DbType.String, Columns.fromaddress, "", "''");
		public FaxDbCell from = new FaxDbCell(DbType.String, Columns.from, "", "''");
		public FaxDbCell error = new FaxDbCell(DbType.Int32, Columns.error, 201, -1);
		public FaxDbCell pages = new FaxDbCell(DbType.Int32, Columns.pages, 0, 0);
		public FaxDbCell number = new FaxDbCell(DbType.String, Columns.number, "", "''");
		public FaxDbCell date = new FaxDbCell(DbType.DateTime, Columns.date, DateTime.Now, "CURRENT_TIMESTAMP");
		public FaxDbCell recipients = new FaxDbCell(DbType.Int32, Columns.recipients, 0, 0);
		public FaxDbCell note = new FaxDbCell(DbType.String, Columns.note, "", "''");
		public FaxDbCell faxError = new FaxDbCell(DbType.Int32, Columns.faxError, -1, -1);
		public FaxDbCell path = new FaxDbCell(DbType.String, Columns.path, "", "''");
		public FaxDbCell remoteid = new FaxDbCell(DbType.String, Columns.remoteid, "", "''");


		#endregion

		#region Ctor

		public FaxDbRow()
		{ }

		/// <summary>
		/// Looks the message up on the mail server and continues as the Message constructor.
		/// </summary>
		public FaxDbRow(int messageID)
			: this(HMailServer.Instance.GetMessage(messageID))
		{ }

		/// <summary>
		/// A null message still gives a row whose retry is 0 and whose error and note come from the
		/// configured retry error item; only the message fields are skipped.
		/// </summary>
		public FaxDbRow(Message message)
		{
			if (message != null)
			{
				messageId.CellValue = message.ID;
				from.CellValue = message.From;
				fromaddress.CellValue = message.FromAddress;
				CreateTimeSeconds.Instance.GetOrAdd(message.ID);
			}
			retry.CellValue = 0;
			ErrorItem item = Errors.Instance.GetErrorItem(ConfigOptionalNames.RetryErrorNumber);
			SetError(item);
		}

		/// <summary>
		/// Copies every XML value whose key names a cell, except id, so the row id keeps its
		/// initial 0. The XML object's own ID and number then override any copied messageId and
		/// number.
		/// </summary>
		public FaxDbRow(BaseXml bxml)
		{
			Dictionary<string, object> query_dict = bxml.GetAll();
			// A throwaway row supplies the id column name to compare against.
			FaxDbCell cell = (new FaxDbRow()).id;
			FaxDbCell row_cell;
			foreach (KeyValuePair<string, object> kvp in query_dict)
			{
				if (kvp.Key.Equals(cell.CellName.ToString()))
				{
					continue;
				}
				row_cell = GetProp(kvp.Key);
				// An empty node holds no value: the cell keeps its default.
				if (row_cell == null || string.IsNullOrEmpty(Convert.ToString(kvp.Value)))
				{
					continue;
				}
				row_cell.CellValue = kvp.Value;
			}
			messageId.CellValue = bxml.ID;
			number.CellValue = bxml.Number;
			CreateTimeSeconds.Instance.GetOrAdd(bxml.ID);
		}

		/// <summary>
		/// Reads every cell column by name from the reader's current row, so the query must select
		/// all of them.
		/// </summary>
		public FaxDbRow(SQLiteDataReader rdr)
		{
			IEnumerable<Columns> columns = CellColumns;
			foreach (Columns column in columns)
			{
				SetPropValue(column, rdr[column.ToString()]);
			}
		}

		/// <summary>
		/// Copies every cell value into a new row and resets id to 0, so the copy does not carry
		/// the original's record id.
		/// </summary>
		public FaxDbRow Clone()
		{
			FaxDbRow row = new FaxDbRow();
			IEnumerable<Columns> columns = CellColumns;
			FaxDbCell cell;
			foreach (Columns column in columns)
			{
				cell = GetProp(column);
				row.SetPropValue(column, cell.CellValue);
			}
			row.id.CellValue = 0;
			return row;
		}

		#endregion

		#region Column

		/// <summary>
		/// The columns a row has a cell for, in the Columns enum order. Columns also names XML and
		/// CDR fields, which are no table columns.
		/// </summary>
		public static List<Columns> CellColumns
		{
			get
			{
				// Each read builds a new row just to test which enum members GetProp answers for.
				FaxDbRow row = new FaxDbRow();
				return DllEnums.GetValues<Columns>().Where(c => row.GetProp(c) != null).ToList();
			}
		}

		/// <summary>
		/// Returns the field for a column, or null for enum members that have no cell. Adding a
		/// column means adding a field here, in GetProp(string) and in SetPropValue.
		/// </summary>
		public FaxDbCell GetProp(Columns column)
		{
			if (column == Columns.callednum)
			{
				return callednum;
			}
			if (column == Columns.callingnum)
			{
				return callingnum;
			}
			if (column == Columns.retry)
			{
				return retry;
			}
			if (column == Columns.remoteid)
			{
				return remoteid;
			}
			if (column == Columns.localid)
			{
				return localid;
			}
			if (column == Columns.destinationip)
			{
				return destinationip;
			}
			if (column == Columns.id)
			{
				return id;
			}
			if (column == Columns.messageId)
			{
				return messageId;
			}
			if (column == Columns.fromaddress)
			{
				return fromaddress;
			}
			if (column == Columns.from)
			{
				return from;
			}
			if (column == Columns.error)
			{
				return error;
			}
			if (column == Columns.pages)
			{
				return pages;
			}
			if (column == Columns.number)
			{
				return number;
			}
			if (column == Columns.date)
			{
				return date;
			}
			if (column == Columns.recipients)
			{
				return recipients;
			}
			if (column == Columns.note)
			{
				return note;
			}
			if (column == Columns.faxError)
			{
				return faxError;
			}
			if (column == Columns.path)
			{
				return path;
			}
			return null;
		}

		/// <summary>
		/// Matches the exact, case-sensitive enum name, so "CalledNum" finds nothing; a null name
		/// throws.
		/// </summary>
		public FaxDbCell GetProp(string column)
		{
			if (column.Equals(Columns.callednum.ToString()))
			{
				return callednum;
			}
			if (column.Equals(Columns.callingnum.ToString()))
			{
				return callingnum;
			}
			if (column.Equals(Columns.retry.ToString()))
			{
				return retry;
			}
			if (column.Equals(Columns.remoteid.ToString()))
			{
				return remoteid;
			}
			if (column.Equals(Columns.localid.ToString()))
			{
				return localid;
			}
			if (column.Equals(Columns.destinationip.ToString()))
			{
				return destinationip;
			}
			if (column.Equals(Columns.id.ToString()))
			{
				return id;
			}
			if (column.Equals(Columns.messageId.ToString()))
			{
				return messageId;
			}
			if (column.Equals(Columns.fromaddress.ToString()))
			{
				return fromaddress;
			}
			if (column.Equals(Columns.from.ToString()))
			{
				return from;
			}
			if (column.Equals(Columns.error.ToString()))
			{
				return error;
			}
			if (column.Equals(Columns.pages.ToString()))
			{
				return pages;
			}
			if (column.Equals(Columns.number.ToString()))
			{
				return number;
			}
			if (column.Equals(Columns.date.ToString()))
			{
				return date;
			}
			if (column.Equals(Columns.recipients.ToString()))
			{
				return recipients;
			}
			if (column.Equals(Columns.note.ToString()))
			{
				return note;
			}
			if (column.Equals(Columns.faxError.ToString()))
			{
				return faxError;
			}
			if (column.Equals(Columns.path.ToString()))
			{
				return path;
			}
			return null;
		}

		/// <summary>
		/// Assigns to the matching cell and quietly ignores columns that have none; unlike SetValue
		/// it does not throw for such a column.
		/// </summary>
		public void SetPropValue(Columns column, object value)
		{
			if (column == Columns.callednum)
			{
				callednum.CellValue = value;
			}
			if (column == Columns.callingnum)
			{
				callingnum.CellValue = value;
			}
			if (column == Columns.retry)
			{
				retry.CellValue = value;
			}
			if (column == Columns.remoteid)
			{
				remoteid.CellValue = value;
			}
			if (column == Columns.localid)
			{
				localid.CellValue = value;
			}
			if (column == Columns.destinationip)
			{
				destinationip.CellValue = value;
			}
			if (column == Columns.id)
			{
				id.CellValue = value;
			}
			if (column == Columns.messageId)
			{
				messageId.CellValue = value;
			}
			if (column == Columns.fromaddress)
			{
				fromaddress.CellValue = value;
			}
			if (column == Columns.from)
			{
				from.CellValue = value;
			}
			if (column == Columns.error)
			{
				error.CellValue = value;
			}
			if (column == Columns.pages)
			{
				pages.CellValue = value;
			}
			if (column == Columns.number)
			{
				number.CellValue = value;
			}
			if (column == Columns.date)
			{
				date.CellValue = value;
			}
			if (column == Columns.recipients)
			{
				recipients.CellValue = value;
			}
			if (column == Columns.note)
			{
				note.CellValue = value;
			}
			if (column == Columns.faxError)
			{
				faxError.CellValue = value;
			}
			if (column == Columns.path)
			{
				path.CellValue = value;
			}
		}

		/// <summary>
		/// Gives name/value pairs for every cell in enum order, the same set as CellColumns.
		/// </summary>
		public List<Pair> ToList()
		{
			List<Pair> result = new List<Pair>();
			IEnumerable<Columns> columns = DllEnums.GetValues<Columns>();
			FaxDbCell cell;
			foreach (Columns column in columns)
			{
				cell = GetProp(column);
				if (cell != null)
				{
					result.Add(new Pair(column.ToString(), cell.CellValue));
				}

			}
			return result;
		}
		#endregion

		#region Set Error

		/// <summary>
		/// SetError and SetFaxError both overwrite note, so whichever is called last decides the
		/// note text.
		/// </summary>
		public void SetError(ErrorItem item)
		{
			error.CellValue = item.Error;
			note.CellValue = item.Note;
		}
		public void SetFaxError(ErrorItem item)
		{
			faxError.CellValue = item.Error;
			note.CellValue = item.Note;
		}
		/// <summary>
		/// The column must have a cell: for any other column GetProp returns null and the
		/// assignment throws.
		/// </summary>
		public void SetValue(Columns column, object value)
		{
			FaxDbCell cell = GetProp(column);
			cell.CellValue = value;
		}
		/// <summary>
		/// Sets the column to the item's error number and note to its text, as SetError does for
		/// the error column.
		/// </summary>
		public void SetValue(Columns column, ErrorItem item)
		{
			FaxDbCell cell = GetProp(column);
			cell.CellValue = item.Error;
			note.CellValue = item.Note;
		}

		#endregion

	}

}
