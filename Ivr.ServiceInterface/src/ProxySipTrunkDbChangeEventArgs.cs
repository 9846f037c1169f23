/*
 * Event data for a database change to proxy SIP trunks, carrying the kind of change and the
 * affected trunks.
 */
namespace Ivr.ServiceInterface
{
    using System;
    using System.Xml.Serialization;
    using Ivr.Common;
    using NLog;
    using ServiceStack.Common.Utils;
    using Ivr.ServiceModel.Operations;
    using Ivr.ServiceModel.Types;
    using ServiceStack.ServiceInterface;

    public class ProxySipTrunkDbChangeEventArgs : EventArgs
    {
        public EChangeType ChangeType { get; set; }
        public ChangingData<ProxySipTrunk> ProxySipTrunks { get; set; }
        /// <summary>
        /// The trunk container starts out empty, not null.
        /// </summary>
        public ProxySipTrunkDbChangeEventArgs()
        {         
            this.ProxySipTrunks = new ChangingData<ProxySipTrunk>();
        }       
    }           
}
