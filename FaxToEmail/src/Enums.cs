/*
 * Declares Enums as a subclass of DllEnums, adding only a class logger.
 */
using F2MHelper;
using NLog;

namespace Fax_To_Email
{
    public class Enums : DllEnums
    {
        #region Logging

        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion
	}
}
