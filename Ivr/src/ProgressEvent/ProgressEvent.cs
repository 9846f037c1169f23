/*
 * Carries progress events from the code that raises them to the code that consumes them. EventData
 * is a dictionary keyed by ProgressDataType, and its ToString renders "Key=Value;Key=Value". Every
 * ProgressEventArgs constructor chains to the single-argument one, which creates a new EventData
 * for that instance. The overloads then add zero to three typed pairs, or copy every pair from a
 * given EventData. ProgressEventArgs.ToString prints the event type, a colon, and the data text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Ivr.ProgressEvent
{
    // progress event is a communication class between initiator and consumer
    // data is a collection of strongly typed data
   
    //=============================================================================================
    class EventData : Dictionary<ProgressDataType, object>
    {
        public override string ToString()
        {
            if (this.Count > 0)
            {
                // Sized on a guess of about 32 characters per pair to limit buffer growth.
                var sb = new StringBuilder(this.Count * 32);
                foreach (var kvp in this)
                {
                    sb.Append(kvp.Key);
                    sb.Append('=');
                    // A null value appends nothing, so the text comes out as "Key=;".
                    sb.Append(kvp.Value);
                    sb.Append(';');
                }

                // Remove last ';'
                return sb.ToString(0, sb.Length - 1);
            }

            // An empty dictionary returns here, because trimming an empty builder would ask for a
            // length of -1 and throw.
            return String.Empty;
        }
    }

    //=============================================================================================
    class ProgressEventArgs : EventArgs
    {
        #region Fields

        protected ProgressEventType _eventType;
        protected EventData _eventData;
        #endregion

        #region Properties
        //-----------------------------------------------------

        public ProgressEventType EventType
        {
            get { return _eventType; }
        }
        //-----------------------------------------------------

        public EventData EventData
        {
            get { return _eventData; }
        }

        #endregion

        //-----------------------------------------------------

        public override string ToString()
        {
            // With no data this prints the type followed by a bare colon.
            return _eventType + ":" + _eventData.ToString();
        }
        #region Constructors

        public ProgressEventArgs(ProgressEventType eventType)
        {
            _eventType = eventType;
            // Each args object gets its own dictionary, so _eventData is never null after
            // construction.
            _eventData = new EventData();
        }
        //-----------------------------------------------------

        public ProgressEventArgs(ProgressEventType eventType, ProgressDataType dataType, object dataValue)
            : this(eventType)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so the data types passed
            // to the multi-pair overloads must all differ.
            _eventData.Add(dataType, dataValue);
        }
        //-----------------------------------------------------

        public ProgressEventArgs(ProgressEventType eventType, ProgressDataType dataType1, object dataValue1,
                                                              ProgressDataType dataType2, object dataValue2)
            : this(eventType)
        {
            _eventData.Add(dataType1, dataValue1);
            _eventData.Add(dataType2, dataValue2);
        }
        //-----------------------------------------------------

        public ProgressEventArgs(ProgressEventType eventType, 
                                 ProgressDataType dataType1, object dataValue1,
                                 ProgressDataType dataType2, object dataValue2,
                                 ProgressDataType dataType3, object dataValue3)
            : this(eventType)
        {
            _eventData.Add(dataType1, dataValue1);
            _eventData.Add(dataType2, dataValue2);
            _eventData.Add(dataType3, dataValue3);
        }
        //-----------------------------------------------------

        public ProgressEventArgs(ProgressEventType eventType, EventData eventData)
            :this(eventType)
        {
            // Checked before copying so that a null input reports the parameter name rather than
            // failing inside the loop.
            if (eventData == null)
                throw new ArgumentNullException("eventData");

            // Pairs are copied into this instance's own dictionary, so later Add or Remove calls
            // on the caller's EventData do not affect it. The values themselves are the same
            // object references.
            foreach (KeyValuePair<ProgressDataType,object> kvp in eventData)
                _eventData.Add(kvp.Key, kvp.Value);
        }
        //-----------------------------------------------------
        #endregion 
     
    }
}
