/*
 * Holds database change notifications for SIP interfaces: ChangingData pairs changed or added
 * objects with the ids of deleted rows. The constructors create empty lists, so callers can append
 * without null checks.
 */
using System;
using System.Collections.Generic;
using Ivr.ServiceModel.Types;


namespace Ivr.ServiceInterface
{
    public class ChangingData<T> 
    {
        public List<T> DataObjects { get; set; }
        public List<long> DeletetedIds { get; set; }
        public ChangingData()
        {
            DataObjects = new List<T>();
            DeletetedIds = new List<long>();
        }
    }

    public class SipInterfaceDbChangeEventArgs : EventArgs
    {
        public EChangeType ChangeType { get; set; }
        public ChangingData<SipInterface> SipInterfaces { get; set; }
        public SipInterfaceDbChangeEventArgs()
        {
            SipInterfaces = new ChangingData<SipInterface>();
        }
    }
}
