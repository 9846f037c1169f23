/*
 * Delegate type for the folder handler list that SmtpRecovery.RaiseFolderHandled invokes.
 */
namespace Fax_To_Email
{
    public delegate void SmtpRecoveryFolderHandler(object o, F2MHelper.SSimpleTimerEventArgs e);
}
