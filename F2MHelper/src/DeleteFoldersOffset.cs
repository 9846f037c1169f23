/*
 * Turns a days, hours, minutes and seconds offset into a cut-off time, DeleteAfter, computed once
 * in the constructor: today's date at the given time of day, moved back by the given days. The
 * shorter constructors fill missing parts with 0, and the parameterless one uses 30 days.
 */
using NLog;
using System;

namespace F2MHelper
{
    public class DeleteFoldersOffset
    {
        public DeleteFoldersOffset()
            : this(30, 0, 0, 0)
        {
            
        }
        public DeleteFoldersOffset(int days)
            : this(days, 0, 0, 0)
        {

        }

        public DeleteFoldersOffset(int days, int hours)
            : this(days, hours, 0, 0)
        {

        }

        public DeleteFoldersOffset(int days, int hours, int minutes)
            : this(days, hours, minutes, 0)
        {

        }

        public DeleteFoldersOffset(int days, int hours, int minutes, int seconds)
        {
            Days = GetValid(days, 1000);
            Hours =  GetValid(hours, 24);
            Minutes =  GetValid(minutes, 60);
            Seconds = GetValid(seconds,60);

            SetDeleteDate();
        }

        public int Days { get; protected set; }
        public int Hours { get; protected set; }
        public int Minutes { get; protected set; }
        public int Seconds { get; protected set; }
        public string LogString { get; protected set; }
        public DateTime DeleteAfter { get; protected set; }

        /// <summary>
        /// Out-of-range parts become 0 instead of failing. Days must be 0 to 999, hours 0 to 23,
        /// and minutes and seconds 0 to 59, so hours 24 or days -5 become 0.
        /// </summary>
        protected int GetValid(int value, int max)
        {
            if (value <= -1 || value >= max)
            {
                return 0;
            }
            return value;
        }

        /// <summary>
        /// Example: days 30 and hours 2 give 02:00 on the date thirty days before today. LogString
        /// keeps only the time of day, not the date.
        /// </summary>
        protected void SetDeleteDate()
        {
            DateTime deleteAfter = DateTime.Today;
            try
            {
                TimeSpan offset = new TimeSpan(Hours, Minutes, Seconds);
                deleteAfter = deleteAfter.Date + offset;

                int dayOffest = - Days;
                deleteAfter = deleteAfter.AddDays(dayOffest);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create delete date time. Error: '{0}'.", ex.Message);
            }
            DeleteAfter = deleteAfter;
            
            LogString = deleteAfter.ToLongTimeString();
        }

        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
