/*
 * Declares a dictionary contract with extra key-based merge and remove calls, and an enum of
 * change kinds whose zero value is Invalid.
 */
using System.Collections.Generic;

namespace Ivr.ServiceInterface
{
    public interface IThreadSafeDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        void MergeSafe(TKey key, TValue newValue);

        void RemoveSafe(TKey key);
    }

    public enum EChangeType
    {
        Invalid = 0,
        Post,
        Put,
        Delete
    }
}
