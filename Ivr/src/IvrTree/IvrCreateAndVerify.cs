/*
 * Turns an IVR tree configuration into a state machine configuration and checks it along the way.
 * CreateAndVerifyIvrTree sanity-checks the global and tree default config and merges them. It then
 * builds every node through CreateAndVerifyNode, which maps the node action to a node class and
 * runs that node's Validate, and checks node IDs and links in VerifyIds. When no call session is
 * given, the tree is being checked rather than run, so prompts and music files are also verified
 * against the database and disk. DbIvrValidate and the IvrValidator event handler wrap this for a
 * database save, catching each failure and reporting it through the IvrValidatorAnswer instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ivr.Common;
using Ivr.Common.Config;
using Ivr.Common.Extensions;
using Ivr.Common.IvrConfig;
using Ivr.DbServices;
using Ivr.Helpers;
using Ivr.Platform;
using Ivr.ServiceInterface;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Collaboration;
using NLog;
using ServiceStack.Text;
using ServiceStack.WebHost.Endpoints;

namespace Ivr.IvrTree
{
    /// <summary>
    /// Handle validation and initialization of IVR node entities.
    /// </summary>
    /// <remarks>Multi thread safe</remarks>
    internal static class IvrCreateAndVerify
    {
        private static readonly Logger log = NLog.LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Return event handler for IvrValidateEvent for dbContext
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Will be used")]
        public static void IvrValidator(object sender, IvrValidateEventArgs e)
        {
            // A sender that is not a Context gives null here, which DbIvrValidate records as an
            // ArgumentException in e.IvrToValidate rather than throwing.
            Context dbContext = sender as Context;
            DbIvrValidate(e.IvrToValidate, dbContext);
        }

        /// <summary>
        /// Validate IVR. Note that IvrToValidate.IvrData serialized but not deserialized on purpose.
        /// We want to validate exactly what will be loaded into the DB, no more no less.
        /// </summary>
        public static void DbIvrValidate(IvrValidatorAnswer arg, Context dbContext)
        {
            // Stays null on success; the finally block turns it into IsValid, Exception and, for
            // node errors, Errors. Nothing thrown inside the try propagates, so callers read the
            // outcome from arg.
            Exception ex = null;

            try
            {
                if (arg == null || arg.Ivr == null || dbContext == null)
                {
                    throw new ArgumentException("Null/empty ivrs/context");
                }

                IvrTreeConfig treeConfig = null;
                try
                {
                    // The tree is turned into JSON and read back as IvrTreeConfig, so validation
                    // runs on the serialized form; an empty string or a null result counts as
                    // failure.
                    string jsonIvr = arg.Ivr.IvrTree.ToJson();

                    if (string.IsNullOrEmpty(jsonIvr))
                    {
                        throw new ArgumentException("Error serializing IvrTree for validation");
                    }

                    treeConfig = jsonIvr.FromJson<IvrTreeConfig>();

                    if (treeConfig == null)
                    {
                        throw new ArgumentException("Error deserializing IvrTree for validation");
                    }
                }
                catch (Exception serde)
                {
                    log.WarnException("Error serializing/deserializing IvrTree for validation", serde);
                    // Logged here and rethrown so the outer catch still records it as the
                    // validation result.
                    throw;
                }

                // No call session is passed, so CreateAndVerifyIvrTree also checks prompts and
                // music files against dbContext.
                CreateAndVerifyIvrTree(treeConfig, null, dbContext);
            }
            catch (Exception ex1)
            {
                ex = ex1;
                log.WarnException("Error validating IVR", ex);
            }
            finally
            {
                // Every exception from the try, not only node errors, marks the IVR as invalid.
                arg.IsValid = ex == null;
                arg.Exception = ex;

                if (ex != null)
                {
                    IvrNodeValidationException inve = ex as IvrNodeValidationException;

                    // Only IvrNodeValidationException carries per-node details; for other
                    // exceptions Errors is left as it was and only Exception describes the
                    // failure.
                    if (inve != null && inve.NodesErrorInfo != null)
                    {
                        arg.Errors = new List<ErrorDesc>();

                        // Each NodeErrorInfo becomes one ErrorDesc with a single-entry error list.
                        // For example, a duplicate node name gives NodeName set to that node's Id,
                        // NodeFriendlyName set to its Name, and the text 'Duplicate node name'.
                        foreach (NodeErrorInfo t in inve.NodesErrorInfo)
                        {
                            arg.Errors.Add(new ErrorDesc()
                                            {
                                                NodeName = t.Id,
                                                NodeFriendlyName = t.Name,
                                                Errors = new List<string>()
                                                            {
                                                                t.ErrorText
                                                            }
                                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Create IVR STM and verify
        /// </summary>
        public static IvrStateMachineConfiguration CreateAndVerifyIvrTree(IvrTreeConfig treeConfig, AvCallReceiveSession callSession, Context dbContext)
        {
            // A tree needs at least one node config and a default config dictionary; anything less
            // is rejected before any global config is read.
            if (treeConfig == null ||
                treeConfig.IvrNodesConfig == null ||
                treeConfig.IvrNodesConfig.Count == 0 ||
                treeConfig.IvrTreeDefaultConfig == null)
            {
                throw new InvalidOperationException("Null/Empty Ivr/default tree");
            }

            // Get global config values
            Dictionary<string, ConfigValueObject> globalConfigValues = IvrHelper.GetGlobalIvrConfigValues();

            // sanity check global config
            foreach (KeyValuePair<string, ConfigValueObject> configKeyValue in globalConfigValues)
            {
                try
                {
                    // The first failing global value stops the build; the log names its key and
                    // the exception is rethrown unchanged.
                    ConfigValueObjectHelper.SanityCheck(configKeyValue.Value);
                }
                catch (Exception e)
                {
                    log.ErrorException(e, "Error validating global configuration '{0}", configKeyValue.Key);
                    throw;
                }
            }

            // Sanity set of configuration, before merging with globals
            Dictionary<string, ConfigValueObject> treeConfiguration = treeConfig.IvrTreeDefaultConfig;

            // treeConfiguration is the same dictionary object as treeConfig.IvrTreeDefaultConfig,
            // not a copy, so the later merge and extraction steps are given the tree config's own
            // dictionary.
            foreach (KeyValuePair<string, ConfigValueObject> configKeyValue in treeConfig.IvrTreeDefaultConfig)
            {
                try
                {
                    ConfigValueObjectHelper.SanityCheck(configKeyValue.Value);

                    // Besides the shape check, each tree default is checked by key against the
                    // global config rules, using the value extracted by GetData.
                    AppConfig.Instance.IvrGlobalConfig.Validate(configKeyValue.Key, ConfigValueObjectHelper.GetData(configKeyValue.Value));
                }
                catch (Exception e)
                {
                    log.ErrorException(e, "Error validating IvrTreeDefaultConfig '{0}", configKeyValue.Key);
                    throw;
                }
            }

            // Merging precedence: 1) The IVR tree specific config. 2) Additional config (probably comes from UI "Global settings")
            // 3) Global defaults (Web.config)
            IvrHelper.MergeConfiguration(globalConfigValues, treeConfiguration);

            // Get & handle prompts from config
            Dictionary<string, ConfigValueObject> prompts = IvrHelper.GetAndRemovePrompts(treeConfiguration);

            // Get & handle dynamic config from DB
            Dictionary<string, ConfigValueObject> dynamicConfig = IvrHelper.GetAndRemoveDynamicConfig(treeConfiguration);

            // Create nodes
            List<IvrNode> treeNodes = new List<IvrNode>(treeConfig.IvrNodesConfig.Count);
            // Tracks names already seen; only the key's presence matters, and the stored value is
            // always true.
            Dictionary<string, bool> nodeNames = new Dictionary<string, bool>(treeConfig.IvrNodesConfig.Count);

            foreach (IvrNodeConfig config in treeConfig.IvrNodesConfig)
            {
                // Throws IvrNodeValidationException for any bad node, which ends the whole tree
                // build.
                IvrNode node = CreateAndVerifyNode(config, callSession);

                // The node is added before its name is checked, but a failed check throws, so the
                // list is not returned in that case.
                treeNodes.Add(node);

                if (string.IsNullOrEmpty(node.Name))
                {
                    throw new ArgumentException("Illegal null/empty node name");
                }

                // Names must be unique among configured nodes. Virtual nodes created below skip
                // this name check and are only checked by ID in VerifyIds.
                if (nodeNames.ContainsKey(node.Name))
                {
                    throw new IvrNodeValidationException("Duplicate node name", node.Id, node.Name);
                }

                nodeNames.Add(node.Name, true);

                // A node may expand into extra node configs. These are built and validated like
                // configured nodes and added right after their parent, but their own virtual nodes
                // are not asked for.
                IEnumerable<IvrNodeConfig> virtualNodes = node.GetVirtualNodes();

                if (virtualNodes != null)
                {
                    foreach (IvrNodeConfig virtualNodeConfig in virtualNodes)
                    {
                        IvrNode virtualNode = CreateAndVerifyNode(virtualNodeConfig, callSession);
                        treeNodes.Add(virtualNode);
                    }
                }
            }

            // Runs only after all nodes, virtual ones included, exist, since a link may point to
            // any of them.
            VerifyIds(treeNodes);

            IvrStateMachineConfiguration stm = new IvrStateMachineConfiguration(
                treeConfiguration,
                dynamicConfig,
                prompts,
                treeNodes);

            // A null session means the tree is being checked rather than run, as from
            // DbIvrValidate, so the database and file checks run only then.
            if (callSession == null)
            {
                VerifyPromptsAndMusicFiles(stm, dbContext);
            }

            return stm;
        }
        /// <summary>
        /// Create and transform IVR node configuration into actual node, including validation.
        /// </summary>
        public static IvrNode CreateAndVerifyNode(IvrNodeConfig nodeConfig, AvCallReceiveSession callSession)
        {
            try
            {
                IvrNode node;

                // Maps the configured action to its node class; each node gets the call session,
                // which is null during validation-only builds.
                switch (nodeConfig.Action)
                {
                    // Invalid and any action not listed here both throw ArgumentException, which
                    // the catch below wraps like any other failure.
                    case IvrActions.Invalid:
                        throw new ArgumentException("Invalid tree action: " + IvrActions.Invalid);

                    case IvrActions.Accept:
                        node = new IvrAccept(callSession, nodeConfig);
                        break;

                    case IvrActions.Rgs:
                        node = new IvrRgs(callSession, nodeConfig);
                        break;

                    case IvrActions.Disconnect:
                        node = new IvrDisconnect(callSession, nodeConfig);
                        break;

                    case IvrActions.Menu:
                        node = new IvrMenu(callSession, nodeConfig);
                        break;

                    case IvrActions.Transfer:
                        node = new IvrTransfer(callSession, nodeConfig);
                        break;

                    case IvrActions.PlayPrompt:
                        node = new IvrPlayPrompt(callSession, nodeConfig);
                        break;

                    case IvrActions.CheckHolidayBH:
                        node = new IvrHolidaysBusinessHours(callSession, nodeConfig);
                        break;

                    case IvrActions.ChangeConfig:
                        node = new IvrChangeConfig(callSession, nodeConfig);
                        break;

                    case IvrActions.Script:
                        node = new IvrScript(callSession, nodeConfig);
                        break;

                    case IvrActions.CallOut:
                        node = new IvrCallOut(callSession, nodeConfig);
                        break;

                    case IvrActions.Connect:
                        node = new IvrConnect(callSession, nodeConfig);
                        break;

                    case IvrActions.SendDtmf:
                        node = new IvrSendDtmf(callSession, nodeConfig);
                        break;

                    case IvrActions.Record:
                        node = new IvrRecord(callSession, nodeConfig);
                        break;

                    default:
                        throw new ArgumentException("Missing tree action: " + nodeConfig.Action);
                }

                // Node-specific checks run after construction; a node that constructs but fails
                // here still ends in the catch blocks below.
                node.Validate();

                return node;
            }
            catch (IvrNodeValidationException ve)
            {
                // This exception already carries node details, so it is logged and rethrown as is.
                log.WarnException(
                    ve,
                    "Failed to validate/initialize IVR node ID '{0}' ('{1}')",
                    nodeConfig.Id,
                    nodeConfig.Name);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped so callers get an IvrNodeValidationException with
                // one NodeErrorInfo. For example, an Invalid action on node ID '5' named 'Start'
                // yields the message "Failed to validate/initialize IVR node ID '5' ('Start')",
                // and its error text ends in 'Error: Invalid tree action: Invalid'.
                var msg = string.Format(
                    "Failed to validate/initialize IVR node ID '{0}' ('{1}')",
                    nodeConfig.Id,
                    nodeConfig.Name);

                log.WarnException(ex, msg);

                NodeErrorInfo nodeErrorInfo = new NodeErrorInfo(nodeConfig.Id, nodeConfig.Name, msg, ex);

                throw new IvrNodeValidationException(msg, ex, new List<NodeErrorInfo>() { nodeErrorInfo });
            }
        }

        /// <summary>
        /// Verify unique sequential IDs from all nodes + no missing IDs
        /// </summary>
        private static void VerifyIds(IEnumerable<IvrNode> nodes)
        {
            // Checks three rules: every node ID is unique, every ID a node can move to names an
            // existing node, and every node other than Accept nodes is the target of at least one
            // such link. For example, Accept node '1' links to '2', node '2' links to '3', and no
            // node has ID '3'; this gives an Illegal ID error naming node '2'.
            Dictionary<string, object> nodesIds = new Dictionary<string, object>();
            Dictionary<string, object> uniqueNextIds = new Dictionary<string, object>();

            foreach (IvrNode t in nodes)
            {
                try
                {
                    // Dictionary.Add throws ArgumentException on a repeated key, which is reported
                    // as a duplicate ID. A null Id throws ArgumentNullException, a subclass, and
                    // is caught here too.
                    nodesIds.Add(t.Id, null);
                }
                catch (ArgumentException cause)
                {
                    throw new IvrNodeValidationException(
                        string.Format("Duplicate ID: '{0}'", t.Id),
                        cause,
                        t.Id,
                        t.Name);
                }

                foreach (string nextId in t.GetPossibleNextIdList())
                {
                    // Indexer assignment is used rather than Add, so a target listed by several
                    // nodes is kept once.
                    uniqueNextIds[nextId] = null;
                }
            }

            foreach (string nextId in uniqueNextIds.Keys)
            {
                if (nodesIds.ContainsKey(nextId) == false)
                {
                    // Scans again to blame the first node that links to the missing ID. The plain
                    // ArgumentException below is reached only if no node's list contains it on
                    // this second call.
                    foreach (IvrNode node in nodes)
                    {
                        if (node.GetPossibleNextIdList().Contains(nextId))
                        {
                            throw new IvrNodeValidationException(
                                string.Format("Illegal ID: '{0}' in node '{1}", nextId, node.Name),
                                node.Id,
                                node.Name);
                        }
                    }

                    throw new ArgumentException(string.Format("NextId '{0}' does not exist in list of IDs", nextId));
                }
            }

            foreach (IvrNode t in nodes)
            {
                // Accept nodes are exempt; any other node that no link targets is reported as
                // unreachable.
                if (t.NodeType != IvrActions.Accept && uniqueNextIds.Keys.Contains(t.Id) == false)
                {
                    throw new IvrNodeValidationException(
                        string.Format("Node '{0}' is unreachable.\nDelete it or set another node to reach it", t.Name),
                        t.Id,
                        t.Name);
                }
            }
        }

        /// <summary>
        /// Collects music-on-hold names from two sources: music-file config entries set on a node
        /// whose value is not a variable to expand, and music-file optional args the node leaves
        /// unset but the tree has a static default for. Each distinct name is resolved to a path
        /// through dbContext and must exist on disk; the first failure throws ArgumentException.
        /// </summary>
        private static void VerifyNodesMusicFiles(IvrStateMachineConfiguration stateMachineConfiguration, Context dbContext)
        {
            // Cannot use same dictionary  sinre we may have two different nodes that point to the same moh...
            List<string> mohsViewNames = new List<string>();

            foreach (IvrNode node in stateMachineConfiguration.IvrNodesList)
            {
                foreach (KeyValuePair<string, ConfigValueObject> configKeyValue in node.NodeConfig.Config)
                {
                    IvrConfigValueMetadata m;

                    if (IvrConfigMetadata.ConfigValueMetadata.TryGetValue(configKeyValue.Key, out m) &&
                        m.IsMusicFile &&
                        VarExpander.ShouldTryExpand(configKeyValue.Value.StringVal) == false)
                    {
                        mohsViewNames.Add(configKeyValue.Value.StringVal);
                    }
                }

                foreach (string optionalArg in node.OptionalArgs)
                {
                    IvrConfigValueMetadata m;
                    ConfigValueObject defaultValue;

                    // Unset optional args fall back to the tree's static defaults only; a default
                    // held in the dynamic set is not looked at here.
                    if (node.NodeConfig.Config.ContainsKey(optionalArg) == false &&
                        IvrConfigMetadata.ConfigValueMetadata.TryGetValue(optionalArg, out m) &&
                        m.IsMusicFile &&
                        stateMachineConfiguration.StaticIvrTreeDefaultValues.TryGetValue(optionalArg, out defaultValue))
                    {
                        mohsViewNames.Add(defaultValue.StringVal);
                    }
                }
            }

            // Distinct avoids repeated DB lookups and file checks when several nodes use the same
            // music.
            foreach (string mohView in mohsViewNames.Distinct())
            {
                string mohFileName;

                try
                {
                    // Lookup failures are rewrapped with the failing name in the message, keeping
                    // the original as the inner exception.
                    mohFileName = dbContext.GetMohPath(mohView);
                }
                catch (Exception cause)
                {
                    throw new ArgumentException(string.Format("Error getting MOH file name from DB name '{0}'", mohView), cause);
                }

                if (File.Exists(mohFileName) == false)
                {
                    throw new ArgumentException(string.Format("Music file '{0}' from DB name '{1}' does not exist", mohFileName, mohView));
                }
            }
        }

        /// <summary>
        /// Builds every statically known prompt of each node in the language that node will use, so
        /// a prompt that cannot be built fails validation now. Language comes from the node's own
        /// Language value or else from the tree default. promptsMetadata is shared across all nodes
        /// and passed to every BuildPrompt call.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Will be readable enough")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1500:VariableNamesShouldNotMatchFieldNames", MessageId = "l", Justification = "Reviewed. Supressing is OK.")]
        private static void VerifyNodesPrompts(IvrStateMachineConfiguration stateMachineConfiguration, Context dbContext, LanguageAndVoice langVoice)
        {
            string defaultLanguage;
            // Names of the languages known to the database, used to resolve configured language
            // values.
            IEnumerable<string> languages = dbContext.GetVirtualLanguages().Select(l => l.Name);

            ConfigValueObject languageConfig;

            // A static tree Language is resolved now. A dynamic one is known only at call time, so
            // the default stays null. With neither, the tree is rejected.
            if (stateMachineConfiguration.StaticIvrTreeDefaultValues.TryGetValue("Language", out languageConfig))
            {
                string dl = languageConfig.StringVal;
                defaultLanguage = langVoice.GetLanguage(dl, languages);
            }
            else if (stateMachineConfiguration.DynamicIvrTreeDefaultValues.TryGetValue("Language", out languageConfig))
            {
                defaultLanguage = null;
            }
            else
            {
                throw new ArgumentException(string.Format("Language config '{0}' not found for IVR tree", "Language"));
            }

            Dictionary<string, string> promptsMetadata = new Dictionary<string, string>();

            foreach (IvrNode node in stateMachineConfiguration.IvrNodesList)
            {
                string language = ConfigValueHelper.GetSafeString("Language", node.NodeConfig.Config);
                string useLanguage;

                // With no node Language, the tree default is used; it is null when the tree
                // language is dynamic, and that null is passed on to GetCulture and BuildPrompt.
                if (string.IsNullOrEmpty(language))
                {
                    useLanguage = defaultLanguage;
                }
                else
                {
                    if (VarExpander.ShouldTryExpand(language))
                    {
                        // Node uses dynamic config for  language. Warmup can be done a lot
                        // later now (Look for all "...GetLanguageBuilder(language...")
                        continue;
                    }

                    useLanguage = langVoice.GetLanguage(language, languages);
                }

                // Rebuilt for each node: explicit prompt entries whose value needs no expansion,
                // plus prompt optional args the node leaves unset, filled from the tree-wide
                // prompts.
                Dictionary<string, ConfigValueObject> prompts = new Dictionary<string, ConfigValueObject>();

                foreach (KeyValuePair<string, ConfigValueObject> configKeyValue in node.NodeConfig.Config)
                {
                    IvrConfigValueMetadata m;

                    if (IvrConfigMetadata.ConfigValueMetadata.TryGetValue(configKeyValue.Key, out m) &&
                        m.IsPrompt &&
                        ConfigValueHelper.ShouldTryExpand(configKeyValue.Value) == false)
                    {
                        prompts[configKeyValue.Key] = configKeyValue.Value;
                    }
                }

                foreach (string optionalArg in node.OptionalArgs)
                {
                    IvrConfigValueMetadata m;
                    ConfigValueObject defaultValue;

                    if (node.NodeConfig.Config.ContainsKey(optionalArg) == false &&
                        IvrConfigMetadata.ConfigValueMetadata.TryGetValue(optionalArg, out m) &&
                        m.IsPrompt &&
                        stateMachineConfiguration.IvrTreePrompts.TryGetValue(optionalArg, out defaultValue))
                    {
                        prompts[optionalArg] = defaultValue;
                    }
                }

                // The culture is resolved once per node and shared by all its prompts.
                CultureInfo uiCulture = langVoice.GetCulture(useLanguage);

                foreach (KeyValuePair<string, ConfigValueObject> configKeyValue in prompts)
                {
                    try
                    {
                        IvrHelper.BuildPrompt(configKeyValue.Key, configKeyValue.Value, dbContext, useLanguage, uiCulture, promptsMetadata);
                    }
                    catch (Exception ex)
                    {
                        // The first prompt that fails stops validation. The error names the node,
                        // the prompt key, its values joined with commas, and the language.
                        log.WarnException(
                            ex,
                            "Error validating prompt. IVR node: '{0}', name: '{1}', value: '{2}', language '{3}'",
                            node.Name,
                            configKeyValue.Key,
                            string.Join(", ", configKeyValue.Value.StringList.ToArray()),
                            useLanguage);

                        throw new IvrNodeValidationException(
                            string.Format(
                                "Error validating prompt. IVR node: '{0}', name: '{1}', value: '{2}', language '{3}'",
                                node.Name,
                                configKeyValue.Key,
                                string.Join(", ", configKeyValue.Value.StringList.ToArray()),
                                useLanguage),
                            ex,
                            node.Id,
                            node.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Music files are checked first and need only dbContext. Prompts also need
        /// LanguageAndVoice from the application registered with ServiceStack, and a missing one
        /// throws before any prompt is built.
        /// </summary>
        public static void VerifyPromptsAndMusicFiles(IvrStateMachineConfiguration stateMachineConfiguration, Context dbContext)
        {
            VerifyNodesMusicFiles(stateMachineConfiguration, dbContext);

            var ivrApplication = EndpointHost.AppHost.TryResolve<Application>();

            if (ivrApplication == null)
            {
                throw new InvalidOperationException("Failed to resolve ivrApplication from ServiceStack");
            }

            LanguageAndVoice langVoice = ivrApplication.LanguageAndVoice;

            if (langVoice == null)
            {
                throw new ArgumentNullException("Unexpected null LanguageAndVoice");
            }

            VerifyNodesPrompts(stateMachineConfiguration, dbContext, langVoice);
        }
    }
}
