/*
 * Singleton that binds Folder to the converter's original-files folder. Its Handle does nothing
 * and reports success, so a pass leaves that folder untouched while the path stays available
 * through Instance.
 */
using F2MHelper;
using HtmlAgilityPack;
using System;

namespace M2FHM
{
    public class ConverterOrigFolder : SourceBase
    {
        private ConverterOrigFolder()
        {
            Init();            
        }
        public static ConverterOrigFolder Instance
        {
            get { return _instance; }
        }

        private static readonly ConverterOrigFolder _instance = new ConverterOrigFolder();

        protected override void Init()
        {
            Folder = Converter.Instance.FolderOrig;
        }

        protected override bool Handle(hMailServer.Message _msg)
        {
            return true;
        }
    }
}
