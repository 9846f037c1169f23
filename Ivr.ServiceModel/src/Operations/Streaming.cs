/*
 * Holds an operand enum plus delegate types that fix the callback signatures for backup, restore,
 * licensing and service-name lookups.
 */
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.ServiceModel.Operations
{
    /// <summary>
    /// invalid is declared first and so has value 0, which means an unset EOperand defaults to
    /// invalid rather than to or.
    /// </summary>
    public enum EOperand
    {
        invalid,
        or,
        and
    }

    public delegate void BackupRestoreDelegate(string fileName);
    public delegate bool BackupRestoreRunningDelegate();
    public delegate GetBackupsAnswer GetBAckupsDelegate();
    public delegate string GetServiceNameDelegate();
    public delegate string HaspIdDelegate();
    public delegate bool InputStringReturnBoolDelegate(string key);
    public delegate GetLicenseInfoResponse LicenseInfoDelegate();
    public delegate SetLicenseResponse SetLicenseDelegate(SetLicense request);
    public delegate System.Threading.Tasks.Task RestartBackupTimerDelegate();
}
