/*
 * Holds the outcome of one test call: timestamped IVR progress events, error messages, recording
 * paths and the call's endpoints, filled in by IvrTestCallHandler.
 */
using System;
using System.Collections.Generic;
using Microsoft.Rtc.Collaboration.AudioVideo;
using NLog;
using Ivr.Platform;

namespace Ivr.TestCall
{
    /// <summary>
    /// Pairs each progress event with the local time it was recorded.
    /// </summary>
    class EventDataAndTime
    {
        public IvrSessionProgressEventArgs IvrSessionProgressEventArgs { get; set; }
        public DateTime TimeOccurred { get; set; }
    }
    class TestCallResult
    {
        public List<EventDataAndTime> Data { get; set; }
        public string SessionId { get; set; }
        public List<string> Errors { get; set; }
        public List<string> RecordedAudioFiles { get; set; }
        /// <summary>
        /// False while the test is running; true once the handler disposes.
        /// </summary>
        public bool IsFinal { get; set; }
        public DateTime? FinishTime { get; set; }
        public string CallDestination { get; set; }
        public string CallerSipUri { get; set; }
        public string CallerTelUri { get; set; }
        public double TestDuration { get; set; }
        /// <summary>
        /// Lists start empty so the handler can add to them directly; FinishTime stays null until
        /// the test ends.
        /// </summary>
        public TestCallResult()
        {
            Data = new List<EventDataAndTime>();
            Errors = new List<string>();
            RecordedAudioFiles = new List<string>();
            FinishTime = null;
        }

    }
}
