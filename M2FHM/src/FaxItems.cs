/*
 * Singleton database accessor bound to the faxes table; FaxManager returns it for any Tablles
 * value other than deleted and sent.
 */
using hMailServer;
using NLog;

namespace M2FHM
{
    public class FaxItems : DbItemsBase
    {
        private static readonly FaxItems _instance = new FaxItems();

        #region .ctor

        private FaxItems()
        {
            Init(Tablles.faxes);
        }

        public static FaxItems Instance
        {
            get { return _instance; }
        }
        #endregion
    }
}
