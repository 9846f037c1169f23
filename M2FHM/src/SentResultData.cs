/*
 * Holds the send outcome for one fax number of a message. ReadyFolders builds its sent and failed
 * lists from these and passes them to the result e-mail. The properties can only be set by this
 * constructor or by subclasses.
 */
using F2MHelper;

namespace M2FHM
{
	public class SentResultData
	{
		#region ================================= PUBLIC PROPERTIES =================================
		public bool Result        { get; protected set; }
		public string Number      { get; protected set; }
		public long ID            { get; protected set; }
		public string RemoteID    { get; protected set; }
		public ErrorItem Error { get; protected set; }
		#endregion ================================= PUBLIC PROPERTIES  =================================
		// ================================= Constructors  =================================
		#region ================================= Constructors  =================================
		public SentResultData(long id, string number, string remoteid, ErrorItem err)
		{
			ID       = id;
			Number   = number;
			RemoteID = remoteid;
			Error = err;
			// Result is true exactly when the error code equals the OK code. A null err throws
			// here.
			Result   = err.Error == Errors.Instance.ErrorOk.Error;
		}
		#endregion ================================= Constructors  =================================
	}
}
