/*
 * Tests AppConfig.Instance and IvrConfigMetadata against the test process's own exe configuration
 * file; the save test rewrites that file and restores it in finally, then reloads with Refresh so
 * later tests see the defaults again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Ivr.Common.Config;
using Ivr.Common.IvrConfig;
using Xunit;

namespace IvrCommon.Tests
{
    public class IvrConfigTests
    {
        [Fact]
        public void SectionsLoadWithDefaultsAndSaveBack()
        {
            var config = AppConfig.Instance;
            Assert.Equal("http://localhost:8888/", config.SystemRestrictedConfig.listeningUrl);
            Assert.Equal(3, config.SystemConfig.numOfBackupsSave);
            Assert.Equal(5000, config.IvrGlobalConfig.InterToneTimeout);
            Assert.Equal(new List<string> { "SilencePrompt" }, config.IvrGlobalConfig.SilencePrompt);
            Assert.Equal("ivr", config.MongoDBConfig.databaseName);
            // A value of 0 is rejected by the setter with ConfigurationErrorsException.
            Assert.Throws<ConfigurationErrorsException>(() => config.SystemConfig.numOfBackupsSave = 0);

            // OpenExeConfiguration with ConfigurationUserLevel.None gives the application
            // configuration file of the running process, which Save writes to.
            var file = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            var original = File.ReadAllText(file);
            try
            {
                config.IvrGlobalConfig.SilencePrompt = new List<string> { "Hello, caller", "Again" };
                config.SystemConfig.SetSingleSystemConfigData("numOfBackupsSave", "7");
                config.Save();

                // The list must come back as exactly two items, so the comma inside "Hello,
                // caller" must not split it.
                Assert.Equal(new List<string> { "Hello, caller", "Again" }, AppConfig.Instance.IvrGlobalConfig.SilencePrompt);
                Assert.Equal(7, AppConfig.Instance.SystemConfig.numOfBackupsSave);
                Assert.Contains("numOfBackupsSave=\"7\"", File.ReadAllText(file));
            }
            finally
            {
                File.WriteAllText(file, original);
                // Refresh rereads the restored file so AppConfig.Instance holds the original
                // values again.
                AppConfig.Instance.Refresh();
            }
        }

        [Fact]
        public void MetadataVerifiesAndPrints()
        {
            // The defaults are set before Verify, and the printed dump must show en-US as a
            // SystemValue.
            AppConfig.Instance.IvrGlobalConfig.SetDefaultLanguage("en-US");
            AppConfig.Instance.IvrGlobalConfig.SetDefaultVoiceName("Voice");
            IvrConfigMetadata.Verify();

            var output = new StringWriter();
            var stdout = Console.Out;
            // PrintDump writes to Console.Out, so output goes to a StringWriter, and the finally
            // restores the console even if a dump throws.
            Console.SetOut(output);
            try
            {
                ServiceStack.Text.TypeSerializer.PrintDump(IvrConfigMetadata.ActionMetadata);
                ServiceStack.Text.TypeSerializer.PrintDump(IvrConfigMetadata.ConfigValueMetadata);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            var text = output.ToString();
            Assert.Contains("FriendlyName: Answer", text);
            Assert.Contains("SystemValue: 5000", text);
            Assert.Contains("SystemValue: en-US", text);
        }
    }
}
