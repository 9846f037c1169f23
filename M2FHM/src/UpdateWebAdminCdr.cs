/*
 * Sends fax out records to the web admin as CDR updates and deletions. Every path builds a
 * dictionary from a fax row, a fax XML file, a message or an id and number. It then passes the
 * dictionary through RefreshList, which keeps only keys with a CDR name, fills jobid from
 * messageId when needed, stamps The_Time from CreateTimeSeconds and adds Source. The address comes
 * from configuration when the single instance is created.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using NLog;
using F2MHelper;
using hMailServer;
using System.Web.UI;


namespace M2FHM
{
	public class UpdateWebAdminCdr
	{
		#region Instance

		private static readonly UpdateWebAdminCdr _instance = new UpdateWebAdminCdr();

		#endregion

		#region Properties

		protected long _id = 0;
		protected RequestMethods _method;
		protected static Logger logger = LogManager.GetCurrentClassLogger();
		protected UriBuilder WebAdminUriBuilder { get; set; }

		#endregion

		#region Ctor

		private UpdateWebAdminCdr()
		{
			Init();
		}

		#endregion

		#region GetInstance

		public static UpdateWebAdminCdr Instance
		{
			get
			{
				return _instance;
			}
		}

		#endregion

		#region Init

		protected void Init()
		{
			WebAdminUriBuilder = Configurations.Instance.WebAdminUriBuilder;
			_method = RequestMethods.update_fax_out_status;
		}
		#endregion

		#region Update CDR

		#region Update

		/// <summary>
		/// Adds the item's error number and text as the transmit status to the id dictionary before
		/// the common update.
		/// </summary>
		public bool Update(long id, string number, ErrorItem item)
		{
			Dictionary<string, object> query_dict = GetDictionary(id, number);
			query_dict[CdrDbSchema.TransmitStatusNumber.ToString()] = item.Error;
			query_dict[CdrDbSchema.TransmitStatusText.ToString()] = item.Note;
			return Update(query_dict);
		}

		public bool Update(Dictionary<string, object> query_dict)
		{
			if (query_dict == null || query_dict.Count == 0)
			{
				return false;
			}
			try
			{
				// FilePath is sent only while archiving is on; otherwise it is dropped before
				// mapping.
				if (query_dict.ContainsKey(CdrDbSchema.FilePath.ToString()) && !ArchiveFolder.Instance.IsArchive)
				{
					query_dict.Remove(CdrDbSchema.FilePath.ToString());
				}

				query_dict = RefreshList(query_dict);

				// A dictionary without jobid is refused with false; this includes the empty one
				// RefreshList returns after an error.
				if (!query_dict.ContainsKey(CdrDbSchema.jobid.ToString()))
				{
					return false;
				}
				// Three keys that include CallerID and Source leave jobid as the only other key.
				// Such an update carries no data, so it counts as done without a request.
				if (query_dict.ContainsKey(CdrDbSchema.CallerID.ToString()) && query_dict.ContainsKey(CdrDbSchema.Source.ToString()) && query_dict.Count == 3)
				{
					return true;
				}

				return WebRequestManager.FaxOutStatus(WebAdminUriBuilder, query_dict);
			}
			catch (Exception ex)
			{
				logger.Error("Failed to update CDR table. Error: {0}", ex.Message);
			}
			return false;
		}

		public bool DeleteFaxOut(long id)
		{
			// With no number, the dictionary holds just the id under messageId and jobid before
			// mapping.
			Dictionary<string, object> query_dict = GetDictionary(id, null);
			query_dict = RefreshList(query_dict);
			return WebRequestManager.DeleteFaxOut(WebAdminUriBuilder, query_dict);
		}

		public bool DeleteFaxOutChild(long id)
		{
			Dictionary<string, object> query_dict = GetDictionary(id, null);
			query_dict = RefreshList(query_dict);
			return WebRequestManager.DeleteFaxOutChild(WebAdminUriBuilder, query_dict);
		}

		/// <summary>
		/// Puts the id under both messageId and jobid, and a non-empty number under both callednum
		/// and CallerID; jobid and CallerID are CDR names that RefreshList keeps. Example: (7,
		/// null) gives two keys and (7, "55") gives four.
		/// </summary>
		public Dictionary<string, object> GetDictionary(long id, string number)
		{
			Dictionary<string, object> query_dict = new Dictionary<string, object> { { Columns.messageId.ToString(), id }, { CdrDbSchema.jobid.ToString(), id } };
			if (!string.IsNullOrEmpty(number))
			{
				query_dict[Columns.callednum.ToString()] = number;
				query_dict[CdrDbSchema.CallerID.ToString()] = number;
			}
			return query_dict;
		}

		#endregion

		public bool Update(Message source, ErrorItem item)
		{
			if (source == null)
			{
				return false;
			}
			// The row built from the message carries the retry error item; RefreshList with the
			// given item then overwrites error, note and the transmit status.
			Dictionary<string, object> query_dict = GetList(source);
			query_dict = RefreshList(query_dict, item);
			return Update(query_dict);
		}

		public bool Update(BaseXml bxml)
		{
			if (bxml == null)
			{
				return false;
			}
			// Stores the id in the _id field; RefreshList works with its own local _id.
			_id = bxml.ID;
			Dictionary<string, object> query_dict = GetList(bxml);
			return Update(query_dict);
		}

		public bool Insert(BaseXml bxml)
		{
			if (bxml == null)
			{
				return false;
			}
			// Insert differs from Update only by setting The_Time and date to the creation seconds
			// before the same request.
			Dictionary<string, object> query_dict = GetList(bxml);
			long id = bxml.ID;
			long seconds_time = CreateTimeSeconds.Instance.GetOrAdd(id);
			query_dict = AddOrUpdate(query_dict, CdrDbSchema.The_Time.ToString(), seconds_time);
			query_dict = AddOrUpdate(query_dict, Columns.date.ToString(), seconds_time);
			return Update(query_dict);
		}

		public bool Insert(FaxDbRow row)
		{
			if (row == null)
			{
				return false;
			}
			Dictionary<string, object> query_dict = GetList(row);
			long id = row.id.GetLong();
			long seconds_time = CreateTimeSeconds.Instance.GetOrAdd(id);
			query_dict = AddOrUpdate(query_dict, CdrDbSchema.The_Time.ToString(), seconds_time);
			query_dict = AddOrUpdate(query_dict, Columns.date.ToString(), seconds_time);
			return Update(query_dict);
		}

		public bool Update(FaxDbRow row)
		{
			if (row == null)
			{
				return false;
			}
			Dictionary<string, object> query_dict = GetList(row);
			return Update(query_dict);
		}
		#region GetList

		protected Dictionary<string, object> GetList(Message source)
		{
			if (source == null)
			{
				return null;
			}
			logger.Trace("Start to load details from mail message.");
			Dictionary<string, object> query_dict = GetList(new FaxDbRow(source));
			return query_dict;
		}

		protected Dictionary<string, object> GetList(BaseXml bxml)
		{
			if (bxml == null)
			{
				return null;
			}
			logger.Trace("Start to load details from XML file.");
			Dictionary<string, object> query_dict = bxml.GetAll();
			query_dict = AddOrUpdate(query_dict, CdrDbSchema.jobid.ToString(), bxml.ID);
			if (query_dict.ContainsKey(Columns.date.ToString()))
			{
				// A date that reads as 0 is replaced by the creation seconds. The_Time is added
				// only when the XML has a date key, and RefreshList replaces its value with the
				// creation seconds anyway.
				long long_value = Utils.GetLong(query_dict[Columns.date.ToString()], 0);
				if (long_value == 0)
				{
					long_value = CreateTimeSeconds.Instance.GetOrAdd(bxml.ID);
				}
				query_dict = AddOrUpdate(query_dict, CdrDbSchema.The_Time.ToString(), long_value);
			}
			return query_dict;
		}

		protected Dictionary<string, object> GetList(FaxDbRow row)
		{
			if (row == null)
			{
				return null;
			}
			Dictionary<string, object> query_dict = new Dictionary<string, object>();
			logger.Trace("Start to load details from data base row.");
			SetFromRow(ref query_dict, row);
			// jobid comes from the messageId cell, not from the row's id cell.
			query_dict = AddOrUpdate(query_dict, CdrDbSchema.jobid.ToString(), row.messageId.GetLong());
			return query_dict;
		}
		#endregion

		#region RefreshList

		protected Dictionary<string, object> RefreshList(Dictionary<string, object> query_dict, ErrorItem item)
		{
			if (query_dict == null)
			{
				return null;
			}
			// Status goes in under both the CDR names and the row column names; RefreshList later
			// drops the row names unless Columns2Cdr maps them.
			RefreshID(ref query_dict);
			query_dict = AddOrUpdate(query_dict, CdrDbSchema.TransmitStatusNumber.ToString(), item.Error);
			query_dict = AddOrUpdate(query_dict, CdrDbSchema.TransmitStatusText.ToString(), item.Note);
			query_dict = AddOrUpdate(query_dict, Columns.error.ToString(), item.Error);
			query_dict = AddOrUpdate(query_dict, Columns.note.ToString(), item.Note);
			return query_dict;

		}

		protected void RefreshID(ref Dictionary<string, object> query_dict)
		{
			// A positive jobid is kept. Otherwise a positive messageId is copied into it, and if
			// neither is positive the dictionary is left as it is.
			if (query_dict.ContainsKey(CdrDbSchema.jobid.ToString()) && Utils.GetLong(query_dict[CdrDbSchema.jobid.ToString()], 0) > 0)
			{
				return;
			}
			if (query_dict.ContainsKey(Columns.messageId.ToString()) && Utils.GetLong(query_dict[Columns.messageId.ToString()], 0) > 0)
			{
				query_dict = AddOrUpdate(query_dict, CdrDbSchema.jobid.ToString(), query_dict[Columns.messageId.ToString()]);
			}
		}

		/// <summary>
		/// Returns the same dictionary it was given, or null when given null, so callers reassign
		/// the result.
		/// </summary>
		public Dictionary<string, object> AddOrUpdate(Dictionary<string, object> query_dict, string column, object value)
		{
			if (query_dict == null)
			{
				return null;
			}
			try
			{
				if (query_dict.ContainsKey(column))
				{
					query_dict[column] = value;
				}
				else
				{
					query_dict.Add(column, value);
				}
			}
			catch (Exception ex)
			{
				logger.Error("Failed to add or update the key: {0} and value: {1}. Error: {2}", column, value, ex.Message);
			}
			return query_dict;
		}

		protected Dictionary<string, object> RefreshList(Dictionary<string, object> query_dict)
		{
			// The result is a new dictionary that holds only CDR-named keys; keys that Columns2Cdr
			// does not map and that are not CDR names are dropped.
			Dictionary<string, object> result = new Dictionary<string, object>();
			try
			{
				RefreshID(ref query_dict);
				string cdr_column;
				string column;
				object val;
				// A missing jobid key throws here; the outer catch logs it, and the empty result
				// makes Update return false.
				long _id = Utils.GetLong(query_dict[CdrDbSchema.jobid.ToString()], 0);
				long seconds_time = CreateTimeSeconds.Instance.GetOrAdd(_id);
				foreach (KeyValuePair<string, object> kvp in query_dict)
				{
					// An error on one key is swallowed, so only that key is lost and the rest
					// still map.
					try
					{
						column = kvp.Key;
						cdr_column = Columns2Cdr.GetCdrColumn(column);
						// CDR names (jobid, CallerID, ...) already are what the web admin reads.
						if (string.IsNullOrEmpty(cdr_column) && Enum.IsDefined(typeof(CdrDbSchema), column))
						{
							cdr_column = column;
						}
						if (string.IsNullOrEmpty(cdr_column))
						{
							continue;
						}
						val = kvp.Value;
						// Whatever time came in, The_Time is always the creation seconds recorded
						// for the jobid.
						if (cdr_column.Equals(CdrDbSchema.The_Time.ToString()))
						{
							val = seconds_time;
						}
						result = AddOrUpdate(result, cdr_column, val);
					}
					catch
					{
					}
				}
				// Source is added whenever the loop completes, so a successful mapping always has
				// at least this key.
				result = AddOrUpdate(result, CdrDbSchema.Source.ToString(), "m2f");
			}
			catch (Exception ex)
			{
				logger.Error("Failed to refresh list to update CDR. Error: {0}", ex.Message);
			}
			return result;
		}

		protected void SetFromRow(ref Dictionary<string, object> query_dict, FaxDbRow row)
		{
			// Copies every cell value under its table column name, including id and date.
			IEnumerable<Columns> columns = FaxDbRow.CellColumns;
			FaxDbCell cell;
			foreach (Columns column in columns)
			{
				cell = row.GetProp(column);
				query_dict = AddOrUpdate(query_dict, column.ToString(), cell.CellValue);
			}
		}
		#endregion
		#endregion
	}
}
