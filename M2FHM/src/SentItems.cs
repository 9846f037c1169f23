/*
 * Singleton accessor for the sent table, holding rows per message id and fax number. Append copies
 * the message's faxes row into a new sent row carrying the number, error and call details. If that
 * faxes row is missing, it uses a row rebuilt from the hMailServer message instead. When a sent
 * row already exists for that id and number, Append updates its error rather than inserting.
 */
using hMailServer;
using F2MHelper;

namespace M2FHM
{
    public class SentItems : DbItemsBase
    {
        #region .ctor

        private static readonly SentItems _instance = new SentItems();
        private SentItems()
        {
            Init(Tablles.sent);
        }

        public static SentItems Instance
        {
            get { return _instance; }
        }
        #endregion

        public bool Append(long id, BaseXml bxml, ErrorItem item)
        {
            // With no XML the number is empty, which skips the lookup below and always inserts a
            // new row.
            string number = bxml != null ? bxml.Number : "";

            FaxDbRow fxOrig = FaxItems.Instance.GetFirstRow(id);
            if (null == fxOrig)
            {
                logger.Warn("Failed to get row from DB!!!!!!!. Try create.");
                Message msg = HMailServer.Instance.GetMessage(id);
                if (null == msg)
                {
                    // Neither a faxes row nor a mail message exists, so nothing is written.
                    return false;
                }
                fxOrig = new FaxDbRow(msg);
            }

            FaxDbRow fx = null;
            if (!string.IsNullOrEmpty(number))
            {
                fx = Instance.GetFirstRow(id, number);
            }

            bool ret = false;
            if (null == fx)
            {
                fx = fxOrig.Clone();

                // The id is cleared so the copy does not carry the faxes row's id.
                fx.id.CellValue = 0;
                fx.number.CellValue = number;

                fx.SetError(item);

                if (bxml != null)
                {
                    // Call details come from the XML only when it is present; otherwise they keep
                    // the cloned values.
                    fx.callednum.CellValue = bxml.GetString(Columns.CALLED_NUM);
                    fx.callingnum.CellValue = bxml.GetString(Columns.CALLING_NUM);
                    fx.localid.CellValue = bxml.GetString(Columns.LOCAL_ID);
                    fx.destinationip.CellValue = bxml.GetString(Columns.DESTINATION_IP);

                    fx.SetError(item);
                }

                ret = Instance.Insert(fx);
            }
            else
            {
                FaxDbRow orig = fx.Clone();
                fx.SetError(item);
                ret = Update(fx);
                if (ret)
                {
                    fx.SetError(item);
                }
            }

            if (ret)
            {
                logger.Info("Succeeded to append row to sent DB table. Id = {0}, number = {1}", id, number);
            }
            else
            {
                logger.Warn("Failed to append row to sent DB table. Id = {0}, number = {1}", id, number);
            }
            return ret;
        }
    }
}
