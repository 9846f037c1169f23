/*
 * Names the session variable keys set during a call, such as input results, caller and callee
 * details, timestamps and the recording file name, with display metadata for each.
 * SessionVariablesMetadata maps each key to a SessionVarsMetadata whose KeyName equals that same
 * key. Code that lists variables can therefore read the key, display name and description from one
 * entry. DateTimeFormat gives the text format for the two time variables.
 */
using System;
using System.Collections.Generic;

namespace Ivr.Common.IvrConfig
{
    public static class SessionMetadata
    {
        /// <summary>
        /// These keys describe menu input: the result, its raw form, and the semantic value and
        /// friendly name tied to it, as the table below describes them.
        /// </summary>
        public const string ResultText = "ResultText";
        public const string ResultSemantics = "ResultSemantics";
        public const string ResultTextRaw = "ResultTextRaw";
        public const string ResultFriendlyName = "ResultFriendlyName";

        /// <summary>
        /// Both time keys hold text written with DateTimeFormat.
        /// </summary>
        public const string CallStartTime = "CallStartTime"; // call start time: '2013-10-28 10:52:09Z'
        public const string CallerUri = "CallerUri";
        /// <summary>
        /// Per the table, CallerPhone holds the number without its tel: prefix, while
        /// CallerPhoneUri keeps the URI form.
        /// </summary>
        public const string CallerPhone = "CallerPhone";
        public const string CallerPhoneUri = "CallerPhoneUri";
        public const string CallerName = "CallerName";
        public const string CallerUser = "CallerUser";
        public const string CalleeUri = "CalleeUri";
        public const string CalleePhoneUri = "CalleePhoneUri";
        public const string CalleeName = "CalleeName";
        public const string CalleeUser = "CalleeUser";
        public const string CallAcceptTime = "CallAcceptTime"; // call accept time: '2013-10-28 10:52:09Z'
        public const string RecordFileName = "RecordFileName";

        /// <summary>
        /// The standard "u" pattern writes yyyy-MM-dd HH:mm:ssZ and does not convert to UTC itself.
        /// A time must already be UTC before formatting, or the Z suffix misstates it.
        /// </summary>
        public const string DateTimeFormat = "u";

        /// <summary>
        /// Holds sixteen entries, one for every key constant above; DateTimeFormat is not a key and
        /// has no entry. The initializer adds entries one by one, so a new constant reusing an
        /// existing value throws during type initialization.
        /// </summary>
        public static Dictionary<string, SessionVarsMetadata> SessionVariablesMetadata = new Dictionary<string, SessionVarsMetadata>()
        {
            {ResultText, new SessionVarsMetadata(ResultText, "Input result", "Menu input result")},
            {ResultSemantics, new SessionVarsMetadata(ResultSemantics, "Associated value", "Semantic value associated with input (e.g. transfer destination)")},
            {ResultTextRaw, new SessionVarsMetadata(ResultTextRaw, "Raw input result", "Menu raw input result")},
            {ResultFriendlyName, new SessionVarsMetadata(ResultFriendlyName, "Associated friendly name", "Friendly name associated with input")},
            {CallStartTime, new SessionVarsMetadata(CallStartTime, "Call Start Time", "The time that the call was received. Format of time is '2013-10-28 10:52:09Z' . Note that the time is UTC.")},
            {CallerUri, new SessionVarsMetadata(CallerUri, "Caller Uri", "Caller Uri")},
            {CallerPhone, new SessionVarsMetadata(CallerPhone, "Caller Phone number", "Caller Phone number (without 'tel:' prefix)")},
            {CallerPhoneUri, new SessionVarsMetadata(CallerPhoneUri, "Caller Phone URI", "Caller Phone URI")},
            {CallerName, new SessionVarsMetadata(CallerName, "Caller Display Name", "Caller Display Name")},
            {CallerUser, new SessionVarsMetadata(CallerUser, "Caller SIP user part", "Caller SIP user part")},
            {CalleeUri, new SessionVarsMetadata(CalleeUri, "Callee Uri", "Callee Uri")},
            {CalleePhoneUri, new SessionVarsMetadata(CalleePhoneUri, "Callee Phone URI", "Callee Phone URI")},
            {CalleeName, new SessionVarsMetadata(CalleeName, "Callee Display Name", "Callee Display Name")},
            {CalleeUser, new SessionVarsMetadata(CalleeUser, "Callee SIP user part", "Callee SIP user part")},
            {CallAcceptTime, new SessionVarsMetadata(CallAcceptTime, "Call Accept Time", "The time that the call was answered. Format of time is '2013-10-28 10:52:09Z' . Note that the time is UTC.")},
            {RecordFileName, new SessionVarsMetadata(RecordFileName, "Record file name", "Record file name that can be used as prompt name")},
        };
    }

    /// <summary>
    /// Read-only record of a session variable's key, display name and description, filled only by
    /// the constructor.
    /// </summary>
    public class SessionVarsMetadata
    {
        private string _keyName;
        private string _friendlyName;
        private string _description;

        public string KeyName
        {
            get { return _keyName; }
        }

        public string FriendlyName
        {
            get { return _friendlyName; }
        }

        public string Description
        {
            get { return _description; }
        }

        public SessionVarsMetadata(string keyName, string friendlyName, string description)
        {
            _keyName = keyName;
            _friendlyName = friendlyName;
            _description = description;
        }
    }
}
