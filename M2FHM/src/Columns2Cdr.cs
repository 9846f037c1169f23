/*
 * Translates fax XML column names into CDR schema column names through a fixed static table.
 * Lookups by enum or by string return null for a column with no mapping. GetCdrColumns uses those
 * lookups to rename a whole dictionary and drops the entries it cannot map.
 */
using F2MHelper;
using System.Collections.Generic;

namespace M2FHM
{
    public static class Columns2Cdr
    {
        /// <summary>
        /// FaxErrorNum and error both map to att_faxresult, so at most one of them reaches the CDR
        /// result when both are present.
        /// </summary>
        static Dictionary<string, string> cdr_columns = new Dictionary<string, string>
            {
                { Columns.ident.ToString(), CdrDbSchema.att_faxsessionid.ToString() },
                { Columns.pages.ToString(), CdrDbSchema.att_numpages.ToString() },
                { Columns.senderName.ToString(), CdrDbSchema.att_callingpartyname.ToString() },
                { Columns.senderMail.ToString(), CdrDbSchema.att_callingpartyalias.ToString() },
                { Columns.FaxErrorNum.ToString(), CdrDbSchema.att_faxresult.ToString() },
                { Columns.error.ToString(), CdrDbSchema.att_faxresult.ToString() },
                { Columns.faxErrorText.ToString(), CdrDbSchema.att_faxerror.ToString() },
                { Columns.dial.ToString(), CdrDbSchema.att_callingnumber.ToString() },
                { Columns.callednum.ToString(), CdrDbSchema.att_callednumber.ToString() },
                { Columns.status.ToString(), CdrDbSchema.att_noanswerexp.ToString() },
                { Columns.tsid.ToString(), CdrDbSchema.att_deviceName.ToString() },
                { Columns.time.ToString(), CdrDbSchema.att_setuptime.ToString() },
                { Columns.duration.ToString(), CdrDbSchema.att_callduration.ToString() },
                { Columns.price.ToString(), CdrDbSchema.att_protocoltype.ToString()  }
            };

        public static string GetCdrColumn(Columns column)
        {
            return GetCdrColumn(column.ToString());
        }

        public static string GetCdrColumn(string node)
        {
            string _ret;
            // Matching is exact on the enum name text, so for example "Pages" does not find the
            // entry for pages.
            if (cdr_columns.TryGetValue(node, out _ret))
            {
                return _ret;
            }
            return null;
        }

        /// <summary>
        /// Converts the given dictionary of XML File column names and values String to CDR column names and values
        /// </summary>
        /// <param name="cols"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GetCdrColumns(Dictionary<Columns, object> cols)
        {
            var _ret = new Dictionary<string, object>();
            // A null or empty input gives an empty dictionary rather than null.
            if (cols == null || cols.Count == 0) return _ret;

            try
            {
                var cdr_col_name = "";
                foreach (var col in cols)
                {
                    cdr_col_name = GetCdrColumn(col.Key);
                    // Columns with no CDR mapping are left out of the result.
                    if (!string.IsNullOrEmpty(cdr_col_name))
                    {
                        // When two columns map to the same CDR name, the second Add throws and is
                        // ignored, so the entry enumerated first wins.
                        try { _ret.Add(cdr_col_name, col.Value); }
                        catch { }
                    }
                }
            }
            catch { }

            return _ret;
        }
    }
}
