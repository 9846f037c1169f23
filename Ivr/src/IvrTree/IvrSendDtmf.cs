/*
 * Sends a configured DTMF string on the call's audio flow as one tree node. The string is comma
 * separated: each non-empty token is one tone and each empty token is one second of silence.
 * Validate checks the syntax up front unless the value needs variable expansion. RunAsync attaches
 * a new ToneController and runs SendDtmfAndSleepAsync over the runs produced by
 * GroupConsecutiveStrings, spacing tones by DtmfSendInterval. Cleanup detaches the flow's tone
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ivr.Helpers;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using NLog;
using Ivr.Common.IvrConfig;
using Ivr.Common.Extensions;
using Ivr.Platform;
using Ivr.ProgressEvent;
using Ivr.ServiceModel.Types;
using Ivr.Util;

namespace Ivr.IvrTree
{
    /// <summary>
    /// Represents a media action to send DTMF tones
    /// </summary>
    class IvrSendDtmf : IvrNode
    {
        static Logger log = LogManager.GetCurrentClassLogger();
        static string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[Common.IvrConfig.IvrActions.SendDtmf].MandatoryConfig;
        static string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[Common.IvrConfig.IvrActions.SendDtmf].OptionalConfig;

        public IvrSendDtmf(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig)
            : base(callSession, nodeConfig)
        {
        }

        public override Common.IvrConfig.IvrActions NodeType
        {
            get { return Common.IvrConfig.IvrActions.SendDtmf; }
        }

        public override string[] MandatoryArgs
        {
            get { return s_mandatoryArgs; }
        }

        public override string[] OptionalArgs
        {
            get { return s_optionalArgs; }
        }

        /// <summary>
        /// Throws on the first invalid token and when there are no tones at all; for example,
        /// "1,2,,3" counts 3 tones, while "" or "," throws.
        /// </summary>
        void ValidateDtmfTonesString(string dtmfTonesString)
        {
            var strGroups = dtmfTonesString.Split(',').Select(d => d.Trim());
            int digitCount = 0;
            foreach (string dtmf in strGroups)
            {
                if (dtmf == string.Empty)
                {
                    continue;  // Gap
                }

                ToneIdFromStr(dtmf);
                ++digitCount;
            }

            if (digitCount == 0)
            {
                throw new ArgumentException("No DTMF digits found");
            }
        }

        public override void Validate()
        {
            base.Validate();
            string dtmfConfigFieldTonesString = ConfigValueHelper.GetSafeString("DtmfTones", NodeConfig.Config);
            // Values that need expansion are checked only at send time, tone by tone, so tones
            // before a bad token have already been sent.
            if (!VarExpander.ShouldTryExpand(dtmfConfigFieldTonesString))
            {
                // No expansion - check DTMF syntax now
                ValidateDtmfTonesString(dtmfConfigFieldTonesString);

                // Else expand the DTMF string at runtime - RunAsync will verify only valid digits are handled
            }
        }

        // Returns group of 0 or more comma separated strings
        private IEnumerable<IEnumerable<string>> GroupConsecutiveStrings(string dtmfInput)
        {
            var unseperatedDtmfs = dtmfInput.Split(',').Select(d => d.Trim());

            // Groups of either only single digits or empty strings (gap)
            List<string> group = new List<string>();
            bool? isGroupOfDigits = null;

            foreach (var item in unseperatedDtmfs)
            {
                if (isGroupOfDigits == null)
                {
                    isGroupOfDigits = item != string.Empty;
                }

                // True when the item matches the kind of the current run, a tone for a tone run or
                // empty for a gap run.
                if (isGroupOfDigits.Value ^ (item == string.Empty))
                {
                    // In last group - add item
                    group.Add(item);
                }
                else
                {
                    yield return group;
                    group = new List<string>();
                    group.Add(item);
                    isGroupOfDigits = !isGroupOfDigits;
                }
            }

            // Yields the final run; since the first item sets the run kind, no run is empty, and
            // "" yields [""].
            yield return group;
        }

        public override void Initialize()
        {
            ValidateCallSession();
        }

        /// <summary>
        /// Reads DtmfTones from the runtime config, sends it, and settles with the default next
        /// node or with the first error.
        /// </summary>
        public override Task<IvrNodeResult> RunAsync()
        {
            var tcs = new TaskCompletionSource<IvrNodeResult>();

            try
            {
                string sendDtmf = ConfigValueHelper.GetSafeString("DtmfTones", _runtimeConfig);

                ToneController toneController = new ToneController();
                var call = GetInOrOutCall();
                if (call.Flow == null)
                {
                    throw new InvalidOperationException("IvrSendDtmf: null flow");
                }

                // Refusing a flow that already has a controller keeps the tone controller that
                // Cleanup detaches the one attached here.
                if (call.Flow.ToneController != null)
                {
                    throw new InvalidOperationException("IvrSendDtmf: flow already has ToneController");
                }

                toneController.AttachFlow(call.Flow);

                log.Debug("Start sending DTMF string '{0}'", sendDtmf);

                // Used within the coroutine function SendDtmfAndSleepAsync
                TaskFactoryExtensions.Iterate(Task.Factory, SendDtmfAndSleepAsync(toneController, sendDtmf)).ContinueWith(t => {
                    if (t.Exception != null)
                    {
                        tcs.TrySetException(t.Exception);
                    }
                    else
                    {
                        tcs.TrySetResult(new IvrNodeResult(SessionVars, GetDefaultNextId()));
                    }
                });

            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error start sending DTMF string");
                tcs.TrySetException(ex);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Coroutine driven by Iterate; each yielded sleep paces the next step.
        /// </summary>
        private IEnumerable<Task> SendDtmfAndSleepAsync(ToneController toneController, string dtmfInput)
        {
            int? sendInterval = ConfigValueHelper.GetSafeInt("DtmfSendInterval", _runtimeConfig);
            // Defaults to 250 ms between tones when DtmfSendInterval is not set.
            TimeSpan dtmfSendInterval = TimeSpan.FromMilliseconds(sendInterval ?? 250);

            //Group of 0 or more comma separated strings
            foreach (var targetGroup in GroupConsecutiveStrings(dtmfInput))
            {
                string firstInGroup = targetGroup.FirstOrDefault();
                if (firstInGroup == null)
                {
                    throw new InvalidOperationException("Unexpected null digit");
                }

                if (firstInGroup == string.Empty)
                {
                    // Found empty gap groups
                    int gapCount = targetGroup.Count();
                    CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.DtmfSend, ProgressDataType.DtmfSendSleepSecs, gapCount));
                    // One second per empty token; for example, "1,,,2" sleeps 2 seconds between
                    // the tones.
                    yield return AsyncSleeper.SleepAsync(TimeSpan.FromSeconds(gapCount));
                    continue;  // Back to foreach
                }

                // Found group of tones
                foreach (var dtmf in targetGroup)
                {
                    try
                    {
                        CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.DtmfSend, ProgressDataType.DtmfSendTone, dtmf));
                        toneController.Send(ToneIdFromStr(dtmf));
                    }
                    catch (Exception ex)
                    {
                        log.WarnException(ex, "Failed to send DTMF tone");
                        // Rethrowing ends the iteration and faults the node.
                        throw;  // No point continuing
                    }

                    // The interval also follows the last tone, so the node settles one interval
                    // after sending.
                    yield return AsyncSleeper.SleepAsync(dtmfSendInterval);
                }
            }
        }

        /// <summary>
        /// Accepts 0-9, *, # and A-D in either case; any other token, including multi-character
        /// ones such as "12", throws ArgumentException. Used both for validation and for sending.
        /// </summary>
        static ToneId ToneIdFromStr(string toneStr)
        {
            switch (toneStr)
            {
                case "0": return ToneId.Dtmf0;
                case "1": return ToneId.Dtmf1;
                case "2": return ToneId.Dtmf2;
                case "3": return ToneId.Dtmf3;
                case "4": return ToneId.Dtmf4;
                case "5": return ToneId.Dtmf5;
                case "6": return ToneId.Dtmf6;
                case "7": return ToneId.Dtmf7;
                case "8": return ToneId.Dtmf8;
                case "9": return ToneId.Dtmf9;
                case "*": return ToneId.DtmfStar;
                case "#": return ToneId.DtmfPound;
                case "A":
                case "a": return ToneId.DtmfA;
                case "B":
                case "b": return ToneId.DtmfB;
                case "C":
                case "c": return ToneId.DtmfC;
                case "D":
                case "d": return ToneId.DtmfD;
                default:
                    throw new ArgumentException(string.Format("Invalid DTMF: '{0}'", toneStr));
            }
        }

        /// <summary>
        /// Errors are logged but not rethrown, so cleanup never fails the node.
        /// </summary>
        public override void Cleanup()
        {
            try
            {
                var call = GetInOrOutCall();
                if (call != null && call.Flow != null)
                {
                    ToneController toneController = call.Flow.ToneController;
                    if (toneController != null)
                    {
                        toneController.DetachFlow();
                    }
                }
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "SendDtmf cleanup error");
            }
        }
    }
}
