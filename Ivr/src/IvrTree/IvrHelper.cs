/*
 * Builds, merges and splits IVR configuration dictionaries, and turns a prompt configuration into
 * a speech PromptBuilder. The global defaults come from reading each configurable property of the
 * application's IVR global config by reflection. MergeConfiguration then fills a stronger
 * dictionary from a weaker one without overriding anything. GetPrompts and GetDynamicConfig select
 * entries by metadata or by expandable content, and their AndRemove variants also strip those
 * entries from the source. A prompt list mixes DB prompt names with entries tagged as direct text
 * or direct file; BuildPrompt resolves each entry to audio or SSML text and fills session
 * variables into the text with XML-escaped values.
 */
using Ivr.AsyncSpeech;
using Ivr.Common.Config;
using Ivr.Common.IvrConfig;
using Ivr.DbServices;
using Ivr.Helpers;
using Microsoft.Speech.Synthesis;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Ivr.IvrTree
{
    internal static class IvrHelper
    {
        /// <summary>
        /// Marker prefixes that tag a prompt-list entry as inline text or as a file path instead of
        /// a DB prompt name. The Create methods prepend them, and the Get methods test for them and
        /// strip them.
        /// </summary>
        const string s_directTextPromptPrefix = ":direct-text:";
        const string s_directFilePromptPrefix = ":direct-file:";
        
        /// <summary>
        /// Returns one entry per configurable property of the current global config, keyed by
        /// property name, with each value wrapped by ConfigValueObjectHelper.Create.
        /// </summary>
        public static Dictionary<string, ConfigValueObject> GetGlobalIvrConfigValues()
        {
            var globalConfig = AppConfig.Instance.IvrGlobalConfig;
            var properties = globalConfig.GetConfigurablePropeties();
            // The property count only sets the initial capacity; the properties are then
            // enumerated again by the loop.
            var config = new Dictionary<string, ConfigValueObject>(properties.Count());
            foreach (var property in properties)
            {
                var data = ConfigValueObjectHelper.Create(property.GetValue(globalConfig, null));
                config.Add(property.Name, data);
            }

            return config;
        }

        /// <summary>
        /// Adds to strongConfig, in place, each key of weakConfig that strongConfig lacks; keys
        /// already present keep the strong value and are only logged. For example, weak {A:1, B:2}
        /// merged into strong {B:3} leaves strong as {A:1, B:3}.
        /// </summary>
        public static void MergeConfiguration(Dictionary<string, ConfigValueObject> weakConfig,
                                              Dictionary<string, ConfigValueObject> strongConfig)
        {
            foreach (KeyValuePair<string, ConfigValueObject> kvp in weakConfig)
            {
                if (strongConfig.ContainsKey(kvp.Key))
                {
                    log.Debug("Configuration key '{0}' already exists. Not overriding", kvp.Key);
                }
                else
                {
                    strongConfig.Add(kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Collects into a new dictionary the entries whose metadata marks them as prompts. A key
        /// with no metadata entry is logged as a warning and left out, and the source dictionary is
        /// not changed.
        /// </summary>
        public static Dictionary<string, ConfigValueObject> GetPrompts(Dictionary<string, ConfigValueObject> config)
        {
            var prompts = new Dictionary<string, ConfigValueObject>();
            foreach (var kvp in config)
            {
                IvrConfigValueMetadata meta;
                if (IvrConfigMetadata.ConfigValueMetadata.TryGetValue(kvp.Key, out meta))
                {
                    if (meta.IsPrompt)
                    {
                        prompts.Add(kvp.Key, kvp.Value);
                    }
                }
                else
                {
                    log.Warn("'{0}' configuration key not found in metadata", kvp.Key);
                }
            }

            return prompts;
        }

        public static Dictionary<string, ConfigValueObject> GetAndRemovePrompts(Dictionary<string, ConfigValueObject> config)
        {
            var prompts = GetPrompts(config);
            // The loop runs over the keys of the separate prompts dictionary, so removing the same
            // keys from config during the loop is allowed.
            foreach (var promptKey in prompts.Keys)
            {
                config.Remove(promptKey);
            }

            return prompts;
        }
        
        /// <summary>
        /// Selects entries whose value ConfigValueHelper.ShouldTryExpand reports as worth
        /// expanding, so that they can be resolved later against session variables.
        /// </summary>
        public static Dictionary<string, ConfigValueObject> GetDynamicConfig(Dictionary<string, ConfigValueObject> config)
        {
            var dynamicConfig = new Dictionary<string, ConfigValueObject>();
            foreach (var kvp in config)
            {
                if (ConfigValueHelper.ShouldTryExpand(kvp.Value))
                {
                    dynamicConfig.Add(kvp.Key, kvp.Value);
                }
            }

            return dynamicConfig;
        }

        public static Dictionary<string, ConfigValueObject> GetAndRemoveDynamicConfig(Dictionary<string, ConfigValueObject> config)
        {
            var dynamicConfig = GetDynamicConfig(config);
            // As in GetAndRemovePrompts, the loop enumerates the new dictionary while removing
            // from config.
            foreach (var key in dynamicConfig.Keys)
            {
                config.Remove(key);
            }

            return dynamicConfig;
        }
        
        /// <summary>
        /// For example, "Hello" becomes ":direct-text:Hello", and GetDirectTextPrompt turns that
        /// back into "Hello".
        /// </summary>
        public static string CreateDirectTextPrompt(string text)
        {
            return s_directTextPromptPrefix + text;
        }

        public static string CreateDirectFilePromptName(string fullPath)
        {
            return s_directFilePromptPrefix + fullPath;
        }

        /// <summary>
        /// Expands a config value like ConfigValueHelper.Expand, but leaves the direct text entries
        /// of a list as they are: BuildPrompt expands them with escaped values.
        /// </summary>
        public static ConfigValueObject ExpandKeepingDirectText(ConfigValueObject config, Dictionary<string, string> sessionVars)
        {
            if (config.ValueType != ConfigValueTypes.StringList)
            {
                return ConfigValueHelper.Expand(config, sessionVars);
            }

            // Each list entry is handled on its own. Entries with the direct-text prefix are kept
            // raw so that BuildPrompt can later expand them with XML-escaped values; all other
            // entries are expanded now.
            return ConfigValueObjectHelper.Create(config.StringList.Select(s => GetDirectTextPrompt(s) != null ? s : VarExpander.Expand(s, sessionVars)).ToList());
        }

        /// <summary>
        /// Returns null for null input or input without the prefix. A bare prefix returns an empty
        /// string, not null, so callers must test against null rather than emptiness.
        /// </summary>
        public static string GetDirectTextPrompt(string text)
        {
            if (text == null || !text.StartsWith(s_directTextPromptPrefix))
            {
                return null;
            }

            return text.Substring(s_directTextPromptPrefix.Length);
        }

        /// <summary>
        /// Works the same way as GetDirectTextPrompt, but for the direct-file prefix.
        /// </summary>
        public static string GetDirectFilePromptPath(string promptName)
        {
            if (promptName == null || !promptName.StartsWith(s_directFilePromptPrefix))
            {
                return null;
            }

            return promptName.Substring(s_directFilePromptPrefix.Length);
        }

        /// <summary>
        /// Appends the list entries to one PromptBuilder in list order. It throws ArgumentException
        /// for a non-list or empty value, an empty language, a failed DB lookup or an unknown
        /// prompt type, and ArgumentNullException for a null config.
        /// </summary>
        public static PromptBuilder BuildPrompt(string configValueName, ConfigValueObject promptConfig,
                                                Context dbContext, string language, CultureInfo culture,
                                                Dictionary<string, string> sessionVars)
        {
            if (promptConfig == null)
            {
                throw new ArgumentNullException("promptConfig");
            }

            if (promptConfig.ValueType != ConfigValueTypes.StringList || promptConfig.StringList == null || promptConfig.StringList.Count == 0)
            {
                throw new ArgumentException(String.Format("Illegal/empty prompt for key: '{0}'", configValueName));
            }

            // The language may itself hold session variables, so it is expanded before the
            // emptiness check; a variable that expands to empty is rejected there.
            if (VarExpander.ShouldTryExpand(language))
            {
                language = VarExpander.Expand(language, sessionVars);
            }

            if (String.IsNullOrEmpty(language))
            {
                throw new ArgumentException("null/empty language");
            }

            PromptBuilder prompts = new PromptBuilder();
            // For example, name "Greeting", language "en-US" and entries [":direct-text:Hi",
            // "Welcome"] give the Id "Greeting(en-US)/{direct-text}/Welcome".
            var id = new StringBuilder(String.Format("{0}({1})", configValueName, language));
            foreach (string promptName in promptConfig.StringList)
            {
                PromptResponse userPrompt;

                string text = GetDirectTextPrompt(promptName);
                if (text != null)
                {
                    userPrompt = new PromptResponse { PathOrText = text, Type = Ivr.ServiceModel.Types.PType.Text};
                    id.Append("/{direct-text}");
                }
                else
                {
                    string path = GetDirectFilePromptPath(promptName);
                    if (path != null)
                    {
                        userPrompt = new PromptResponse { PathOrText = path, Type = Ivr.ServiceModel.Types.PType.File };
                        id.Append("/{direct-file}");
                    }
                    else
                    {
                        try
                        {
                            userPrompt = dbContext.GetPrompt(promptName, language);
                            id.Append('/');
                            id.Append(promptName);
                        }
                        catch (Exception e)
                        {
                            // A DB failure is wrapped with the prompt name and language, and the
                            // original exception is kept as the inner exception.
                            throw new ArgumentException(String.Format("Error getting DB prompt data for prompt name: '{0}', language: '{1}'", promptName, language), e);
                        }
                    }
                }

                if (userPrompt.Type == Ivr.ServiceModel.Types.PType.File)
                {
                    string warningText = String.Format("Prompt {0} is not found or cannot be played.", promptName);
                    // new Uri requires PathOrText to be an absolute URI or a rooted path; a
                    // relative path makes it throw. The warning text is passed as the alternate
                    // text for the audio.
                    prompts.AppendAudio(new Uri(userPrompt.PathOrText), warningText);
                }
                else if (userPrompt.Type == Ivr.ServiceModel.Types.PType.Text)
                {
                    // A culture is required only when a text part is present, so a prompt made
                    // only of files accepts a null culture.
                    if (culture == null)
                    {
                        throw new ArgumentNullException("culture cannot be null for a text prompt");
                    }

                    prompts.Culture = culture;

                    // Expand variables in text data
                    string promptText = userPrompt.PathOrText;
                    if (VarExpander.ShouldTryExpand(promptText))
                    {
                        // Values are XML-escaped because the text is appended as SSML markup;
                        // without this, a value such as "A & B" would break the markup. The source
                        // comparer is kept so that key lookups keep the same case rules.
                        promptText = VarExpander.Expand(promptText, sessionVars == null ? null :
                            sessionVars.ToDictionary(kv => kv.Key, kv => System.Security.SecurityElement.Escape(kv.Value), sessionVars.Comparer));
                    }

                    prompts.AppendSsmlMarkup(promptText);
                }
                else
                {
                    throw new ArgumentException("Invalid prompt type: " + userPrompt.Type.ToString());
                }
            }

            // The Id built from the configuration name, the language and each entry identifies the
            // combined prompt.
            prompts.Id = id.ToString();
            return prompts;
        }

        static readonly Logger log = LogManager.GetCurrentClassLogger();
    }
    
}
