/*
 * Singleton that binds Folder to the converter's temporary input folder, the same path
 * ConverterInFolder moves directories into. Its Handle does nothing and returns true, while
 * ConverterOutFolder asks it whether an id is still being converted.
 */
using F2MHelper;
using System;

namespace M2FHM
{
    public class ConverterTempInFolder : SourceBase
    {       
        protected string mail_folder;
        private ConverterTempInFolder()
        {
            Init();            
        }
        public static ConverterTempInFolder Instance
        {
            get { return _instance; }
        }

        private static readonly ConverterTempInFolder _instance = new ConverterTempInFolder();

        protected override void Init()
        {
            Folder = Converter.Instance.FolderInTemp;
        }

        protected override bool Handle(hMailServer.Message _msg)
        {
            return true;
        }
 
    }
}
