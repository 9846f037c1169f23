/*
 * Keeps the ordered database schema updates as lists of SQL statements, with one inner list per
 * version step. It derives the current schema version from the number of steps. The static
 * constructor fills both fields before first use, so after type initialization the version equals
 * the list length, here 2.
 */
using System.Collections.Generic;

namespace Ivr.DbServices
{
    public class MigrationDbData
    {
        public static int CurrentVersionNumber;
        public static List<List<string>> UpdatesList;

        static MigrationDbData()
        {
            // The first step rebuilds TableIvr to add IvrUserEndpointId. It renames the old table,
            // creates the new one, copies the old columns across and drops the old copy. The order
            // matters: the new table needs the freed name, and the data must be copied before the
            // drop. The new column is not copied, so migrated rows hold NULL there. The unique
            // Name index fails if copied rows share a name.
            UpdatesList = new List<List<string>>()
            {
                new List<string>()
                {
                        {"ALTER TABLE TableIvr RENAME TO TableIvrTemp"},
                        {"CREATE TABLE TableIvr (Id INTEGER PRIMARY KEY AUTOINCREMENT, \r\n" +
                      "                      IvrUserEndpointId BIGINT NULL,\r\n" +
                      "                      Name VARCHAR(8000) NULL, \r\n" +
                      "                      Description VARCHAR(8000) NULL, \r\n" +
                      "                      IvrTree VARCHAR(8000) NULL, \r\n" +
                      "                      IvrTreeTemp VARCHAR(8000) NULL, \r\n" +
                      "                      IsEnabled INTEGER NOT NULL, \r\n" +
                      "                      LongSpare1 BIGINT NULL, \r\n" +
                      "                      LongSpare2 BIGINT NULL, \r\n" +
                      "                      StringSpare1 VARCHAR(8000) NULL, \r\n" +
                      "                      StringSpare2 VARCHAR(8000) NULL, \r\n" +
                      "                      StringSpare3 VARCHAR(8000) NULL, \r\n" +
                      "                      IvrData VARCHAR(8000) NULL \r\n" +
                      "                      )"},

                        {"INSERT INTO TableIvr (Id,Name,Description,IvrTree,IvrTreeTemp,IsEnabled,LongSpare1,LongSpare2,StringSpare1,StringSpare2,StringSpare3,IvrData) \r\n" +
                      "                      SELECT Id,Name,Description,IvrTree,IvrTreeTemp,IsEnabled,LongSpare1,LongSpare2,StringSpare1,StringSpare2,StringSpare3,IvrData FROM TableIvrTemp"},
                        {"DROP TABLE TableIvrTemp"},
                        {"CREATE UNIQUE INDEX uidx_tableivr_ivrUserEndpointId ON TableIvr (IvrUserEndpointId ASC)"},
                        {"CREATE UNIQUE INDEX uidx_tableivr_name ON TableIvr (Name ASC)"}
                },
                new List<string>()
                {
                    {"ALTER TABLE Agent ADD COLUMN OutBoundProfileId BIGINT NULL"},
                }
            };
            // Appending another inner list raises the version by one with no other change.
            CurrentVersionNumber = UpdatesList.Count;
        }
    }
}
