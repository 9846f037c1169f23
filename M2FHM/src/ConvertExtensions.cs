/*
 * Decides whether every attachment of a mail message has a file extension that may be converted. A
 * single shared instance reads the supported extensions once, from a semicolon-separated
 * configuration value. IsValid then compares each attachment's lowercased extension against that
 * list.
 */
using F2MHelper;
using System;
using System.Collections.Generic;

namespace M2FHM
{
    public class ConvertExtensions
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        protected static readonly ConvertExtensions _instance = new ConvertExtensions();

        protected List<string> _list;

        private ConvertExtensions()
        {
            Init();
        }

        public static ConvertExtensions Instance
        {
            get
            {
                return _instance;
            }
        }

        protected void Init()
        {
            _list = new List<string>();
            var val = Configurations.Instance.GetString(ConfigRequiredNames.SUPPORTED_EXTENSIONS);
            if (!String.IsNullOrEmpty(val))
            {
                // Empty pieces are dropped, then each piece is trimmed and lowercased, so "PDF;
                // tif;;" gives pdf and tif. An unset value leaves the list empty, and every
                // attachment is then rejected.
                var allex = val.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                foreach(var ex in allex)
                {
                    _list.Add(ex.Trim().ToLower());
                }
            }
        }

        public bool IsValid(hMailServer.Message msg)
        {
            try
            {
                // coount
                int count = msg.Attachments.Count;
                string name;
                string ext;
                hMailServer.Attachment attach;
                for (int i = 0; i < count; i++)
                {
                    attach = msg.Attachments[i];
                    name = attach.Filename;
                    ext = Utils.GetExtension(name).ToLower();
                    // Any attachment outside the list makes the whole message invalid. A message
                    // with no attachments passes, and an exception while reading attachments
                    // yields false.
                    if (!_list.Contains(ext))
                    {
                        logger.Warn("The attachment: {0} of the message: {1} is not supported to convert.", name, msg.ID);
                        return false;
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Error("Failed to check the message ID = {0} attacments extension. Error: {1}.", msg.ID, exc.Message);
                return false;
            }

            return true;
        }
    }
}
