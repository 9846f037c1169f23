/*
 * Loads and saves XML files through one shared instance whose single lock serializes every read
 * and write done through this class. Neither method throws on failure: Read returns null and Write
 * returns false.
 */
using System;
using System.IO;
using System.Xml.Linq;
using NLog;

namespace F2MHelper
{
    public class HandleXDocument
    {
        private static readonly HandleXDocument _instance = new HandleXDocument();
        protected object _lockObject = new object();

        protected static Logger logger = LogManager.GetCurrentClassLogger();

        private HandleXDocument()
        {
        }

        public static HandleXDocument Instance
        {
            get { return _instance; }
        }

        public XDocument Read(string xmlFileUrl)
        {
            // A null, empty or missing path returns null before the lock is taken. For a null path
            // the log shows " NULL".
            if (string.IsNullOrEmpty(xmlFileUrl) || !File.Exists(xmlFileUrl))
            {
                logger.Info("Try to read from file that not exists: {0}.", xmlFileUrl == null ? " NULL" : xmlFileUrl);
                return null;
            }

            XDocument document;
            lock (_lockObject)
            {
                try
                {
                    document = XDocument.Load(xmlFileUrl);
                    logger.Trace("Xml successfully loaded: {0}.", xmlFileUrl);

                    return document;
                }
                catch (Exception e)
                {
                    // Parse and IO errors are logged and fall through to the null return after the
                    // lock is released.
                    logger.Error("Failed to read xml document from XML file: '{0}'. Error: {1}.", xmlFileUrl,
                        e.Message);
                }
            }
            return null;
        }

        public bool Write(XDocument xml, string xmlFileUrl)
        {
            // A null document or an empty path returns false without touching the disk.
            if (xml == null || string.IsNullOrEmpty(xmlFileUrl))
            {
                logger.Info("Try to write to file that has EMPTY FILE PATH = {0} OR XML DATA = {1} NULL.",
                    xmlFileUrl == null ? "NULL" : xmlFileUrl, xml == null ? "" : "NOT");
                return false;
            }

            lock (_lockObject)
            {
                try
                {
                    // Save overwrites any existing file at that path.
                    xml.Save(xmlFileUrl);
                    logger.Trace("Xml successfully saved: {0}.", xmlFileUrl);
                    return true;
                }
                catch (Exception e)
                {
                    logger.Error("Failed to write to XML file: '{0}'. Error: {1}.", xmlFileUrl, e.Message);
                }
            }
            return false;
        }
    }
}
