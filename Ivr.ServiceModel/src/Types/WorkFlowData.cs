/*
 * Holds a workflow's routing settings: optional business-hour and holiday ids, a queue id, three
 * optional Prompts sets, a language, a voicemail flag and a destination string each for holidays
 * and for out-of-business-hours, and an alternate music-on-hold path. Equals checks these fields
 * in a fixed order and returns true only when every one matches.
 */
namespace Ivr.ServiceModel.Types
{
    public class WorkFlowData
    {
        public long? BuisnessHourId { get; set; }

        public long? HolidayId { get; set; }

        public long QueueId { get; set; }

        public Prompts WelcomePrompt { get; set; }

        public Prompts BuisnessHoursPrompt { get; set; }

        public Prompts HolidaysPrompt { get; set; }

        public string Language { get; set; }

        public bool InHolidaysIsVoiceMail { get; set; }

        public string InHolidaysDestCall { get; set; }

        public bool OutOfBuisnessHoursIsVoiceMail { get; set; }

        public string OutOfBuisnessHoursDestCall { get; set; }

        public string AlternateMusicOnHoldPath { get; set; }

        public override bool Equals(object obj)
        {
            var lhs = obj as WorkFlowData;
            if (lhs == null) return false;
            // The two optional ids must be both null, or both set and equal, so null against 5
            // fails while 5 against 5 passes. The prompt sets follow the same rule: two nulls
            // match, a single null fails, and two present sets defer to Prompts.Equals. Language
            // uses instance Equals, which is ordinal and case-sensitive, and the destination and
            // music-path strings use explicit ordinal comparison, so "Voice" and "voice" differ.
            if (((!BuisnessHourId.HasValue) && (!lhs.BuisnessHourId.HasValue)) ||
                ((BuisnessHourId.HasValue) && (lhs.BuisnessHourId.HasValue) && (BuisnessHourId.Equals(lhs.BuisnessHourId))))
                if (((!HolidayId.HasValue) && (!lhs.HolidayId.HasValue)) ||
                    ((HolidayId.HasValue) && (lhs.HolidayId.HasValue) &&
                     (HolidayId.Equals(lhs.HolidayId))))
                    if (QueueId.Equals(lhs.QueueId))
                        if ((WelcomePrompt == null && lhs.WelcomePrompt == null) ||
                            (WelcomePrompt != null && lhs.WelcomePrompt != null &&
                             WelcomePrompt.Equals(lhs.WelcomePrompt)))
                            if ((BuisnessHoursPrompt == null && lhs.BuisnessHoursPrompt == null) ||
                                (BuisnessHoursPrompt != null && lhs.BuisnessHoursPrompt != null &&
                                 BuisnessHoursPrompt.Equals(lhs.BuisnessHoursPrompt)))
                                if ((HolidaysPrompt == null && lhs.HolidaysPrompt == null) ||
                                    (HolidaysPrompt != null && lhs.HolidaysPrompt != null &&
                                     HolidaysPrompt.Equals(lhs.HolidaysPrompt)))
                                    if (Language.Equals(lhs.Language) &&
                                        (string.Compare(InHolidaysDestCall, lhs.InHolidaysDestCall, System.StringComparison.Ordinal) == 0))
                                        if (InHolidaysIsVoiceMail.Equals(lhs.InHolidaysIsVoiceMail) &&
                                            (string.Compare(OutOfBuisnessHoursDestCall, lhs.OutOfBuisnessHoursDestCall, System.StringComparison.Ordinal) == 0))
                                            if (OutOfBuisnessHoursIsVoiceMail.Equals(lhs.OutOfBuisnessHoursIsVoiceMail) &&
                                               (string.Compare(AlternateMusicOnHoldPath, lhs.AlternateMusicOnHoldPath, System.StringComparison.Ordinal) == 0))
                                               return true;
            return false;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
