/*
 * Holds the process-wide license state: which license source worked, its XML and parsed
 * parameters, the concurrent call limit derived from them, and small encrypted cache files kept
 * beside the executing assembly. The private constructor is reached only through the two
 * double-checked singleton factories. It tries a local license first, then IvrLicense.License, and
 * falls back to the XML last cached in tmp1.xml if the latter cannot be created or logged into. A
 * working license refreshes that cache and the stored hasp id. CleanIvrLicenseMgr drops the
 * singleton so the next factory call builds a fresh instance.
 */
using System;
using System.Linq;
using IvrLicense;
using NLog;
using System.Security.Cryptography;
using System.Reflection;
using System.IO;
using System.ServiceProcess;

namespace Ivr.License
{
    sealed class IvrLicenseManager
    {
        #region members

        static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Singleton instance
        /// </summary>
        static volatile IvrLicenseManager _instance = null;

        ILicense _license = null;
        string _licenseXml = null;
        /// <summary>
        /// Holds the message of the last IvrLicense.License failure or cache-read failure; a
        /// failing local license alone leaves it unset. LicenseAutonomic.Start treats an empty
        /// value as a working license.
        /// </summary>
        string _lastLicenseError = null;
        Application _app = null;
        IvrLicenseInfo _ivrLicenseInfo = null;
        /// <summary>
        /// Name of the license parameter whose integer value becomes MaxConcurrentCalls.
        /// </summary>
        const string _AAportsString = "AAports";

        /// <summary>
        /// maximum number of concurrent calls according to the license
        /// </summary>
        int _maxConcurrentCalls = 0;

        /// <summary>
        /// Set true by the constructor whenever license XML was obtained, whether from the local
        /// license, the live license or the cached file. LicenseAutonomic starts its periodic check
        /// only when this is true.
        /// </summary>
        bool _realLicenseUsed = false;

        static object _syncRoot = new object();

        /// <summary>
        /// Used for encryption and decryption
        /// </summary>
        static string _p = "ENCRYPTION_PASSPHRASE_PLACEHOLDER";

        /// <summary>
        /// Plain-text autonomic expiry date, null until it is loaded from tmp2.dat or set. It is
        /// static, so it survives CleanIvrLicenseMgr and re-creation of the singleton; _haspID
        /// below behaves the same way.
        /// </summary>
        static string _regLicenseAutonomicExpireDateData = null;
        
        static string _haspID = null;

        #endregion members

        #region properties

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static IvrLicenseManager LicenseManager
        {
            get
            {
                return _instance;
            }
        }

        public ILicense License
        {
            get
            {
                return _license;
            }

        }

        public string LicenseXml
        {
            get
            {
                return _licenseXml;
            }

        }

        public string LastLicenseError
        {
            get
            {
                return _lastLicenseError;
            }
        }

        public Application App
        {
            get
            {
                return _app;
            }
        }

        /// <summary>
        /// Cache file for the encrypted license XML, placed in the directory of the executing
        /// assembly like the two files below.
        /// </summary>
        private string LicFileFullName
        {
            get
            {
                string name = "tmp1.xml";
                string licFileFullName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), name);
                return licFileFullName;
            }
        }

        private string ExpireDateFileFullName
        {
            get
            {
                string name = "tmp2.dat";
                string expireDateFileFullName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), name);
                return expireDateFileFullName;
            }
        }

        private string HaspIDFileFullName
        {
            get
            {
                string name = "tmp3.dat";
                string haspIDFileFullName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), name);
                return haspIDFileFullName;
            }
        }

        public IvrLicenseInfo IvrLicenseInfo
        {
            get {
                return _ivrLicenseInfo;
            }

        }

        public int MaxConcurrentCalls
        {
            get
            {
                return _maxConcurrentCalls;
            }
        }

        public bool RealLicenseUsed
        {
            get
            {
                return _realLicenseUsed;
            }
        }

        public string HaspID
        {
            get
            {
                return _haspID;
            }
        }

        public string RegLicenseAutonomicExpireDateData
        {
            get
            {
                return _regLicenseAutonomicExpireDateData;
            }
        }

        /// <summary>
        /// Remaining-run-time notice filled in by LicenseAutonomic while it counts down failed
        /// checks.
        /// </summary>
        public string RemainRunTimeStr { get; set; }

        #endregion properties

        public string GetLicenseAutonomicExpireDate()
        {
            // Loaded lazily: while the field is null, each call checks tmp2.dat again. A missing
            // file leaves it null, which GetExpireTime treats as an error, and read or decrypt
            // failures are logged and rethrown.
            if (_regLicenseAutonomicExpireDateData == null)
            {
                try
                {
                    if (File.Exists(ExpireDateFileFullName))
                    {
                        string enc = File.ReadAllText(ExpireDateFileFullName);
                        _regLicenseAutonomicExpireDateData = EncDec.Decrypt(enc, _p);
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException("Error reading file", ex);
                    throw;
                }

            }
            return _regLicenseAutonomicExpireDateData;

        }

        public void SetLicenseAutonomicExpireDate(string newValue)
        {       
            // The field is updated before the write. If encryption or writing fails, the in-memory
            // value is newer than the file, and the exception still reaches the caller.
            _regLicenseAutonomicExpireDateData = newValue;
            try
            {
                var enc = EncDec.Encrypt(_regLicenseAutonomicExpireDateData, _p);
                File.WriteAllText(ExpireDateFileFullName, enc);
            }
            catch (Exception ex)
            {
                log.WarnException("Error saving into file", ex);
                throw;
            }
        }

        public string GetStoredHaspID()
        {
            // Unlike the expiry date, this re-reads the file on every call. When the file is
            // missing, the previously held value is returned, which may be null.
            try
            {
                if (File.Exists(HaspIDFileFullName))
                {
                    string enc = File.ReadAllText(HaspIDFileFullName);
                    _haspID = EncDec.Decrypt(enc, _p);
                }
            }
            catch (Exception ex)
            {
                log.WarnException("Error reading file", ex);
                throw;
            }

            return _haspID;
        }

        public void SetStoredHaspID(string newValue)
        {       
            _haspID = newValue;
            try
            {
                var enc = EncDec.Encrypt(_haspID, _p);
                File.WriteAllText(HaspIDFileFullName, enc);
            }
            catch (Exception ex)
            {
                log.WarnException("Error saving into file", ex);
                throw;
            }
        }

        public string GetLicenseSessionKeyInfo()
        {
            // Without a license object, a fixed text is returned instead of calling into it;
            // GetLicenseSessionInfo does the same.
            if (_license == null)
            {
                return "No license";
            }
            return _license.GetLicenseSessionKeyInfo();
        }

        public string GetLicenseSessionInfo()
        {
            if (_license == null)
            {
                return "No license";
            }
            return _license.GetLicenseSessionSessionInfo();
        }

        public int SetLicense(string licenseString)
        {
            // Delegates to the static LicenseLocal.SetLicense whichever license instance is
            // active, and passes its integer code through unchanged.
            return LicenseLocal.SetLicense(licenseString);
        }

        /// <summary>
        /// Double-checked creation: the first call to construct the instance fixes the doThrow
        /// behaviour, and later calls to either factory return that same instance. If the
        /// constructor throws, _instance stays null and the next call tries again.
        /// </summary>
        public static IvrLicenseManager GetInstanceAndPassTrue(Application application)
        {
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new IvrLicenseManager(application, doThrow: true);
                    }
                }
            }      

            return _instance;
        }

        /// <summary>
        /// Same as GetInstanceAndPassTrue, except that a failed IvrLicense.License login falls
        /// through to the cached file instead of propagating.
        /// </summary>
        public static IvrLicenseManager GetInstanceAndPassFalse(Application application)
        {
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new IvrLicenseManager(application, doThrow: false);
                    }
                }
            }

            return _instance;
        }

        public void Terminate()
        {
            // Logout failures are logged and not rethrown.
            try
            {
                //this will release license
                if (_license != null)
                {
                    _license.Logout();
                }
            }
            catch (Exception ex)
            {
                log.FatalException("Error terminating license : '{0}'", ex);
            }
        }

        public void CleanIvrLicenseMgr()
        {
            // The object itself remains usable, but the static accessor returns null until a
            // factory builds a new instance.
            if (_license != null)
            {
                _license.CleanLicense();
            }

            if (_instance != null)
            {
                _instance = null;
            }
        }

        public void CheckExpiration()
        {
            if (_license != null)
            {
                // ReLogin exceptions are not caught here; the timer handler in LicenseAutonomic
                // uses them to detect a lost license.
                _license.ReLogin();
            }
        }

        /// <summary>
        /// Should be called periodically.
        /// Use with real license
        /// </summary>
        public void LoginToLicense()
        {
            _license.Login();
        }

        public DateTime GetExpireTime()
        {
           
            DateTime expireDate = DateTime.Now;
            try
            {
                string expireDateStr = GetLicenseAutonomicExpireDate();
                if (expireDateStr != null)
                {
                    // The pattern matches what ToString("s") writes in LicenseAutonomic. A parse
                    // failure, a null value or an expiry at or before now all end in the generic
                    // IvrLicenseException, because the catch below rewraps even the expired case.
                    expireDate = DateTime.ParseExact(expireDateStr, "yyyy'-'MM'-'dd'T'HH':'mm':'ss", System.Globalization.CultureInfo.InvariantCulture);
                    // verify it's in the future
                    if ((DateTime.Now >= expireDate) || (expireDate <= DateTime.MinValue))
                    {
                        string err = "License expired. Terminating";
                        log.Fatal(err);
                        throw new IvrLicenseException(err);
                    }                
                }
                else
                {
                    string err = "expireDateStr is null";
                    log.Error(err);
                    throw new Exception(err);      
                }
                return expireDate;
                
            }
            catch (Exception ex)
            {
                string err = "error in GetExpireTime";
                log.FatalException(err, ex);
                throw new IvrLicenseException(err);

            }

        }

        public DateTime GetHaspExpireTime()
        {
            try
            {
                // On any failure, the expiry is reported as 29 days from now instead of being
                // thrown.
                return _license.GetExpireTime();
            }
            catch (Exception ex)
            {
                 log.ErrorException("License: Failed to GetHaspExpireTime", ex);
                 return DateTime.Now.AddDays(29);
            }
        }

        #region privates

        IvrLicenseManager(Application application, bool doThrow)
        {
            
            _app = application;

            log.Info("Initializing license");
            // Here true means the license sources failed and the cached XML must be used. A
            // successful cache read resets it to false.
            bool licIsUsed = false;

            // Check if there is a local license. (used for tests)
            try
            {
                // A LicenseLocal that logs in successfully takes precedence; any failure is logged
                // and leads to the IvrLicense.License attempt.
                _license = new LicenseLocal();
                _license.Login();
            }
            catch (Exception e)
            {
                log.ErrorException("Failed to initialize license", e);
                _license = null;
            }

            if (_license == null)
            {

                // no local license file means we are a REAL license installation 
                try
                {
                    _license = new IvrLicense.License();
                }
                catch (Exception e)
                {
                    // A construction failure skips the login and goes straight to the cache,
                    // without throwing even when doThrow is set.
                    licIsUsed = true;
                    _lastLicenseError = e.Message;
                    log.ErrorException("Failed to initialize license", e);
                }
                if (!licIsUsed)
                {
                    log.Info("Trying to login to license");
                    try
                    {
                        _license.Login();
                        log.Info("License login OK");
                    }
                    catch (Exception e)
                    {
                        log.ErrorException("Failed to login to license", e);
                        _lastLicenseError = e.Message;
                        licIsUsed = true;
                        // Only a failed login honours doThrow; otherwise the cache fallback below
                        // is tried.
                        if (doThrow)
                        {
                            throw;
                        }
                    }
                }
            }

            // read license from local file to _licenseXml variable
            if (licIsUsed)
            {
                // Loads the stored hasp id so it is available even though no live license could
                // supply it.
                GetStoredHaspID();

                try
                {
                    // read encrypted file
                    string enc = File.ReadAllText(LicFileFullName);
                    // decrypt data
                    _licenseXml = EncDec.Decrypt(enc, _p);

                    // Any read, decrypt or parse failure here aborts construction and is rethrown
                    // regardless of doThrow.
                    _ivrLicenseInfo = new IvrLicenseInfo(_licenseXml);
                
                    licIsUsed = false;
                }
                catch (Exception ex)
                {
                    log.FatalException(string.Format("Error reading IVR license from file '{0}'", LicFileFullName), ex);
                    _lastLicenseError = ex.Message;
                    // no license - no service
                    throw;
                }  
              
            }
            // in case we had succeeded in reading a license from either hasp key or local file -
            // write data to tmp1.xml file (overwritin it)
            else
            {
                try
                {
                // Overwrites tmp1.xml with the current license XML so that a later start can fall
                // back to it. A hasp id is stored only when the license is an IvrLicense.License.
                _licenseXml = _license.GetLicenseXml();
                _ivrLicenseInfo = new IvrLicenseInfo(_licenseXml);                

                // encrypt
                var enc = EncDec.Encrypt(_licenseXml, _p);

                // save encrypted
                File.WriteAllText(LicFileFullName, enc);
                if (_license is IvrLicense.License)
                {
                    IvrLicense.License lic = _license as IvrLicense.License;
                    SetStoredHaspID(lic.GetHaspID());
                }
                }
                catch (Exception ex)
                {
                    log.FatalException("Error getting IVR license file", ex);
                    _lastLicenseError = ex.Message;
                    // no license - no service
                    throw;
                }

            }

            if (!licIsUsed)
            {
                // Example: an AAports value of "30" allows 30 concurrent calls. A missing
                // parameter yields -1 from GetIntParam and, like zero, raises IvrLicenseException.
                _maxConcurrentCalls = GetIntParam(_AAportsString);
                if (_maxConcurrentCalls <= 0)
                {
                    throw new IvrLicenseException(string.Format("Error getting '{0}'", _AAportsString));
                }

                _realLicenseUsed = true;
            }
            else
            {
                _maxConcurrentCalls = 2;
                _licenseXml = string.Empty;
                log.Warn("No valid license found. Maximum concurrent calls limited to {0}!", _maxConcurrentCalls);
            }
            

        }

        /// <summary>
        /// Scans the parameters in order and uses the first whose name matches exactly. It returns
        /// -1 when none matches, and throws for a non-integer value.
        /// </summary>
        private int GetIntParam(string paramName)
        {
            int ret = -1;
            foreach (IvrLicenseInfo.LicenseParam param in _ivrLicenseInfo.LicenseParams)
            {
                if (param.Name == paramName)
                {
                    if (!int.TryParse(param.Value, out ret))
                    {
                        throw new IvrLicenseException(string.Format("Invalid '{0}': '{1}'", paramName, param.Value));
                    }
                    log.Info("Got license '{0}': {1}", param.Name, ret);
                    break;
                }
            }
            return ret;
        }
        #endregion privates        
    }
}
