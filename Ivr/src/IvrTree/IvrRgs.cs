/*
 * Runs a call through an RGS workflow loaded from the database and then hands it to an ACD queue,
 * reporting itself as the last node. Initialize loads and checks the workflow, and sets the
 * language, voice and transfer direction. RunAsync plays the welcome prompt and routes the call to
 * closed-office handling outside business hours or on a holiday. It then starts music on hold and
 * enqueues the call, waiting for the queue entry to complete. Configured DTMF exit keys can cancel
 * the run at any point, and the node's result then points to the node mapped to the pressed key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using NLog;
using System.Threading;
using System.Threading.Tasks;
using Ivr.DbServices;
using Ivr.Common.IvrConfig;
using Ivr.ServiceModel.Types;
using Microsoft.Speech.Synthesis;
using Ivr.Common.Config;
using Microsoft.Rtc.Signaling;
using Ivr.AsyncSpeech;
using Ivr.Acd;
using Ivr.Helpers;
using Ivr.ProgressEvent; 
using Ivr.Platform;
using Ivr.Common.Extensions;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration;

namespace Ivr.IvrTree
{
    class IvrRgs : IvrNode
    {
        #region data members

        private static Logger log = LogManager.GetCurrentClassLogger();

        private static string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[Common.IvrConfig.IvrActions.Rgs].MandatoryConfig;
        private static string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[Common.IvrConfig.IvrActions.Rgs].OptionalConfig;

        /// <summary>
        /// Workflow, queue, business-hours and holiday data loaded in Initialize; every later step
        /// reads from it.
        /// </summary>
        private WorkflowResponse _rgsWorkflow;
        /// <summary>
        /// Set by the DTMF handler when an exit key is pressed and read by GetNextId; Cleanup
        /// resets it to null.
        /// </summary>
        private string _dtmfExitNextNodeId;
        #endregion

        #region constructors

        public IvrRgs(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig)
            : base(callSession, nodeConfig)
        {
        }

        #endregion

        #region IvrNode members

        public override Common.IvrConfig.IvrActions NodeType
        {
            get { return Common.IvrConfig.IvrActions.Rgs; }
        }

        public override bool IsLast
        {
            get { return true; }
        }

       

        public override string[] MandatoryArgs
        {
            get { return s_mandatoryArgs; }
        }

        public override string[] OptionalArgs
        {
            get { return s_optionalArgs; }
        }

        public override void Validate()
        {
            base.Validate();

            // The exit-key map is built here only for its checks and the result is discarded. The
            // map used at run time is rebuilt from the runtime config in InitDtmfExitHandling.
            GetExitKeyNodesMap(_nodeConfig.Config);
        }

        public override void Initialize()
        {
            ValidateCallSession();

            // locate the rgs workflow
            try
            {
                // The workflow is looked up by the RgsWorkflowDbName runtime setting. Lookup
                // failures are logged and rethrown, so the node fails in Initialize.
                _rgsWorkflow = _dbContext.GetWorkFlow(_runtimeConfig["RgsWorkflowDbName"].StringVal);
            }
            catch (Exception ex)
            {
                log.WarnException("Error getting workflow from DB", ex);
                throw;
            }

            // A null result without an exception is also treated as a failure.
            if (_rgsWorkflow == null)
            {
                throw new OperationFailureException("null RGS workflow returned from DB");
            }

            // verify that workflow is valid
            if ((_rgsWorkflow.Workflow == null)
                || (_rgsWorkflow.Workflow.WorkFlowData == null)
                || (_rgsWorkflow.Queue == null)
                || string.IsNullOrEmpty(_rgsWorkflow.Queue.Name)
                || (_rgsWorkflow.Queue.QueueData == null)
                || (_rgsWorkflow.Queue.QueueData == null)
                )
            {
                // A missing workflow data object, queue, queue name or queue data fails
                // Initialize, so later steps dereference these without checks.
                throw new ArgumentNullException("Unexpected null RGS workflow properties");
            }

            // set the language parameters
            this.InitLanguageParameters();

            // set transfer out call to in call direction if configured
            bool? transferDirectionOutCallToInCall = ConfigValueHelper.GetSafeBool("TransferDirectionOutCallToInCall", _runtimeConfig);
            if (transferDirectionOutCallToInCall != null)
            {
                // Only an explicit setting changes SelfTransferOutCallForB2b; when the key is
                // absent the session keeps its current value.
                this.CallSession.SelfTransferOutCallForB2b = transferDirectionOutCallToInCall.Value;
            }
        }

        /// <summary>
        /// Builds a map from DTMF tone number to next node id from up to three
        /// AcdExitKeyN/AcdExitNextNodeN pairs. Unset pairs are skipped, so the map can be empty.
        /// </summary>
        private Dictionary<int, string> GetExitKeyNodesMap(Dictionary<string, ConfigValueObject> config)
        {
            var exitMap = new Dictionary<int, string>();
            AddExitKeyNodePair(config, exitMap, "AcdExitKey1", "AcdExitNextNode1");
            AddExitKeyNodePair(config, exitMap, "AcdExitKey2", "AcdExitNextNode2");
            AddExitKeyNodePair(config, exitMap, "AcdExitKey3", "AcdExitNextNode3");

            return exitMap;
        }

        private void AddExitKeyNodePair(Dictionary<string, ConfigValueObject> config, Dictionary<int, string> exitMap, string exitKeyConfigName, string exitNodeConfigName)
        {
            string exitKey = ConfigValueHelper.GetSafeString(exitKeyConfigName, config);
            string nextId = ConfigValueHelper.GetSafeString(exitNodeConfigName, config);
            // The XOR is true exactly when one of the two settings is set and the other is not.
            // For example, AcdExitKey1 = "5" with an empty AcdExitNextNode1 throws, while both
            // empty just skips the pair.
            if (string.IsNullOrEmpty(exitKey) ^ string.IsNullOrEmpty(nextId))
            {
                throw new ArgumentException(string.Format("'{0}' and '{1}' must both be empty or both have values",
                                                           exitKeyConfigName, exitNodeConfigName));
            }
            if (!string.IsNullOrEmpty(exitKey) && !string.IsNullOrEmpty(nextId))
            {
                if (!IvrMenu.IsValidDtmfKey(exitKey))
                {
                    throw new ArgumentException(string.Format("Invalid DTMF key: '{0}'", exitKey));
                }
                int exitKeyInt = AsyncDtmfRecognizer.ToToneInt(exitKey);
                // Keys are compared as tone numbers, so the same key in two pairs gives a
                // descriptive error instead of the exception Dictionary.Add would raise.
                if (exitMap.ContainsKey(exitKeyInt))
                {
                    throw new ArgumentException(string.Format("Exit key '{0}' is configured more than once", exitKey));
                }
                exitMap.Add(exitKeyInt, nextId);
            }
        }

        /// <summary>
        /// Attaches a ToneController to the incoming call's flow when at least one exit key is
        /// configured. Each received tone raises an AcdDtmfDigitInput progress event. A mapped tone
        /// stores its next node, raises AcdDtmfExit and cancels cts, which RunRgsTaskAsync treats
        /// as a normal exit. With no exit keys, nothing is attached and DTMF input has no effect
        /// here.
        /// </summary>
        private void InitDtmfExitHandling(CancellationTokenSource cts)
        {
            var dtmfExitMap = GetExitKeyNodesMap(_runtimeConfig);
            if (dtmfExitMap != null && dtmfExitMap.Count > 0)
            {
                var toneController = new ToneController();
                // The handler is declared before it is assigned so the lambda can refer to itself
                // and unsubscribe after the first matching tone.
                EventHandler<ToneControllerEventArgs> toneReceivedHandler = null;
                toneReceivedHandler = (sender, e) =>
                {
                    // send an event that a DTMF digit was pressed during ACD
                    this.CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.AcdDtmfDigitInput, ProgressDataType.DtmfDigit, AsyncDtmfRecognizer.GetToneString(e.Tone)));
                    string nextId;
                    if (dtmfExitMap.TryGetValue(e.Tone, out nextId))
                    {
                        toneController.ToneReceived -= toneReceivedHandler;

                        // send an event that the ACD queue was exited due to DTMF digit
                        this.CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.AcdDtmfExit, ProgressDataType.AcdNextNodeId, nextId));

                        // store next node for RunAsync()
                        _dtmfExitNextNodeId = nextId;

                        // indicate exit to ACD queue
                        log.Debug("ACD sending cancel after receiving DTMF exit key");

                        // Cancel can throw, for example once the source has been disposed at the
                        // end of the using block in RunRgsTaskAsync, so failures are only logged.
                        try
                        {
                            cts.Cancel();
                        }
                        catch (Exception ex)
                        {
                            log.WarnException("Failed sending Cancel() to DTMF exit key", ex);
                        }
                    }
                    else
                    {
                        // Unmapped tones are logged, and the run continues.
                        log.Warn("ACD got invalid DTMF tone '{0}'", AsyncDtmfRecognizer.GetToneString(e.Tone));
                    }
                };

                toneController.ToneReceived += toneReceivedHandler;
                toneController.AttachFlow(this.CallSession.InCall.Flow);

                // The tone controller stays attached until the incoming call terminates; this
                // handler then unsubscribes itself and detaches it.
                EventHandler<CallStateChangedEventArgs> stateChangedHandler = null;
                stateChangedHandler = (sender, e) =>
                {
                    if (e.State == CallState.Terminated)
                    {
                        CallSession.InCall.StateChanged -= stateChangedHandler;

                        // detach tone controller on termination
                        toneController.ToneReceived -= toneReceivedHandler;
                        toneController.DetachFlow();
                    }
                };

                CallSession.InCall.StateChanged += stateChangedHandler;

                // check if termination had occurred before adding the change handler
                if (CallSession.InCall.State == CallState.Terminated)
                {
                    // In that case both handlers are removed at once, since the state-change
                    // handler would never fire.
                    log.Warn("InitDtmfExitHandling failed. Call is already terminated");

                    CallSession.InCall.StateChanged -= stateChangedHandler;

                    toneController.ToneReceived -= toneReceivedHandler;
                    toneController.DetachFlow();
                }
            }
        }

        // Sets the language and voice name in the runtime config
        private void InitLanguageParameters()
        {
            // workflow language
            string rgsLanguageUri = _rgsWorkflow.Workflow.WorkFlowData.Language;
            // A workflow without a language fails Initialize, because prompts and voice selection
            // both depend on it.
            if (string.IsNullOrEmpty(rgsLanguageUri))
            {
                throw new ArgumentException("Null/empty workflow language");
            }
            // The workflow's language overwrites any Language value the node config supplied.
            RuntimeConfig["Language"] = ConfigValueObjectHelper.Create(rgsLanguageUri);

            // set voice
            string voiceName = _languageAndVoice.GetVoiceName(rgsLanguageUri, null/*gender*/);
            // A missing voice only triggers a warning, and VoiceName in the runtime config keeps
            // its previous value.
            if (string.IsNullOrEmpty(voiceName))
            {
                log.Warn("Cannot find voiceName for workflow language '{0}'", rgsLanguageUri);
            }
            else
            {
                RuntimeConfig["VoiceName"] = ConfigValueObjectHelper.Create(voiceName);
            }
        }

        /// <summary>
        /// Runs the whole RGS sequence under one CancellationTokenSource, whose token goes to the
        /// prompts, the closed-office checks and the queue wait. Once cancellation has been
        /// requested, the catch swallows any exception, so a DTMF exit ends the run normally. Other
        /// exceptions propagate to RunAsync, including the ones thrown for closed hours and
        /// holidays.
        /// </summary>
        private async Task RunRgsTaskAsync()
        {
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                CancellationToken cancellationToken = cts.Token;

                InitDtmfExitHandling(cts);
                try
                {
                    // play the welcome prompt if one is configured
                    var prompt = _rgsWorkflow.Workflow.WorkFlowData.WelcomePrompt;
                    // Unlike the closed-office prompt, the welcome prompt also needs at least one
                    // prompt name.
                    if (prompt != null && prompt.IsEnabled && prompt.PromptNames != null && prompt.PromptNames.Count > 0)
                    {
                        await IvrRgsPlayPromptAsync(prompt, "welcomePrompt", cancellationToken);
                    }

                    await RunBusinessHourTasksAsync(cancellationToken);

                    await RunHolidayTasksAsync(cancellationToken);

                    // The music-on-hold start task is awaited before the queue lookup. If it
                    // faults, the exception surfaces here and the call is not queued.
                    await GetMusicOnHoldTask();

                    AcdQueue rgsQueue = await CallSession.IvrCallSessionManager.IvrEndpoint.IvrApplication.AcdQueueManager.GetQueueAsync(_rgsWorkflow);

                    AcdQueueEntry myEntry;
                    try
                    {
                        myEntry = new AcdQueueEntry(rgsQueue, CallSession, cancellationToken);
                        rgsQueue.AddEntry(myEntry, false);
                    }
                    catch (Exception ex)
                    {
                        log.WarnException(ex, "Error adding call to queue '{0}'", rgsQueue.DbQueueData.Name);
                        // Enqueue failures are logged with the queue name and rethrown.
                        throw ex;
                    }
                    // Waits for the queue entry, passing the token that a DTMF exit key cancels.
                    await myEntry.WaitForEntryCompletionAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        log.Info("Exiting ACD due to cancel request");
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// A DTMF exit key's node takes precedence over the node's default next id.
        /// </summary>
        private string GetNextId()
        {
            if (!string.IsNullOrEmpty(_dtmfExitNextNodeId))
            {
                return _dtmfExitNextNodeId;
            }
            return this.GetDefaultNextId();
        }

        /// <summary>
        /// Speaks a workflow prompt. The prompt names are wrapped in a config value and built with
        /// the workflow's language, its culture and the session variables, then spoken with that
        /// language's voice. A missing language, prompt or synthesizer raises an exception, and
        /// ThrowIfNotEstablished is checked just before speaking.
        /// </summary>
        private async Task IvrRgsPlayPromptAsync(Prompts promptName,
                                                string logicalName,
                                                CancellationToken cancellationToken)
        {
            PromptBuilder promptBuilder = null;
            var prompt = ConfigValueObjectHelper.Create(promptName.PromptNames);

            string language = _rgsWorkflow.Workflow.WorkFlowData.Language;
            if (string.IsNullOrEmpty(language))
            {
                throw new ArgumentException("null/empty language");
            }
            CultureInfo culture = _languageAndVoice.GetCulture(language);

            promptBuilder = IvrHelper.BuildPrompt(logicalName, prompt, _dbContext, language, culture, SessionVars);

            if (promptBuilder == null)
            {
                throw new OperationFailureException(string.Format("Null prompt for '{0}'", logicalName));
            }

            string voiceName = _languageAndVoice.GetVoiceName(language, null/*gender*/);

            var synthesizer = GetInOrOutSpeechSynthsizer(voiceName);

            if (synthesizer == null)
            {
                throw new OperationFailureException(string.Format("Null SpeechSynthesizer", logicalName));
            }

            ThrowIfNotEstablished();
            await synthesizer.SpeakAsync(promptBuilder, cancellationToken);
        }

        /// <summary>
        /// Returns immediately when the workflow has no business hours. Outside them, it raises an
        /// OutsideBusinessHours progress event and runs the closed-office handling with the
        /// business-hours prompt and destination. It then throws, so the queue steps are skipped.
        /// </summary>
        private async Task RunBusinessHourTasksAsync(CancellationToken cancellationToken)
        {
            BuisnessHour businessHour = _rgsWorkflow.BuisnessHour;

            if (businessHour == null)
            {
                return;
            }

            // check for business hours
            if (!IvrHolidaysBusinessHours.IsNowBusinessHours(businessHour))
            {
                this.CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.OutsideBusinessHours,
                                                                 ProgressDataType.BusinessHoursSet,
                                                                 businessHour.Name));

                await RunClosedOfficeTasksAsync(_rgsWorkflow.Workflow.WorkFlowData.BuisnessHoursPrompt,
                                                _rgsWorkflow.Workflow.WorkFlowData.OutOfBuisnessHoursDestCall,
                                                _rgsWorkflow.Workflow.WorkFlowData.OutOfBuisnessHoursIsVoiceMail,
                                                cancellationToken);
                throw new InvalidOperationException("Not a business hour");
            }
        }

        /// <summary>
        /// Follows the same pattern as RunBusinessHourTasksAsync, using the holiday prompt and
        /// destination. It is reached only when the business-hours check did not throw.
        /// </summary>
        private async Task RunHolidayTasksAsync(CancellationToken cancellationToken)
        {
            Holiday holiday = _rgsWorkflow.Holiday;

            if (holiday == null)
            {
                return;
            }

            // check for holidays
            if (IvrHolidaysBusinessHours.IsNowHoliday(holiday))
            {
                this.CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.OnHoliday,
                                                                 ProgressDataType.HolidaysSet,
                                                                 holiday.Name));

                await RunClosedOfficeTasksAsync(_rgsWorkflow.Workflow.WorkFlowData.HolidaysPrompt,
                                                _rgsWorkflow.Workflow.WorkFlowData.InHolidaysDestCall,
                                                _rgsWorkflow.Workflow.WorkFlowData.InHolidaysIsVoiceMail,
                                                cancellationToken);
                throw new InvalidOperationException("holiday");
            }
        }

        /// <summary>
        /// Plays the closed-office prompt when it is enabled. With no forward destination, the
        /// incoming call is ended with IvrAcdOfficeClosed; otherwise the call is transferred there,
        /// passing true for throwIfTransferFails. A voicemail destination is first converted to its
        /// voicemail URI.
        /// </summary>
        private async Task RunClosedOfficeTasksAsync(Prompts prompt,
                                                    string forwardDest,
                                                    bool isDestVoicemail,
                                                    CancellationToken cancellationToken)
        {
            string rgsName = _rgsWorkflow.Workflow.Name;

            // play closed office prompt if configured
            if (prompt != null && prompt.IsEnabled && prompt.PromptNames != null)
            {
                await IvrRgsPlayPromptAsync(prompt, "ClosedOfficePrompt", cancellationToken);
            }

            // forward the call if configured to
            if (string.IsNullOrEmpty(forwardDest))
            {
                log.Debug("RGS '{0}' scheduling disconnect for execution because no destination was configured for closed hours", rgsName);
                await CallSession.InCall.TerminateAsync(IvrReasons.IvrAcdOfficeClosed, "Office is closed and no forward destination defined");
            }
            else
            {
                if (isDestVoicemail)
                {
                    forwardDest = VoicemailHelper.GetVoicemailUriFromUri(forwardDest);
                }

                await CallSession.TransferDirectAsync(forwardDest, true/*throwIfTransferFails*/);
            }
        }

        /// <summary>
        /// Starts music on hold on the incoming call's flow and returns the start task, with the
        /// workflow's alternate file taking precedence over the global MusicFileName. If no file is
        /// configured or starting throws, the problem is only logged and an already completed task
        /// is returned, so the call still proceeds to the queue.
        /// </summary>
        private Task GetMusicOnHoldTask()
        {
            string musicFile = _rgsWorkflow.Workflow.WorkFlowData.AlternateMusicOnHoldPath ?? AppConfig.Instance.IvrGlobalConfig.MusicFileName;
            Task musicOnHoldTask = null;

            if (!String.IsNullOrEmpty(musicFile))
            {
                this.CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.PlayMusic,
                                                                 ProgressDataType.MusicFile,
                                                                 musicFile));
                try
                {
                    MusicOnHoldPlayer mohPlayer = CallSession.IvrCallSessionManager.IvrEndpoint.IvrApplication.MusicOnHoldManager.GetOrCreateMusicOnHoldPlayer(musicFile);

                    musicOnHoldTask = mohPlayer.StartPlayAsync(CallSession.InCall.Flow);

                    // log and remove if failed
                    musicOnHoldTask.ContinueWith(t =>
                                                 {
                                                     if (t.Exception != null || t.IsCanceled)
                                                     {
                                                         if (t.Exception != null)
                                                         {
                                                             log.WarnException(t.Exception, "Error playing MOH for RGS. File: '{0}'", musicFile);
                                                         }
                                                         else if (t.IsCanceled)
                                                         {
                                                             log.Warn("Error playing MOH for RGS was canceled. File: '{0}'", musicFile);
                                                         }
                                                         if (!mohPlayer.IsPrepared)
                                                         {
                                                             CallSession.IvrCallSessionManager.IvrEndpoint.IvrApplication.MusicOnHoldManager.StopAndRemovePlayer(mohPlayer);
                                                         }
                                                     }
                                                 },
                                                 TaskContinuationOptions.NotOnRanToCompletion);

                    return musicOnHoldTask;
                }
                catch (Exception ex)
                {
                    log.WarnException(ex, "Error playing MOH for queue. File: '{0}'", musicFile);
                }
            }
            else
            {
                log.Warn("Empty MOH file for workflow '{0}'", _rgsWorkflow.Workflow.Name);
            }

            // the task was not created, so return a completed task
            if (musicOnHoldTask == null)
            {
                // A TaskCompletionSource supplies an already completed task, so the caller can
                // await the result the same way in every case.
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                tcs.SetResult(true);
                musicOnHoldTask = tcs.Task;
            }

            return musicOnHoldTask;
        }

        /// <summary>
        /// Exceptions from RunRgsTaskAsync, such as the closed-hours and holiday ones, reach the
        /// caller. A DTMF exit instead completes normally with the exit key's next node.
        /// </summary>
        public override async Task<IvrNodeResult> RunAsync()
        {
            try
            {
                await RunRgsTaskAsync();
                var nextId = GetNextId();
                return new IvrNodeResult(SessionVars, nextId);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Detaches any Player still on the incoming call's flow and clears the stored DTMF exit
        /// choice.
        /// </summary>
        public override void Cleanup()
        {
            AudioVideoFlow flowTwo = CallSession.InCall.Flow;
            Player playerTwo = flowTwo.Player;
            if (playerTwo != null)
            {
                playerTwo.DetachFlow(flowTwo);
            }

            _dtmfExitNextNodeId = null;
        }

        #endregion
    }
}
