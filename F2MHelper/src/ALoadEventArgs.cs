/*
 * Carries the outcome of one load step through the load event: which step it was, whether it
 * succeeded, and the service that raised it.
 */
using System;

namespace F2MHelper
{
    // Event declaration
    public class ALoadEventArgs : EventArgs
    {
        public ALoadEventArgs(AServiceBase service, LoadEnum loadName, bool result)
        {
            ServiceInstance = service;
            Result = result;
            LoadedName = loadName;
        }

        public LoadEnum LoadedName { get; protected set; }

        public bool Result { get; protected set; }

        public AServiceBase ServiceInstance { get; protected set; }
    }
}
