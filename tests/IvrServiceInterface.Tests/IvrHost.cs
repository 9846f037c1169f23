using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ivr.Common.Config;
using Ivr.DbServices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IvrServiceInterface.Tests
{
    /// <summary>
    /// Starts the DB context, the backup handler and the REST host with the calls and in the order
    /// Ivr's Application.Start uses, in a fresh working folder, on a free loopback port.
    /// </summary>
    public class IvrHost : RestClient, IDisposable
    {
        public readonly Context DbContext;
        public readonly RestServices RestServices;
        readonly BackupHandler backupHandler;

        public IvrHost()
        {
            // Ivr runs in its own folder (the prompts folder is taken beside the assemblies); the
            // data of an earlier run is removed first.
            var dir = Path.GetDirectoryName(new Uri(typeof(Context).Assembly.CodeBase).LocalPath);
            Environment.CurrentDirectory = dir;
            foreach (var old in new[] { "Db", "Prompt", "Music", "IvrBackup", "History" }.Concat(Directory.GetDirectories(dir, "*.IvrRestore*")))
                if (Directory.Exists(old))
                    Directory.Delete(old, true);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";

            // As Ivr's InitLanguageAndVoice: the installed language and voice become the defaults.
            using (var synthesizer = new Microsoft.Speech.Synthesis.SpeechSynthesizer())
            {
                var voice = synthesizer.GetInstalledVoices()[0].VoiceInfo;
                AppConfig.Instance.IvrGlobalConfig.SetDefaultLanguage(voice.Culture.Name);
                AppConfig.Instance.IvrGlobalConfig.SetDefaultVoiceName(voice.Name);
            }
            DbContext = new Context();
            backupHandler = new BackupHandler("IvrTests");
            backupHandler.Start();
            DbContext.Start();
            // Set last: starting the DB context reloads the configuration.
            AppConfig.Instance.SystemRestrictedConfig.listeningUrl = BaseUrl;
            RestServices = new RestServices();
            RestServices.Start();
        }

        /// <summary>A multipart/form-data body with the given fields and one file.</summary>
        public static (byte[] Body, string ContentType) Multipart(string fileName, byte[] file, params (string Name, string Value)[] fields)
        {
            var boundary = "----ivr" + Guid.NewGuid().ToString("N");
            var ms = new MemoryStream();
            void Write(string text) { var b = Encoding.UTF8.GetBytes(text); ms.Write(b, 0, b.Length); }
            foreach (var field in fields)
                Write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Name + "\"\r\n\r\n" + field.Value + "\r\n");
            Write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            ms.Write(file, 0, file.Length);
            Write("\r\n--" + boundary + "--\r\n");
            return (ms.ToArray(), "multipart/form-data; boundary=" + boundary);
        }

        public void Dispose()
        {
            RestServices.Stop();
            DbContext.Stop();
        }
    }

    [CollectionDefinition("ivr")]
    public class IvrCollection : ICollectionFixture<IvrHost> { }
}
