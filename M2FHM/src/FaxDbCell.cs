/*
 * Holds one typed column of a fax row: its database type, column, current value and a default
 * written as an SQL literal such as '' or CURRENT_TIMESTAMP. The getters convert the value, with
 * fallbacks 0, empty string and false.
 */
using System.Data;
using System.Text;
using F2MHelper;

namespace M2FHM
{
	public class FaxDbCell
	{
		public DbType CellType { get; protected set; }
		public Columns CellName { get; protected set; }
		public object CellValue { get; set; }
		public object CellDefaultyValue { get; set; }

		public FaxDbCell(DbType _type, Columns _column, object _value, object _default_value)
		{
			CellType = _type;
			CellName = _column;
			CellValue = _value;
			CellDefaultyValue = _default_value;
		}

		#region Get Value

		public int GetInt()
		{
			return Utils.GetInt(CellValue, 0);
		}

		public long GetLong()
		{
			return Utils.GetLong(CellValue, 0);
		}

		public string GetString()
		{
			return Utils.GetString(CellValue, "");
		}

		public bool GetBool()
		{
			return Utils.GetBool(CellValue, false);
		}

		#endregion
	}

}
