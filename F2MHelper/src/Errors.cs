/*
 * Builds one shared table of error items, one for each ConfigOptionalNames value from fs_0 through
 * retrying, and answers lookups by enum name or by numeric code. The single instance is created by
 * the static initializer. IsOk, IsFailed and IsError all reach back through Errors.Instance to
 * fetch the ok or failed entry. Each ErrorItem reads its code from the enum member's description
 * and its note from the global configuration, so building the table needs that configuration on
 * first access.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace F2MHelper
{
    // Unique. Singleton //.
    public class Errors
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        protected static readonly Errors _instance = new Errors();
        Dictionary<ConfigOptionalNames, ErrorItem> dict;

        private Errors()
        {
            Init();
        }

        public static Errors Instance
        {
            get { return _instance; }
        }

        private void Init()
        {
            logger.Trace("Start to initialize the errors.");

            dict = new Dictionary<ConfigOptionalNames, ErrorItem>();

            var start = Convert.ToInt32(ConfigOptionalNames.fs_0);
            // The +1 makes the range include retrying itself. Every integer in between is cast to
            // the enum, whether or not it is a defined member.
            var end = Convert.ToInt32(ConfigOptionalNames.retrying) + 1;
            try
            {

                var sEnum = ConfigOptionalNames.fs_0.ToString();
                // Drops the last character of the name fs_0, turning "fs_0" into "fs_", so every
                // member whose name starts with that prefix matches below.
                sEnum = sEnum.Substring(0, sEnum.Length - 1);


                for (var i = start; i < end; i++)
                {
                    var names = (ConfigOptionalNames)i;
                    var item = new ErrorItem(names);

                    if (names == ConfigOptionalNames.ok)
                    {
                        ErrorOk = item;
                    }
                    else if (names == ConfigOptionalNames.failed)
                    {
                        ErrorFailed = item;
                    }
                    else if (names.ToString().StartsWith(sEnum))
                    {
                        // Several members can share the prefix and each one overwrites this
                        // property, so it ends up holding the highest-valued match in the range.
                        MaxFaxReceiveError = item;
                    }


                    // The dictionary stores a fresh ErrorItem rather than item, so ErrorOk,
                    // ErrorFailed and MaxFaxReceiveError are separate objects that hold equal
                    // values.
                    dict.Add(names, new ErrorItem(names));
                }

            }
            catch (Exception e)
            {
                // An exception from any ErrorItem constructor ends the loop here, leaving the
                // dictionary with only the members built before it.
                logger.Error("Failed to create error items. Error = {0}.", e.Message);
            }
        }

        public ErrorItem GetErrorItem(ConfigOptionalNames name)
        {
            // Throws KeyNotFoundException for any name that is not in the table.
            return dict[name];
        }

        public ErrorItem GetErrorItem(int error)
        {
            // This is a linear scan in which the first matching code wins. If two members share a
            // code, which one is returned depends on the dictionary's enumeration order.
            foreach (var item in dict)
            {
                if (item.Value.Error == error)
                {
                    return item.Value;
                }
            }
            // Falls back to the unknown entry. This lookup throws if unknown itself is not in the
            // table.
            var unknown = GetErrorItem(ConfigOptionalNames.unknown);
            logger.Warn("Trying to get error item by undefined code: {0}. Return unknown - {1}", error, unknown.ToString());
            return unknown;
        }

        #region Properties

        public ErrorItem ErrorOk { get; protected set; }

        public ErrorItem ErrorFailed { get; protected set; }

        public ErrorItem MaxFaxReceiveError { get; protected set; }


        #endregion Properties

    }



    public class ErrorItem
    {
        public ErrorItem(ConfigOptionalNames name)
        {
            Name = name;
            // The code is the member's description parsed by Utils.GetInt, with 200 passed as the
            // second argument.
            Error = Utils.GetInt(DllEnums.GetEnumDescription(name), 200);
            string add = "";
            if (name == ConfigOptionalNames.maxRecipients)
            {
                // For example, if MAX_RECIPIENTS is configured as 50, the note becomes the
                // configured text followed by " - 50".
                add = " - " + ConfigurationsBase.Global.GetInt(ConfigOptionalNames.MAX_RECIPIENTS).ToString();
            }

            Note = ConfigurationsBase.Global.GetString(name) + add;
            // The enum's integer value, which IsError uses for ordering.
            Index = Convert.ToInt32(name);
        }

        #region Properties

        public int Index { get; protected set; }

        public bool IsOk()
        {
            var ok = Errors.Instance.GetErrorItem(ConfigOptionalNames.ok);
            // Compares codes, not names, so any member whose description yields ok's code also
            // counts as ok.
            return Error == ok.Error;
        }

        public bool IsFailed()
        {
            var failed = Errors.Instance.GetErrorItem(ConfigOptionalNames.failed);
            return Error == failed.Error;
        }

        public bool IsError()
        {
            var ok = Errors.Instance.GetErrorItem(ConfigOptionalNames.ok);
            // Every member declared with a lower value than ok counts as an error. Ok itself and
            // everything after it does not.
            return Index < ok.Index;
        }

        public override string ToString()
        {
            return Utils.FormatString("Error item details: name = {0}, code = {1}, note = {2}.", Name.ToString(), Error.ToString(), Note);
        }

        public ConfigOptionalNames Name { get; private set; }
        public int Error { get; private set; }
        public string Note { get; private set; }

        #endregion Properties
    }
}
