using System.Management;

namespace fax_att_setup
{
    /// <summary>
    /// Changes the account that an installed Windows service logs on as.
    /// </summary>
    public static class ServiceInstaller
    {
        public static bool changeServiceLogon(string serviceName, string login, string password)
        {
            try
            {
                using (ManagementObject service = new ManagementObject(string.Format("Win32_Service.Name='{0}'", serviceName)))
                {
                    // Win32_Service.Change: only StartName and StartPassword are given, the rest stays.
                    object[] args = { null, null, null, null, null, null, login, password };
                    uint result = (uint)service.InvokeMethod("Change", args);
                    myUtils.write_log(string.Format("changeServiceLogon {0} {1} result {2}\n", serviceName, login, result));
                    return result == 0;
                }
            }
            catch (System.Exception e)
            {
                myUtils.write_log(string.Format("changeServiceLogon {0} failed : {1}\n", serviceName, e.Message));
                return false;
            }
        }
    }
}
