/*
 * An IVR node that routes a call by whether the current local time falls in a configured holiday
 * set or outside configured business hours. Validate requires at least one of the two DB ids and
 * enough next-node targets. Initialize reads the ids and creates a speech synthesizer whose
 * progress events are forwarded to the call session until Cleanup detaches them. RunAsync checks
 * holidays first, and checks business hours only when no holiday matched. On a hit it raises a
 * progress event, picks a specific or general next node, and may speak a prompt before completing;
 * otherwise it completes with the default next node.
 */
using Ivr.AsyncSpeech;
using Ivr.Common.IvrConfig;
using Ivr.Helpers;
using Ivr.ProgressEvent;
using Ivr.ServiceModel.Types;
using Microsoft.Speech.Synthesis;
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ivr.IvrTree
{
    class IvrHolidaysBusinessHours : IvrNode
    {
        public IvrHolidaysBusinessHours(Platform.AvCallReceiveSession callSession, IvrNodeConfig nodeConfig)
            : base(callSession, nodeConfig)
        { }

        public override IvrActions NodeType
        {
            get { return IvrActions.CheckHolidayBH; }
        }

        public override string[] MandatoryArgs
        {
            get { return s_mandatoryArgs; }
        }
        /// <summary>
        /// The mandatory and optional argument lists come from the CheckHolidayBH action metadata.
        /// They are read once when the type is initialized and are shared by all instances.
        /// </summary>
        static string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[IvrActions.CheckHolidayBH].MandatoryConfig;

        public override string[] OptionalArgs
        {
            get { return s_optionalArgs; }
        }
        static string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[IvrActions.CheckHolidayBH].OptionalConfig;

        /// <summary>
        /// If no general next node is set, both specific next nodes are required, even when only
        /// one check is configured. For example, a config with only HolidaysDbId and
        /// HolidaysNextNode fails because BuisnessHoursNextNode is missing. This method reads
        /// NodeConfig.Config, while Initialize reads the runtime config.
        /// </summary>
        public override void Validate()
        {
            base.Validate();

            if (!ConfigValueHelper.GetSafeLong("HolidaysDbId", NodeConfig.Config).HasValue)
            {
                if (!ConfigValueHelper.GetSafeLong("BuisnessHoursDbId", NodeConfig.Config).HasValue)
                    throw new ArgumentException("At least one of holidays set or business hours must be specified");
            }

            string holidaysGeneralNextNode = ConfigValueHelper.GetSafeString("BuisnessHoursHolidaysGeneralNextNode",
                                                                             NodeConfig.Config);
            string holidaysNextNode = ConfigValueHelper.GetSafeString("HolidaysNextNode", NodeConfig.Config);
            string businessHoursNextNode = ConfigValueHelper.GetSafeString("BuisnessHoursNextNode", NodeConfig.Config);
            if (String.IsNullOrEmpty(holidaysGeneralNextNode))
            {
                if (string.IsNullOrEmpty(holidaysNextNode) || string.IsNullOrEmpty(businessHoursNextNode))
                    throw new ArgumentException("Missing goto next node for specific holiday or outside business hour or for a general office closed time");
            }
        }

        /// <summary>
        /// A null id means that check is skipped in RunAsync.
        /// </summary>
        long? _holidaysSetId;
        long? _businessHoursId;

        AsyncSpeechSynthsizer _asyncSpeechSynthsizer;

        /// <summary>
        /// VoiceName is required even when no prompt is configured. The Progress subscription made
        /// here must be undone by Cleanup.
        /// </summary>
        public override void Initialize()
        {
            _holidaysSetId = ConfigValueHelper.GetSafeLong("HolidaysDbId", RuntimeConfig);
            _businessHoursId = ConfigValueHelper.GetSafeLong("BuisnessHoursDbId", RuntimeConfig);

            string voiceName = ConfigValueHelper.GetSafeString("VoiceName", _runtimeConfig);
            if (string.IsNullOrEmpty(voiceName))
                throw new ArgumentException("VoiceName", "IvrHolidaysBusinessHours");

            _asyncSpeechSynthsizer = GetInOrOutSpeechSynthsizer(voiceName);
            _asyncSpeechSynthsizer.Progress += AsyncSpeechSynthsizerProgress;
        }

        void AsyncSpeechSynthsizerProgress(object sender, ProgressEventArgs e)
        {
            // Passes each synthesizer progress event on to the call session.
            CallSession.OnChanged(e);
        }

        /// <summary>
        /// Returns true as soon as any activated holiday covers the current local time; a null set
        /// or an empty list gives false. A one-off holiday compares full date and time with both
        /// ends inclusive, and a recurring one is compared through IsNowRecurringHoliday.
        /// </summary>
        public static bool IsNowHoliday(Holiday holidaysSet)
        {
            DateTime now = DateTime.Now;

            if (holidaysSet != null)
            {
                if (holidaysSet.HolidaysData != null && holidaysSet.HolidaysData.Count > 0)
                {
                    foreach (HolidaysData holiday in holidaysSet.HolidaysData)
                    {
                        if (holiday.IsActivated)
                        {
                            if (holiday.IsRecurring)
                            {
                                // A recurring holiday that does not match moves on to the next
                                // entry instead of ending the search.
                                if (!IsNowRecurringHoliday(now, holiday.StartDate, holiday.EndDate))
                                    continue;

                                return true;
                            }
                            // not recurring
                            else
                            {
                                if (now >= holiday.StartDate && now <= holiday.EndDate)
                                    return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Moves now into the holiday's year so that plain DateTime comparison works. For example,
        /// holiday 2020-12-24..2020-12-26 with now 2024-12-25 10:00 shifts now to 2020-12-25 10:00,
        /// which is inside. A reversed range always gives false. AddYears turns Feb 29 into Feb 28
        /// when the target year is not a leap year.
        /// </summary>
        private static bool IsNowRecurringHoliday(DateTime now, DateTime startHoliday, DateTime endHoliday)
        {
            if (startHoliday <= endHoliday)
            {
                DateTime newNow;
                // If start holiday date and end holiday date are in the same year that means we should check only the date
                if (startHoliday.Year == endHoliday.Year)
                {
                    newNow = now.AddYears(startHoliday.Year - now.Year);
                    if (newNow >= startHoliday && newNow <= endHoliday)
                        return true;
                }

                // We should check different scenarioes
                else if (startHoliday.Year < endHoliday.Year)
                {
                    // Check is month is smaller than start holiday month or not.
                    // If so we should change year to the end holiday year
                    // otherwise we should change the year to the start holiday year
                    if (now.Month >= startHoliday.Month)
                    {
                        newNow = now.AddYears(startHoliday.Year - now.Year);
                    }
                    else
                    {
                        newNow = now.AddYears(endHoliday.Year - now.Year);
                    }
                    if (newNow >= startHoliday && newNow <= endHoliday)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the time as minutes since midnight against the enabled intervals for today. For
        /// example, 09:30 is 570, and an interval 9:00-17:00 spans 540..1020, so it matches.
        /// Seconds are ignored, so 17:00 counts and 17:01 does not. A missing day, a disabled day
        /// or no intervals give false, which RunAsync treats as outside business hours.
        /// </summary>
        public static bool IsNowBusinessHours(BuisnessHour businessHours)
        {
            DateTime now = DateTime.Now;
            int nowDayMinutes = now.Hour*60 + now.Minute; // total minutes from daystart

            if (businessHours != null)
            {
                if (businessHours.BuisnessHourData != null && businessHours.BuisnessHourData.Week != null)
                {
                    DayWorkHours dayHours;
                    if (businessHours.BuisnessHourData.Week.TryGetValue(DateTime.Now.DayOfWeek, out dayHours))
                    {
                        if (dayHours.IsEnabled)
                        {
                            if (dayHours.intervals != null && dayHours.intervals.Count > 0)
                            {
                                foreach (Interval interval in dayHours.intervals)
                                {
                                    int start = interval.StartHour * 60 + interval.StartMinute;
                                    int end = interval.EndHour * 60 + interval.EndMinute;

                                    // Intervals whose start is after their end, such as overnight
                                    // ranges, are skipped and never match.
                                    if (start > end) continue;

                                    if (nowDayMinutes >= start && nowDayMinutes <= end)
                                        return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The result goes through a TaskCompletionSource. A decision without a prompt completes it
        /// at once, and a spoken prompt completes it in the continuation after speech ends.
        /// Exceptions are logged and placed on the task instead of being thrown to the caller.
        /// </summary>
        public override Task<IvrNodeResult> RunAsync()
        {
            var tcs = new TaskCompletionSource<IvrNodeResult>();
            try
            {
                string nextId;

                // Cleared on a holiday hit so that the business-hours check is skipped; this makes
                // at most one branch pick the next node.
                var continues = true;

                // Check Holiday
                if (_holidaysSetId.HasValue)
                {
                    // The holiday set is loaded from the DB on each run, so changes take effect on
                    // the next call.
                    var holidaysSet = CallSession.IvrEndpoint.DbContext.GetHoliday(_holidaysSetId.Value);

                    if (IsNowHoliday(holidaysSet))
                    {
                        continues = false;

                        CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.OnHoliday,
                            ProgressDataType.HolidaysSet, holidaysSet.Name));

                        // Throws when neither the specific nor the general next node is set; the
                        // catch below turns that into a faulted task.
                        nextId = GetCustomNextId("HolidaysNextNode");

                      
                        PromptBuilder prompts;
                        // The specific holiday prompt is preferred over the general closed prompt;
                        // _runtimePrompts holds prompts that are already built.
                        if (_runtimePrompts.TryGetValue("HolidaysPrompt", out prompts) ||
                            _runtimePrompts.TryGetValue("BuisnessHoursHolidaysGeneralPrompt", out prompts))
                        {
                            // nextId is captured as a variable, and it is not reassigned later
                            // because the business-hours branch is skipped after a holiday hit. A
                            // speech failure faults the task with the AggregateException. A
                            // cancelled speech also faults it, with an OperationCanceledException,
                            // rather than cancelling it.
                            _asyncSpeechSynthsizer.SpeakAsync(prompts, CancellationToken.None).ContinueWith(
                                t =>
                                {
                                    if (t.Exception != null)
                                    {
                                        tcs.TrySetException(t.Exception);
                                        return;
                                    }

                                    if (t.IsCanceled)
                                    {
                                        tcs.TrySetException(new OperationCanceledException("asyncSpeechSynthsizer canceled"));
                                        return;
                                    }

                                    tcs.TrySetResult(new IvrNodeResult(SessionVars, nextId));
                                });
                        }
                        else
                        {
                            tcs.TrySetResult(new IvrNodeResult(SessionVars, nextId));
                        }
                    }
                }

                // Check Buissness Hours
                if (continues && _businessHoursId.HasValue)
                {
                    var businessHours = CallSession.IvrEndpoint.DbContext.GetBuisnessHours(_businessHoursId.Value);

                    // Outside business hours takes the same route as a holiday, using the
                    // business-hours keys.
                    if (!IsNowBusinessHours(businessHours))
                    {
                        continues = false;

                        CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.OutsideBusinessHours,
                            ProgressDataType.BusinessHoursSet, businessHours.Name));

                        nextId = GetCustomNextId("BuisnessHoursNextNode");

                        PromptBuilder prompts;
                        // The specific business-hours prompt is preferred over the general closed
                        // prompt.
                        if (_runtimePrompts.TryGetValue("BuisnessHoursPrompt", out prompts) ||
                            _runtimePrompts.TryGetValue("BuisnessHoursHolidaysGeneralPrompt", out prompts))
                        {
                            // The continuation completes or faults the node task the same way as
                            // the holiday continuation above.
                            _asyncSpeechSynthsizer.SpeakAsync(prompts, CancellationToken.None).ContinueWith(
                                t =>
                                {
                                    if (t.Exception != null)
                                    {
                                        tcs.TrySetException(t.Exception);
                                        return;
                                    }

                                    if (t.IsCanceled)
                                    {
                                        tcs.TrySetException(new OperationCanceledException("asyncSpeechSynthsizer canceled"));
                                        return;
                                    }

                                    tcs.TrySetResult(new IvrNodeResult(SessionVars, nextId));
                                });
                        }
                        else
                        {
                            tcs.TrySetResult(new IvrNodeResult(SessionVars, nextId));
                        }
                    }
                    else
                    {
                        // If not hit in earlier checks
                        {
                            // Inside business hours with no holiday hit continues to the default
                            // next node.
                            tcs.TrySetResult(new IvrNodeResult(SessionVars, GetDefaultNextId()));
                        }
                    }
                }
                // If not hit in earlier checks
                else if (continues)
                {
                    // Reached when no holiday matched and no business hours are configured.
                    tcs.TrySetResult(new IvrNodeResult(SessionVars, GetDefaultNextId()));
                }
            }
            catch (Exception ex)
            {
                log.WarnException("Error checking holidays/business hours", ex);
                // Faults the returned task so that the caller sees the error when it awaits the
                // task.
                tcs.TrySetException(ex);
            }

            return tcs.Task;
        }

        public override void Cleanup()
        {
            // Detaches the handler attached in Initialize; this assumes Initialize has run,
            // because _asyncSpeechSynthsizer is otherwise null.
            _asyncSpeechSynthsizer.Progress -= AsyncSpeechSynthsizerProgress;
        }

        // next node for the given key, or the general one if it is not set
        string GetCustomNextId(string key)
        {
            // For example, an empty HolidaysNextNode with a general next node "Closed" returns
            // "Closed". If both are empty it throws HolidaysAndBuisnessHoursExceptions, which
            // RunAsync turns into a faulted task.
            string nextId = ConfigValueHelper.GetSafeString(key, _runtimeConfig);
            if (string.IsNullOrEmpty(nextId))
            {
                // try get general for both
                nextId = ConfigValueHelper.GetSafeString("BuisnessHoursHolidaysGeneralNextNode", _runtimeConfig);
                if (string.IsNullOrEmpty(nextId))
                {
                    throw new HolidaysAndBuisnessHoursExceptions("No next node when out of business hours or in holidays");
                }
            }

            return nextId;
        }


        static readonly Logger log = LogManager.GetCurrentClassLogger();
    }
}
