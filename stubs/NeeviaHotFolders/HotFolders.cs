// Plain stand-in for the Neevia document converter program (its hot folders), which can't be had here.
// On start it registers itself the way the converter's installer does (the uninstall registry key with
// InstallLocation, configs/inputFolders.cfg and one .cfg per hot folder), then polls two hot folders:
//  1. IN: an e-mail (.eml) becomes the folder OUT_TEMP\NAME.files holding body.txt and its attachments;
//     another document (the cover page) becomes OUT_TEMP\NAME.tif.
//  2. IN_TEMP: each file of a folder becomes a TIFF in OUT\FOLDER, a single file a TIFF in OUT.
// Each result is written in a work folder and moved out whole, so no half-written file is seen.
// Pages are made by the docConverter stand-in (images, plain text); HTML is converted as its text.
// A document it can't convert goes to ERROR (inside a folder named as its source folder).
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using MimeKit;

namespace NeeviaHotFolders
{
    public static class Program
    {
        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Neevia Document Converter Pro_is1";

        /// <summary>NeeviaHotFolders.exe [--root FOLDER]: installs, then converts until stopped.</summary>
        public static int Main(string[] args)
        {
            string root = "/tmp/F2MAdmin/Neevia";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--root") root = args[i + 1];
            }
            var converter = new HotFolders(Path.GetFullPath(root));
            converter.Install();
            Console.WriteLine("Converter hot folders under {0}", converter.Root);
            while (true)
            {
                converter.Pass();
                Thread.Sleep(1000);
            }
        }
    }

    public class HotFolders
    {
        readonly Neevia.docConverterClass converter = new Neevia.docConverterClass();

        public HotFolders(string root)
        {
            Root = root;
            converter.setParameter("DocumentOutputFormat", "TIF");
        }

        public string Root { get; private set; }
        public string In { get { return Path.Combine(Root, "I"); } }
        public string OutTemp { get { return Path.Combine(Root, "OT"); } }
        public string InTemp { get { return Path.Combine(Root, "IT"); } }
        public string Out { get { return Path.Combine(Root, "O"); } }
        public string Error { get { return Path.Combine(Root, "ERR"); } }
        public string Orig { get { return Path.Combine(Root, "ORIG"); } }
        string Work { get { return Path.Combine(Root, "work"); } }

        /// <summary>The folders, the two hot folder configurations and the registry entry.</summary>
        public void Install()
        {
            foreach (var dir in new[] { In, OutTemp, InTemp, Out, Error, Orig, Work, Path.Combine(Root, "configs") })
                Directory.CreateDirectory(dir);
            new XElement("inputFolders", new XElement("FOLDER", new XAttribute("ID", "1")), new XElement("FOLDER", new XAttribute("ID", "2")))
                .Save(Path.Combine(Root, "configs", "inputFolders.cfg"));
            WriteConfig("1", In, OutTemp);
            WriteConfig("2", InTemp, Out);
            using (var key = Registry.LocalMachine.CreateSubKey(Program.UninstallKey))
                key.SetValue("InstallLocation", Root);
        }

        void WriteConfig(string id, string inFolder, string outFolder)
        {
            new XElement("configs", new XElement("folderConfiguration", new XElement("CONFIG",
                new XAttribute("inFolder", inFolder), new XAttribute("outFolder", outFolder),
                new XAttribute("errorFolder", Error), new XAttribute("origFolder", Orig))))
                .Save(Path.Combine(Root, "configs", id + ".cfg"));
        }

        /// <summary>One pass over both hot folders.</summary>
        public void Pass()
        {
            foreach (var file in Ready(Directory.GetFiles(In)))
            {
                if (file.EndsWith(".eml", StringComparison.OrdinalIgnoreCase)) ExtractEmail(file);
                else ConvertOne(file, OutTemp, Error);
                Done(file);
            }
            foreach (var dir in Directory.GetDirectories(InTemp))
            {
                // A folder is copied in file by file, and copied files keep their old times: it waits
                // until nothing was added to it for a second.
                if ((DateTime.Now - Directory.GetLastWriteTime(dir)).TotalSeconds < 1 || Directory.GetFiles(dir).Any(f => !IsReady(f))) continue;
                string name = Path.GetFileName(dir);
                string work = Path.Combine(Work, name);
                Directory.CreateDirectory(work);
                foreach (var file in Directory.GetFiles(dir))
                    ConvertOne(file, work, Path.Combine(Error, name));
                Directory.Move(work, Path.Combine(Out, name));
                Directory.Delete(dir, true);
            }
            foreach (var file in Ready(Directory.GetFiles(InTemp)))
            {
                ConvertOne(file, Out, Error);
                Done(file);
            }
        }

        /// <summary>The body as body.txt and each attachment under its own name, in OUT_TEMP\NAME.files.</summary>
        void ExtractEmail(string file)
        {
            string name = Path.GetFileName(file) + ".files";
            string work = Path.Combine(Work, name);
            Directory.CreateDirectory(work);
            var message = MimeMessage.Load(file);
            string body = message.TextBody ?? HtmlText(message.HtmlBody);
            File.WriteAllText(Path.Combine(work, "body.txt"), body ?? "");
            foreach (var part in message.Attachments.OfType<MimePart>())
                using (var stream = File.Create(Path.Combine(work, Path.GetFileName(part.FileName ?? "attachment"))))
                    part.Content.DecodeTo(stream);
            Directory.Move(work, Path.Combine(OutTemp, name));
        }

        /// <summary>Converts one document in the work folder and moves the finished NAME.tif into the folder, or moves it to the error folder.</summary>
        void ConvertOne(string file, string outFolder, string errorFolder)
        {
            string tif = Path.GetFileNameWithoutExtension(file) + ".tif";
            string source = file;
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".htm" || ext == ".html")
            {
                source = Path.Combine(Work, Path.GetFileNameWithoutExtension(file) + ".txt");
                File.WriteAllText(source, HtmlText(File.ReadAllText(file)));
            }
            int result;
            try { result = converter.convertFile(source, Work, 60); }
            catch (Exception ex) { result = 1; Console.WriteLine("Failed: {0}: {1}", file, ex.Message); }
            if (source != file) File.Delete(source);
            if (result == 0)
            {
                File.Delete(Path.Combine(outFolder, tif));
                File.Move(Path.Combine(Work, tif), Path.Combine(outFolder, tif));
            }
            else
            {
                Directory.CreateDirectory(errorFolder);
                File.Copy(file, Path.Combine(errorFolder, Path.GetFileName(file)), true);
                Console.WriteLine("Refused: {0}", file);
            }
        }

        void Done(string file)
        {
            File.Copy(file, Path.Combine(Orig, Path.GetFileName(file)), true);
            File.Delete(file);
        }

        static string HtmlText(string html)
        {
            if (string.IsNullOrEmpty(html)) return null;
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html);
            var lines = System.Net.WebUtility.HtmlDecode(doc.DocumentNode.InnerText)
                .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            return string.Join(Environment.NewLine, lines);
        }

        static string[] Ready(string[] files)
        {
            return files.Where(IsReady).ToArray();
        }

        /// <summary>Written more than a second ago and not open for writing.</summary>
        static bool IsReady(string file)
        {
            if ((DateTime.Now - File.GetLastWriteTime(file)).TotalSeconds < 1) return false;
            try { using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) return true; }
            catch (IOException) { return false; }
        }
    }
}
