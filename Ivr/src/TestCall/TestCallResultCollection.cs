/*
 * Keeps the results of the most recent test calls, keyed by IVR session id, in an
 * OrderedDictionary with the newest entry first and at most five entries; lookups and inserts lock
 * _syncRoot.
 */
using NLog;
using System;
using System.Collections;
using System.Collections.Specialized;

namespace Ivr.TestCall
{
    class TestCallResultCollection
    {
        private const int TestCallsMaxSize = 5;
        private static Logger log = LogManager.GetCurrentClassLogger();
        OrderedDictionary _testCalls;
        object _syncRoot;
        public TestCallResultCollection()
        {
            // The capacity argument is only an initial size; SetResult enforces the limit.
            _testCalls = new OrderedDictionary(TestCallsMaxSize);
            _syncRoot = new object();
        }

        /// <summary>
        /// Returns false, with testCallResult null, when the session is unknown, the stored value
        /// is not a TestCallResult, or an exception occurs.
        /// </summary>
        public bool TryGetTestCallResult(string sessionId, out TestCallResult testCallResult)
        {
            testCallResult = null;
            try
            {
                lock (_syncRoot)
                {
                    if(_testCalls.Contains(sessionId))
                    {
                        testCallResult = _testCalls[sessionId] as TestCallResult;
                        if(testCallResult != null)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
            catch(Exception e)
            {
                log.WarnException("error in TryGetTestCallResult", e);
                testCallResult = null;
                return false;
            }

        }
   
        /// <summary>
        /// Returns null, not an empty collection, when no results are stored.
        /// </summary>
        public ICollection GetAllTests()
        {
            try
            {
                if (_testCalls != null && _testCalls.Count > 0)
                {
                    lock (_syncRoot)
                    {
                        return _testCalls.Values;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                log.WarnException("error in GetAllTests", e);
                throw e;
            }
        }

        /// <summary>
        /// Inserts at index 0 so the newest result comes first, then removes the last, oldest entry
        /// once the count exceeds five; the sixth insert therefore leaves five entries. If the
        /// session id is already present, Insert throws, and this is logged and returned as false.
        /// </summary>
        public bool SetResult(string sessionId, TestCallResult testCallResult)
        {
            bool retVal = false;
            try
            {
                lock (_syncRoot)
                {
                    _testCalls.Insert(0, sessionId, testCallResult);
                    if (_testCalls.Count > TestCallsMaxSize)
                    {
                        _testCalls.RemoveAt(_testCalls.Count - 1);
                    }
                }
                retVal = true;
            }
            catch (Exception e)
            {
                log.WarnException("error SetResult", e);
                retVal = false;
            }

            return retVal;
        }


    }
}
