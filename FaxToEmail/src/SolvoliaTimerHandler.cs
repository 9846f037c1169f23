/*
 * Declares a delegate type taking a sender object and SSimpleTimerEventArgs.
 */
namespace Fax_To_Email
{
    public delegate void SolvoliaTimerHandler(object o, F2MHelper.SSimpleTimerEventArgs e);
}
