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
	/// <summary>
	/// One fax record. Each field is a FaxDbCell carrying its column, DB type, starting value and
	/// default; the starting value and the default differ for error.
	/// </summary>
	public class FaxDbRow
	{
		#region Properties

		protected static Logger logger = LogManager.GetCurrentClassLogger();

		public FaxDbCell callednum = new FaxDbCell(DbType.String, Columns.Destination, "", "''");
		public FaxDbCell callingnum = new FaxDbCell(DbType.String, Columns.Caller, "", "''");
		public FaxDbCell retry = new FaxDbCell(DbType.Int32, Columns.Retry, 0, 0);
		public FaxDbCell localid = new FaxDbCell(DbType.String, Columns.Id, "", "''");
		public FaxDbCell destinationip = new FaxDbCell(DbType.String, Columns.DestIP, "", "''");
		public FaxDbCell id = new FaxDbCell(DbType.Int32, Columns.ID, 0, 0);
		public FaxDbCell messageId = new FaxDbCell(DbType.Int64, Columns.MessageID, 0, 0);
		public FaxDbCell fromaddress = new FaxDbCell(DbType.String, Columns.FromAddress, "", "''");
		public FaxDbCell from = new FaxDbCell(DbType.String, Columns.From, "", "''");
		public FaxDbCell error = new FaxDbCell(DbType.Int32, Columns.Error, 201, -1);
		public FaxDbCell pages = new FaxDbCell(DbType.Int32, Columns.Pages, 0, 0);
		public FaxDbCell number = new FaxDbCell(DbType.String, Columns.Number, "", "''");
		public FaxDbCell date = new FaxDbCell(DbType.DateTime, Columns.Date, DateTime.Now, DateTime.Now);
		public FaxDbCell recipients = new FaxDbCell(DbType.Int32, Columns.Recipients, 0, 0);
		public FaxDbCell note = new FaxDbCell(DbType.String, Columns.Note, "", "''");
		public FaxDbCell faxError = new FaxDbCell(DbType.Int32, Columns.FaxError, -1, -1);
		public FaxDbCell path = new FaxDbCell(DbType.String, Columns.Path, "", "''");
		public FaxDbCell remoteid = new FaxDbCell(DbType.String, Columns.RemoteId, "", "''");


		#endregion

		#region Ctor

		public FaxDbRow()
		{ }

		/// <summary>
		/// If the message cannot be found, the ids and sender stay empty, but retry and error are
		/// still set.
		/// </summary>
		public FaxDbRow(int messageID)
			: this(HMailServer.Instance.GetMessage(messageID))
		{ }

		/// <summary>
		/// Also registers the creation time for the message id. Retry is always reset to 0, and
		/// error and note always start from the RetryErrorNumber item.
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
		/// The ID key is skipped, so the row id stays 0. Keys with no matching cell are ignored.
		/// </summary>
		public FaxDbRow(BaseXml bxml)
		{
			Dictionary<string, object> query_dict = bxml.GetAll();
			FaxDbCell cell = (new FaxDbRow()).id;
			FaxDbCell row_cell;
			foreach (KeyValuePair<string, object> kvp in query_dict)
			{
				if (kvp.Key.Equals(cell.CellName.ToString()))
				{
					continue;
				}
				row_cell = GetProp(kvp.Key);
				if (row_cell == null)
				{
					continue;
				}
				row_cell.CellValue = kvp.Value;
			}
			CreateTimeSeconds.Instance.GetOrAdd(bxml.ID);
		}

		/// <summary>
		/// Every Columns value must exist as a reader column, since the reader's name indexer
		/// throws on an unknown name.
		/// </summary>
		public FaxDbRow(SQLiteDataReader rdr)
		{
			IEnumerable<Columns> columns = DllEnums.GetValues<Columns>();
			foreach (Columns column in columns)
			{
				SetPropValue(column, rdr[column.ToString()]);
			}
		}

		/// <summary>
		/// id is reset to 0, so the copy does not carry the source row's id.
		/// </summary>
		public FaxDbRow Clone()
		{
			FaxDbRow row = new FaxDbRow();
			IEnumerable<Columns> columns = DllEnums.GetValues<Columns>();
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
		/// "Id" (localid) and "ID" (id) are different columns. An unmapped column returns null.
		/// Adding a field means updating this, GetProp(string) and SetPropValue together.
		/// </summary>
		public FaxDbCell GetProp(Columns column)
		{
			if (column == Columns.Destination)
			{
				return callednum;
			}
			if (column == Columns.Caller)
			{
				return callingnum;
			}
			if (column == Columns.Retry)
			{
				return retry;
			}
			if (column == Columns.RemoteId)
			{
				return remoteid;
			}
			if (column == Columns.Id)
			{
				return localid;
			}
			if (column == Columns.DestIP)
			{
				return destinationip;
			}
			if (column == Columns.ID)
			{
				return id;
			}
			if (column == Columns.MessageID)
			{
				return messageId;
			}
			if (column == Columns.FromAddress)
			{
				return fromaddress;
			}
			if (column == Columns.From)
			{
				return from;
			}
			if (column == Columns.Error)
			{
				return error;
			}
			if (column == Columns.Pages)
			{
				return pages;
			}
			if (column == Columns.Number)
			{
				return number;
			}
			if (column == Columns.Date)
			{
				return date;
			}
			if (column == Columns.Recipients)
			{
				return recipients;
			}
			if (column == Columns.Note)
			{
				return note;
			}
			if (column == Columns.FaxError)
			{
				return faxError;
			}
			if (column == Columns.Path)
			{
				return path;
			}
			return null;
		}

		/// <summary>
		/// The comparison is case-sensitive, so "Id" and "ID" resolve to different cells.
		/// </summary>
		public FaxDbCell GetProp(string column)
		{
			if (column.Equals(Columns.Destination.ToString()))
			{
				return callednum;
			}
			if (column.Equals(Columns.Caller.ToString()))
			{
				return callingnum;
			}
			if (column.Equals(Columns.Retry.ToString()))
			{
				return retry;
			}
			if (column.Equals(Columns.RemoteId.ToString()))
			{
				return remoteid;
			}
			if (column.Equals(Columns.Id.ToString()))
			{
				return localid;
			}
			if (column.Equals(Columns.DestIP.ToString()))
			{
				return destinationip;
			}
			if (column.Equals(Columns.ID.ToString()))
			{
				return id;
			}
			if (column.Equals(Columns.MessageID.ToString()))
			{
				return messageId;
			}
			if (column.Equals(Columns.FromAddress.ToString()))
			{
				return fromaddress;
			}
			if (column.Equals(Columns.From.ToString()))
			{
				return from;
			}
			if (column.Equals(Columns.Error.ToString()))
			{
				return error;
			}
			if (column.Equals(Columns.Pages.ToString()))
			{
				return pages;
			}
			if (column.Equals(Columns.Number.ToString()))
			{
				return number;
			}
			if (column.Equals(Columns.Date.ToString()))
			{
				return date;
			}
			if (column.Equals(Columns.Recipients.ToString()))
			{
				return recipients;
			}
			if (column.Equals(Columns.Note.ToString()))
			{
				return note;
			}
			if (column.Equals(Columns.FaxError.ToString()))
			{
				return faxError;
			}
			if (column.Equals(Columns.Path.ToString()))
			{
				return path;
			}
			return null;
		}

		/// <summary>
		/// An unmapped column is ignored without error.
		/// </summary>
		public void SetPropValue(Columns column, object value)
		{
			if (column == Columns.Destination)
			{
				callednum.CellValue = value;
			}
			if (column == Columns.Caller)
			{
				callingnum.CellValue = value;
			}
			if (column == Columns.Retry)
			{
				retry.CellValue = value;
			}
			if (column == Columns.RemoteId)
			{
				remoteid.CellValue = value;
			}
			if (column == Columns.Id)
			{
				localid.CellValue = value;
			}
			if (column == Columns.DestIP)
			{
				destinationip.CellValue = value;
			}
			if (column == Columns.ID)
			{
				id.CellValue = value;
			}
			if (column == Columns.MessageID)
			{
				messageId.CellValue = value;
			}
			if (column == Columns.FromAddress)
			{
				fromaddress.CellValue = value;
			}
			if (column == Columns.From)
			{
				from.CellValue = value;
			}
			if (column == Columns.Error)
			{
				error.CellValue = value;
			}
			if (column == Columns.Pages)
			{
				pages.CellValue = value;
			}
			if (column == Columns.Number)
			{
				number.CellValue = value;
			}
			if (column == Columns.Date)
			{
				date.CellValue = value;
			}
			if (column == Columns.Recipients)
			{
				recipients.CellValue = value;
			}
			if (column == Columns.Note)
			{
				note.CellValue = value;
			}
			if (column == Columns.FaxError)
			{
				faxError.CellValue = value;
			}
			if (column == Columns.Path)
			{
				path.CellValue = value;
			}
		}

		/// <summary>
		/// Pairs follow the Columns enum order. Columns with no cell are left out.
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
		/// SetError, SetFaxError and SetValue(ErrorItem) all write the shared note, so the last
		/// call wins.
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
		/// The column must be one GetProp maps. Otherwise cell is null here.
		/// </summary>
		public void SetValue(Columns column, object value)
		{
			FaxDbCell cell = GetProp(column);
			cell.CellValue = value;
		}
		public void SetValue(Columns column, ErrorItem item)
		{
			FaxDbCell cell = GetProp(column);
			cell.CellValue = item.Error;
			note.CellValue = item.Note;
		}

		#endregion

	}

}
