using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace F2MHelper
{
    /// <summary>
    /// A list of ids kept in a text file, one id a line, under the service's json folder. The
    /// lists below tell the timers which ids are being e-mailed, cleaned or handled.
    /// </summary>
    public abstract class IdsArray : IListInstnceCleaner
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        protected readonly object _lock = new object();

        public string Folder
        {
            get { return FoldersBase.Global.Json; }
        }

        public string FilePath
        {
            get { return FoldersBase.GetFilePath(Folder, GetType().Name + AJson.EXTENSION); }
        }

        protected List<string> Load()
        {
            return File.Exists(FilePath) ? File.ReadAllLines(FilePath).Where(l => l.Length > 0).ToList() : new List<string>();
        }

        public void Add(object id)
        {
            lock (_lock)
            {
                var ids = Load();
                if (!ids.Contains(Convert.ToString(id)))
                {
                    ids.Add(Convert.ToString(id));
                    File.WriteAllLines(FilePath, ids);
                }
            }
        }

        public bool HasId(object id)
        {
            lock (_lock)
            {
                return Load().Contains(Convert.ToString(id));
            }
        }

        public void Delete(object id)
        {
            lock (_lock)
            {
                var ids = Load();
                if (ids.Remove(Convert.ToString(id)))
                    File.WriteAllLines(FilePath, ids);
            }
        }

        public IdsList Ids()
        {
            lock (_lock)
            {
                return new IdsList { Items = Load() };
            }
        }

        public void DeleteId(object id)
        {
            Delete(id);
        }

        public void AddToLict()
        {
            LictInstnceCleaner.Instance.Add(this);
        }
    }

    public class IdsList
    {
        public List<string> Items { get; set; }
    }

    /// <summary>Ids whose e-mail is queued.</summary>
    public class EmailArray : IdsArray
    {
        public static readonly EmailArray Instance = new EmailArray();
        private EmailArray() { AddToLict(); }
    }

    /// <summary>Ids whose files and resources wait to be cleaned.</summary>
    public class CleanArray : IdsArray
    {
        public static readonly CleanArray Instance = new CleanArray();
        private CleanArray() { AddToLict(); }
    }

    /// <summary>Received faxes whose XML is ready and being handled.</summary>
    public class FaxInXmlReadyArray : IdsArray
    {
        public static readonly FaxInXmlReadyArray Instance = new FaxInXmlReadyArray();
        private FaxInXmlReadyArray() { AddToLict(); }
    }
}
