/*
 * Singleton database accessor whose base is initialised with the deleted table; FaxManager returns
 * it for Tablles.deleted.
 */
using hMailServer;
using F2MHelper;

namespace M2FHM
{
    class DeletedItems : DbItemsBase
    {
        private static readonly DeletedItems _instance = new DeletedItems();
        private DeletedItems()
        {
            Init(Tablles.deleted);
        }

        public static DeletedItems Instance
        {
            get { return _instance; }
        }
    }
}
