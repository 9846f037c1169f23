/*
 * Links JSON fax properties to CDR columns and delivers property changes. JsonChangedEventArgs
 * captures the changed property, its mapped column and its current value when the event is raised;
 * JsonChangedListener saves the fax and then calls its ChangeCdr. Json2Cdr holds the fixed
 * mapping, where several properties can share one column and unmapped properties resolve to
 * CdrDbSchema.port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace F2MHelper
{

    public class JsonChangedEventArgs
    {

        /// <summary>
        /// property must be a JsonElements value, since another enum type fails the cast.
        /// PropertyValue is read here, so it is the value right after the update.
        /// </summary>
        public JsonChangedEventArgs(Enum property, AJsonFax fax)
        {
            PropertyName = (JsonElements)property;
            Fax = fax;
            CdrColumnName = fax.Convert(PropertyName);
            PropertyValue = fax.GetPropValue(property);
        }

        public JsonElements PropertyName { get; private set; }
        public CdrDbSchema CdrColumnName { get; private set; }
        public AJsonFax Fax { get; private set; }
        public object PropertyValue { get; private set; }
    }

    public class JsonChangedListener
    {
        public void Handle(Object o, JsonChangedEventArgs e)
        {
            // Changes to unmapped properties (port) are neither saved nor forwarded, and ChangeCdr
            // runs only if the file save succeeds.
            if (e.CdrColumnName == CdrDbSchema.port || !e.Fax.Save())
                return;
            e.Fax.ChangeCdr(e);
        }
    }
	
  public static class Json2Cdr
  {
   /// <summary>
   /// Many-to-one: result and error both feed services_status, and id and messageId both feed id.
   /// </summary>
   private static Dictionary<JsonElements, CdrDbSchema> 
        cdr_columns = new Dictionary<JsonElements, CdrDbSchema>()
        {
            { JsonElements.result, CdrDbSchema.services_status},
            { JsonElements.error, CdrDbSchema.services_status},
            { JsonElements.retry, CdrDbSchema.services_try},
            { JsonElements.note, CdrDbSchema.notes },
            { JsonElements.displayname, CdrDbSchema.displayname},
            { JsonElements.from, CdrDbSchema.displayname},
            { JsonElements.callingname, CdrDbSchema.displayname},
            { JsonElements.path, CdrDbSchema.path},
            { JsonElements.callednum, CdrDbSchema.dn},
            { JsonElements.callingnum, CdrDbSchema.cli},
            { JsonElements.date, CdrDbSchema.create_time},
            { JsonElements.email, CdrDbSchema.email},
            { JsonElements.fromaddress, CdrDbSchema.email},
            { JsonElements.faxError, CdrDbSchema.status},
            { JsonElements.id, CdrDbSchema.id},
            { JsonElements.messageId, CdrDbSchema.id},
            { JsonElements.localid, CdrDbSchema.faxid},
            { JsonElements.pages, CdrDbSchema.pages},
            { JsonElements.printer, CdrDbSchema.printer},
            { JsonElements.headers, CdrDbSchema.headers},
        };

    /// <summary>
    /// port doubles as the no-column result, so a JsonElements value absent from the table returns
    /// port.
    /// </summary>
    public static F2MHelper.CdrDbSchema GetCdrColumn(JsonElements column)
    {
     CdrDbSchema cdr_column;
     if(cdr_columns.TryGetValue(column,out cdr_column))
      return cdr_column;
     return CdrDbSchema.port;
    }
    
    public static bool HasColumn(CdrDbSchema column)
    {
     foreach(CdrDbSchema col in cdr_columns.Values)
      if(column.Equals(col))
       return true;
     
     return false;
    }
    
    public static bool HasColumn(string column)
    {
     foreach(CdrDbSchema col in cdr_columns.Values)
      if(column.Equals(col.ToString()))
       return true;
     
     return false;
    }
    
    /// <summary>
    /// Converts column to text with Utils.GetString and compares it with each column's enum name,
    /// case-sensitively; text that is empty after conversion matches nothing.
    /// </summary>
    public static bool HasColumn(object column)
    {
     foreach(CdrDbSchema col in cdr_columns.Values)
     {
      var str_column=Utils.GetString(column, "");
      if(!string.IsNullOrEmpty(str_column) && str_column.Equals(col.ToString()))
       return true;
     }
     
     return false;
    }
  }
}
