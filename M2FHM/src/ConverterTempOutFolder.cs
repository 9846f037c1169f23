/*
 * Singleton that binds Folder to the converter's temporary output folder, the same path
 * ConverterInFolder scans. Its Handle does nothing and returns true, so files in that folder are
 * handled through ConverterInFolder.
 */
using F2MHelper;
using System;

namespace M2FHM
{
    public class ConverterTempOutFolder : SourceBase
    {
  
        protected string mail_folder;
        private ConverterTempOutFolder()
        {
            Init();            
        }
        public static ConverterTempOutFolder Instance
        {
            get { return _instance; }
        }

        private static readonly ConverterTempOutFolder _instance = new ConverterTempOutFolder();

        protected override void Init()
        {
            Folder = Converter.Instance.FolderOutTemp;
        }

        protected override bool Handle(hMailServer.Message _msg)
        {
            return true;
        }
      
    }
}
