// Stand-in for the IvrLicense licence library: the licence key (hardware key or local licence) that the
// IVR server logs in to. No licence is present here, so every login fails and every licence set is refused.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace IvrLicense
{
    public class IvrLicenseException : Exception
    {
        public IvrLicenseException(string message) : base(message) { }
    }

    public interface ILicense
    {
        void Login();
        void ReLogin();
        void Logout();
        void CleanLicense();
        string GetLicenseXml();
        DateTime GetExpireTime();
        string GetLicenseSessionKeyInfo();
        string GetLicenseSessionSessionInfo();
    }

    /// <summary>The licence held by a hardware key. No key is attached: login is refused.</summary>
    public class License : ILicense
    {
        protected const string NoKey = "No licence key found";
        protected bool _loggedIn;

        public virtual void Login()
        {
            throw new IvrLicenseException(NoKey);
        }

        public void ReLogin()
        {
            _loggedIn = false;
            Login();
        }

        public void Logout()
        {
            _loggedIn = false;
        }

        public void CleanLicense()
        {
            _loggedIn = false;
        }

        public string GetLicenseXml()
        {
            throw new IvrLicenseException(NoKey);
        }

        public DateTime GetExpireTime()
        {
            throw new IvrLicenseException(NoKey);
        }

        public string GetLicenseSessionKeyInfo()
        {
            return NoKey;
        }

        public string GetLicenseSessionSessionInfo()
        {
            return "No licence session";
        }

        public string GetHaspID()
        {
            throw new IvrLicenseException(NoKey);
        }
    }

    /// <summary>A licence installed on this machine. None is installed: login and setting a licence are refused.</summary>
    public class LicenseLocal : License
    {
        public override void Login()
        {
            throw new IvrLicenseException("No local licence installed");
        }

        /// <summary>Returns a negative value: the licence string is refused.</summary>
        public static int SetLicense(string licenseString)
        {
            return -1;
        }

        /// <summary>The serial number of this machine, which a licence request names.</summary>
        public static string GenerateSerialNumber()
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                return BitConverter.ToString(hash, 0, 10).Replace("-", "");
            }
        }
    }

    /// <summary>The parameters a licence grants, read from its XML (Param elements with Name, Value, Description).</summary>
    public class IvrLicenseInfo
    {
        public class LicenseParam
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public string Description { get; set; }
        }

        public IvrLicenseInfo(string licenseXml)
        {
            LicenseParams = new List<LicenseParam>();
            foreach (XElement param in XDocument.Parse(licenseXml).Descendants("Param"))
            {
                LicenseParams.Add(new LicenseParam
                {
                    Name = (string)param.Attribute("Name"),
                    Value = (string)param.Attribute("Value"),
                    Description = (string)param.Attribute("Description")
                });
            }
        }

        public List<LicenseParam> LicenseParams { get; }
    }
}
