using System;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Ignore property mapping
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    class IgnoreMapping : Attribute
    {
    }
}
