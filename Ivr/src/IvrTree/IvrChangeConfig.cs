/*
 * Applies a node's configured values to the IVR tree's shared configuration so that later nodes
 * use them. RunAsync copies the node config, drops the mandatory keys and writes the prompts into
 * the tree's prompt table. It then writes every remaining value, expanded against session
 * variables where applicable, into the static defaults, and removes any dynamic value under the
 * same key. All writes change the shared dictionaries in place. The task is already complete when
 * it is returned, holding either the default next node id or the first exception raised; any
 * changes made before that exception stay applied.
 */
using Ivr.Common.Extensions;
using Ivr.Common.IvrConfig;
using Ivr.Helpers;
using Ivr.Platform;
using Ivr.ServiceModel.Types;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ivr.IvrTree
{
    internal class IvrChangeConfig : IvrNode
    {
        static private Logger log = LogManager.GetCurrentClassLogger();

        static private string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[IvrActions.ChangeConfig].MandatoryConfig;
        static private string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[IvrActions.ChangeConfig].OptionalConfig;

        string _nextId;

        public IvrChangeConfig(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig) : base(callSession, nodeConfig)
        {
        }

        public override IvrActions NodeType
        {
            get { return IvrActions.ChangeConfig; }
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
        }

        public override void Initialize()
        {
            ValidateCallSession();

            // The next id is resolved once here, and RunAsync returns it on every successful run.
            this._nextId = GetDefaultNextId();
        }

        public override Task<IvrNodeResult> RunAsync()
        {
            TaskCompletionSource<IvrNodeResult> tcs = new TaskCompletionSource<IvrNodeResult>();

            Exception exToSet = null;
            try
            {
                // Working on a copy keeps the removals below from altering the node's own
                // configuration, which a later run of the same node still needs.
                var executeConfig = new Dictionary<string, ConfigValueObject>(_nodeConfig.Config);
                // Keys listed as mandatory for this action are removed so that they are never
                // written into the tree's tables.
                foreach (string promptName in s_mandatoryArgs)
                {
                    executeConfig.Remove(promptName);
                }

                // Prompt values are stored exactly as given, without the expansion that config
                // values get below. An equal value is only logged and leaves the table untouched.
                foreach (var currentPrompt in IvrHelper.GetAndRemovePrompts(executeConfig))
                {
                    // Both the new-key branch and the changed-value branch write the same way;
                    // they differ only in what they log.
                    if (_ivrStateMachineConfiguration.IvrTreePrompts.ContainsKey(currentPrompt.Key))
                    {
                        if (ConfigValueObjectHelper.DataEqual(currentPrompt.Value, _ivrStateMachineConfiguration.IvrTreePrompts[currentPrompt.Key]))
                        {
                            log.Debug("IvrChangeConfig: Prompt '{0}' is equal to IVR value. Ignoring", currentPrompt.Key);
                        }
                        else
                        {
                            log.Info("IvrChangeConfig: Changing prompt '{0}'", currentPrompt.Key);
                            _ivrStateMachineConfiguration.IvrTreePrompts[currentPrompt.Key] = currentPrompt.Value;
                        }
                    }
                    else
                    {
                        log.Info("IvrChangeConfig: Prompt '{0}' does not exist in default IVR values. Adding it", currentPrompt.Key);
                        _ivrStateMachineConfiguration.IvrTreePrompts[currentPrompt.Key] = currentPrompt.Value;
                    }
                }

                //Go over config values
                foreach (var currentConfig in executeConfig)
                {
                    //First see if this is an expand type, if it is expand it as a new or updated value
                    ConfigValueObject expandedValue;
                    if (ConfigValueHelper.ShouldTryExpand(currentConfig.Value))
                    {
                        // The expanded result, resolved from this session's variables at run time,
                        // is what gets stored, not the unexpanded value.
                        expandedValue = ConfigValueHelper.Expand(currentConfig.Value, SessionVars);
                    }
                    else
                    {
                        expandedValue = currentConfig.Value;
                    }

                    ConfigValueObject existingValue;
                    // The comparison uses the expanded value: a default of "5" and an expanded "5"
                    // are only logged. The dynamic-value removal further down still runs in that
                    // case.
                    if (_ivrStateMachineConfiguration.StaticIvrTreeDefaultValues.TryGetValue(currentConfig.Key, out existingValue))
                    {
                        if (ConfigValueObjectHelper.DataEqual(existingValue, expandedValue))
                        {
                            log.Debug("IvrChangeConfig: Config value '{0}' is equal to IVR value. Ignoring", currentConfig.Key);
                        }
                        else
                        {
                            log.Info("IvrChangeConfig: Changing config value '{0}'", currentConfig.Key);
                            _ivrStateMachineConfiguration.StaticIvrTreeDefaultValues[currentConfig.Key] = expandedValue;
                        }
                    }
                    else
                    {
                        log.Info("IvrChangeConfig: Config value '{0}' does not exist in default IVR values. Adding it", currentConfig.Key);
                        _ivrStateMachineConfiguration.StaticIvrTreeDefaultValues[currentConfig.Key] = expandedValue;
                    }

                    //If there is a previous value in the session, override it with a new value - remove it
                    _ivrStateMachineConfiguration.DynamicIvrTreeDefaultValues.Remove(currentConfig.Key);
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop partway through; keys already written stay changed
                // while the task faults.
                log.WarnException(ex, "Error running IvrChangeConfig '{0}'", Name);
                exToSet = ex;
            }

            finally
            {
                // The task is settled before it is returned, either faulted with the caught
                // exception or completed with the next id.
                if (exToSet != null)
                {
                    tcs.TrySetException(exToSet);
                }
                else
                {
                    IvrNodeResult ivrNodeResult = new IvrNodeResult(SessionVars, _nextId);
                    tcs.TrySetResult(ivrNodeResult);
                }
            }
            return tcs.Task;
        }

        public override void Cleanup()
        {
        }
    }
}
