/*
 * Delegate type for the timer handler list that SmtpRecovery.HandleTimerElapsed invokes.
 */
namespace Fax_To_Email
{
    public delegate void SmtpRecoveryTimerHandler(object o, F2MHelper.SSimpleTimerEventArgs e);
}
