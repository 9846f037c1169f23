/*
 * Configuration section for the MongoDB connection string, database name and fetch batch size.
 * Each property reads and writes the section's indexer under a string constant that also names its
 * ConfigurationProperty attribute, so when the attribute is absent the declared DefaultValue is
 * returned.
 */
using System.Configuration;

namespace Ivr.Common.Config
{
    public class MongoDBConfig : CustomConfigurationSection
    {
        const string s_connectionString = "connectionString";

        [ConfigurationProperty(s_connectionString, DefaultValue = "mongodb://localhost:27017", IsRequired = false)]
        public string connectionString
        {
            get { return (string)this[s_connectionString]; }
            set { this[s_connectionString] = value; }
        }

        const string s_databaseName = "databaseName";

        [ConfigurationProperty(s_databaseName, DefaultValue = "admin", IsRequired = false)]
        public string databaseName
        {
            get { return (string)this[s_databaseName]; }
            set { this[s_databaseName] = value; }
        }

        const string s_fetchBatchSize = "fetchBatchSize";

        [ConfigurationProperty(s_fetchBatchSize, DefaultValue = 30000, IsRequired = false)]
        public int fetchBatchSize
        {
            // The default 30000 is an int literal, and the getter unboxes the stored value as int,
            // so the two types have to stay the same.
            get { return (int)this[s_fetchBatchSize]; }
            set { this[s_fetchBatchSize] = value; }
        }

    }
}
