/*
 * Makes debug copies, switched on by a marker file debug.txt in C:/temp/fax/. When the marker
 * exists, CopyHTML and CopyImage save content or files into that folder under timestamped names
 * from BuildFileName; otherwise they return without doing anything. The single instance is created
 * eagerly and checks for the marker once.
 */
using System;
using System.IO;

namespace F2MHelpers 
{
    public class TestDebug
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
       
        protected const string _folder = @"C:/temp/fax/";
        protected const string _filename = @"debug.txt";

        /// <summary>
        /// Set only in the constructor, so creating or removing debug.txt while the process runs
        /// does not change IsTest.
        /// </summary>
        protected bool _exist;

        public string Folder{ get; protected set;}
        public string Filepath{ get; protected set;}

        private static readonly TestDebug _instance = new TestDebug();
        public static TestDebug Instance { get { return _instance; } }

        private TestDebug()
        {
            Folder = _folder;
            Filepath = F2MHelper.FoldersBase.GetFilePath(_folder, _filename);
            _exist = File.Exists(Filepath);
        }

        public bool IsTest()
        {
            return _exist;
        }

        /// <summary>
        /// Requires test mode plus a non-empty path to an existing file; this is what makes
        /// CopyImage skip missing sources.
        /// </summary>
        public bool IsTest(string filepath)
        {
            return Instance.IsTest() &&
                !string.IsNullOrEmpty(filepath) && File.Exists(filepath);
        }

        public static bool isTestState()
        {
            return Instance.IsTest();
        }

        public static bool isTestState(string filepath)
        {
            return Instance.IsTest(filepath);
        }

        /// <summary>
        /// file_cp supplies only the file name; content is written through
        /// FoldersBase.WriteAllText, which defaults to UTF-8.
        /// </summary>
        public static void CopyHTML(string file_cp, string content)
        {
            if (!isTestState()) return;

            var name =BuildFileName(file_cp, "");
            F2MHelper.FoldersBase.WriteAllText(Instance.Folder, name, content);
        }

        public static void CopyImage(string filepath, string comment)
        {
            if (!isTestState(filepath)) return;
                       
            var dest = F2MHelper.FoldersBase.GetFilePath(Instance.Folder, BuildFileName(filepath, comment));
            logger.Info("DEBUG TESTER started. Copy file: {0} , to :  {1}", filepath, dest);
            F2MHelper.Utils.Copy(filepath, dest);
        }

        /// <summary>
        /// The name is the timestamp in yyyy_MM_dd___HH_mm_ss.fff form, six underscores, the
        /// comment plus six underscores when a comment is given, then the file name part of
        /// filepath. For example, comment "raw" and "C:\in\a.tif" give
        /// "&lt;timestamp&gt;______raw______a.tif".
        /// </summary>
        public static string BuildFileName(string filepath, string comment)
        {
            var comm =  string.IsNullOrEmpty(comment) ? "" : comment + "______";
            return DateTime.Now.ToString("yyyy_MM_dd___HH_mm_ss.fff") + "______" + comm + F2MHelper.FoldersBase.GetFileName(filepath);
        }
    }

}
