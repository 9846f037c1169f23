/*
 * Translates CDR database columns to the fax XML elements for the six columns that have a matching
 * node. FaxStatus uses it to mirror CDR updates into the fax XML.
 */
using System.Collections.Generic;
using F2MHelper;

namespace Fax_To_Email
{
    public static class Cdr2XmlNode
    {
        #region Fields

        private static Dictionary<CdrDbSchema, FaxElements> cdr_columns = new Dictionary<CdrDbSchema, FaxElements>
        {
            {CdrDbSchema.CODE, FaxElements.Code},
            {CdrDbSchema.COMMUNICATION_SID, FaxElements.CommunicationSid},
            {CdrDbSchema.LAST_FAX_STATUS, FaxElements.LastFaxStatus},
            {CdrDbSchema.LAST_STATUS, FaxElements.LastStatus},
            {CdrDbSchema.RESULT, FaxElements.Result},
            {CdrDbSchema.RESULT_DETAILS, FaxElements.ResultDetails}
        };

        #endregion

       /// <summary>
       /// Returns FaxElements.NONE for any column without a mapping, for example CdrDbSchema.ID.
       /// FaxStatus treats NONE as a signal to skip the XML write for that column.
       /// </summary>
       public static FaxElements GetCdrColumn(CdrDbSchema column)
        {
            FaxElements fax_column;

            if (cdr_columns.TryGetValue(column, out fax_column))
            {
                return fax_column;
            }
            else
            {
                return FaxElements.NONE;
            }
        }
    }
}
