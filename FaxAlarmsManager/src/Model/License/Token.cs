/*
 * Plain data holders for license content: a Token with two time strings, a version, an int
 * downgradeTO and a list of device Fingerprint entries, each wrapping one string, plus
 * LicenseDetails with two integer counts.
 */
using System.Collections.Generic;

namespace FaxAlarmsManager.Model.License
{
    public class Token
    {
        public Token()
        {
            // The device list starts empty so entries can be added without a null check.
            device = new List<Fingerprint>();
        }

        public string time1
        {
            get; set;
        }
        public string time2
        {
            get; set;
        }
        public string version
        {
            get; set;
        }
        public List<Fingerprint> device
        {
            get; set;
        }
        public int downgradeTO
        {
            get; set;
        }
    }

    public class Fingerprint
    {
        public Fingerprint()
        {
        }

        public string fingerprint
        {
            get; set;
        }
    }

    public class LicenseDetails
    {
        public LicenseDetails()
        {
        }

        public int cbUsers
        {
            get; set;
        }

        public int cbVoicemailAccounts
        {
            get; set;
        }
    }
}
