using System;

namespace Ivr.ServiceModel.Types
{
    using ServiceStack.DataAnnotations;

    /// <summary>
    /// Defines the "Agents" table, which holds all the Agents of the IVR system,
    /// The static data held within <see cref="AgentData"/> and 
    /// additional data can be holds in the "StringSpare" and "LongSpare" fields.
    /// </summary>
    public class Agent
    {
        /// <summary>
        /// The Id of the Agent, Auto-incremental (as needed) by ServiceStack.Ormlite
        /// </summary>
        [AutoIncrement]
        public Int64 Id { get; set; }

        /// <summary>
        /// The SipUri of the Agent
        /// </summary>
        [Index(Unique = true)]
        public string SipUri { get; set; }

        /// <summary>
        /// The TelUri of the Agent
        /// </summary>
        [Index(Unique = true)]
        public string TelUri { get; set; }

        /// <summary>
        /// A description of the Agent
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// A boolean value. It holds if the Agent is external
        /// </summary>
        public bool IsExternal { get; set; }

        /// <summary>
        /// A free field for a "long" type of scalar
        /// </summary>
        public Int64? LongSpare1 { get; set; }

        /// <summary>
        /// A free field for a "long" type of scalar
        /// </summary>
        public Int64? LongSpare2 { get; set; }

        /// <summary>
        /// A free field for a "string" type of scalar
        /// </summary>
        public string StringSpare1 { get; set; }

        /// <summary>
        /// A free field for a "string" type of scalar
        /// </summary>
        public string StringSpare2 { get; set; }

        /// <summary>
        /// A free field for a "string" type of scalar
        /// </summary>
        public string StringSpare3 { get; set; }

        /// <summary>
        /// The ExtraData of the agent Holds a link to other data in the system that are relevant to the Agent
        /// </summary>
        public AgentData AgentData { get; set; }

        /// <summary>
        /// Compares all the fields as the same, except the Id field
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current Agent fields (except the Id) - returns true, otherwise false</returns>
        public bool EqualsIgnoreId(object obj)
        {
            // A null or non-Agent argument is never equal, so callers can pass any object.
            var other = obj as Agent;
            if (other == null)
            {
                return false;
            }

            // SipUri, TelUri and DisplayName must match in case, but the three string spares
            // ignore case, so "abc" equals "ABC" there. Two nulls count as equal for every string
            // and nullable spare. A null never matches an empty string or zero.
            if (string.Compare(SipUri, other.SipUri) == 0 &&
                string.Compare(TelUri, other.TelUri) == 0 &&               
                string.Compare(DisplayName, other.DisplayName) == 0 &&
                IsExternal.Equals(other.IsExternal) &&
                LongSpare1 == other.LongSpare1 &&
                LongSpare2 == other.LongSpare2 &&
                string.Compare(StringSpare1, other.StringSpare1, true) == 0 &&
                string.Compare(StringSpare2, other.StringSpare2, true) == 0 &&
                string.Compare(StringSpare3, other.StringSpare3, true) == 0 &&
                CompareData(other.AgentData))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Overrides the Agent.Equals method and compares all the fields as the same, INCLUDING the Id field
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current Agent fields (including the Id) - returns true, otherwise false</returns>
        public override bool Equals(object obj)
        {
            var other = obj as Agent;
            if (other == null)
            {
                return false;
            }

            // Content is compared first. The Id check then makes two rows with identical content
            // but different Ids unequal.
            return EqualsIgnoreId(other) && Id == other.Id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Both null counts as equal and exactly one null as unequal. A null argument fails
        /// AgentData.Equals, and a null AgentData here falls through to false.
        /// </summary>
        private bool CompareData(AgentData other)
        {
            if (other == null && AgentData == null)
            {
                return true;
            }

            if (AgentData != null)
            {                
                return AgentData.Equals(other);
            }

            return false;
        }
    }

    /// <summary>
    /// Holds various data for the Agent table
    /// </summary>
    public class AgentData
    {
        /// <summary>
        /// If true, the IVR ignores the presence of the agent, and still calls it.
        /// Otherwise it is forced to checks the presence of the Agent
        /// </summary>
        public bool IgnorePresence { get; set; }

        /// <summary>
        /// Overrides the AgentData.Equals method and compares all the fields as the same
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current AgentData fields - returns true, otherwise false</returns>
        public override bool Equals(object obj)
        {
            var other = obj as AgentData;
            if (other == null)
            {
                return false;
            }

            // IgnorePresence is the only field, so two AgentData objects are equal exactly when
            // that flag matches.
            return IgnorePresence.Equals(other.IgnorePresence);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
