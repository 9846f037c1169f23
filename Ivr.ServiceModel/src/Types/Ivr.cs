/*
 * Describes the TableIvr row, whose configuration is held in two IvrTreeConfig values made of
 * tree-level and per-node settings. Unlike the other tables here, it defines no equality members,
 * so its instances compare by reference.
 */
using System;
using System.Collections.Generic;

using Ivr.Common.IvrConfig;

using ServiceStack.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    public class TableIvr
    {
        /// <summary>
        /// The Id of the IVR, Auto-incremental (as needed) by ServiceStack.Ormlite
        /// </summary>
        [AutoIncrement]
        public long Id { get; set; }

        /// <summary>
        /// The EndPoint that the Ivr is connected to.
        /// </summary>
        [Index(Unique = true)]
        public long? IvrUserEndpointId { get; set; }

        [Index(Unique = true)]
        public string Name { get; set; }

        public string Description { get; set; }

        public IvrTreeConfig IvrTree { get; set; }

        public IvrTreeConfig IvrTreeTemp { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// This field carries a unique index, unlike LongSpare2 and the string spares, so no two
        /// rows can share the same non-null LongSpare1 value.
        /// </summary>
        [Index(Unique = true)]
        public long? LongSpare1 { get; set; }

        public long? LongSpare2 { get; set; }

        public string StringSpare1 { get; set; }

        public string StringSpare2 { get; set; }

        public string StringSpare3 { get; set; }

        public IvrData IvrData { get; set; }
    }

    /// <summary>
    /// Holds a string-keyed dictionary of ConfigValueObject values for the whole tree, plus the
    /// list of node configurations.
    /// </summary>
    public class IvrTreeConfig
    {
        public Dictionary<string, ConfigValueObject> IvrTreeDefaultConfig { get; set; }
        public List<IvrNodeConfig> IvrNodesConfig { get; set; }
    }

    /// <summary>
    /// Each node pairs a string Id with an IvrActions value and its own string-keyed
    /// ConfigValueObject settings.
    /// </summary>
    public class IvrNodeConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Id { get; set; }
        public IvrActions Action { get; set; }
        public Dictionary<string, ConfigValueObject> Config { get; set; }
    }

    /// <summary>
    /// With no fields, Equals returns true for any non-null IvrData.
    /// </summary>
    public class IvrData
    {
        public override bool Equals(object obj)
        {
            var other = obj as IvrData;
            if (other == null)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
