/*
 * Keeps one shared object for printer queries and actions. It lists installed printers, finds the
 * default printer, makes "Neevia Converter" the default, reads a printer's WMI status and sends
 * files to a printer raw. Printer lists come from two sources, the WMI Win32_Printer class and
 * PrinterSettings.InstalledPrinters. Both list methods drop any name containing "neevia" in any
 * case, and GetPrinters returns whichever list is longer, sorted. IsPrinterExists,
 * GetPrinterByHash, Send2Printer and GetStatus rebuild that list on every call. The default
 * printer is looked up by up to three methods, tried in order until one gives a name.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.Text;
using NLog;

namespace F2MHelper
{
    public class Printers {

        private Printers() { }

        #region Members

        protected const string sql = "select * from Win32_Printer";
        /// <summary>
        /// Replaced with a new searcher on each GetPrintersObjColl call, so this initial instance
        /// is only a placeholder.
        /// </summary>
        protected ManagementObjectSearcher search = new ManagementObjectSearcher();
        protected object[] args = new object[1];

        protected static Logger logger = LogManager.GetCurrentClassLogger();

        private static readonly Printers _instance = new Printers();

        /// <summary>
        /// Compared against the lower-cased printer name as a substring, so any printer whose name
        /// contains it is hidden from the lists.
        /// </summary>
        protected static string _neevia = "neevia";
        /// <summary>
        /// Exact name used both when setting the default and when checking it, compared
        /// case-insensitively there.
        /// </summary>
        protected static string _neevia_converter = "Neevia Converter";

        #endregion

        public static Printers Instance { get { return _instance; } }

        #region PRINTERS COLLECTION

        /// <summary>
        /// Reads the spooler's installed-printer names without WMI. If enumeration throws, the
        /// names gathered so far are still returned.
        /// </summary>
        protected List<String> GetPrintersLight() {

            List<String> names = new List<string>();

            try {

                PrinterSettings.StringCollection printers = PrinterSettings.InstalledPrinters;

                logger.Info("GetPrintersLight() --> Found {0} installed printers.", printers.Count);

                foreach (String p in printers) {
                    logger.Trace("GetPrintersLight() - > Installed printer: {0}.", p);

                    // Check the printer is not Neevia
                    if (!p.ToLower().Contains(_neevia)) {
                        logger.Debug("GetPrintersLight() - >Added Installed printer: {0}.", p);
                        names.Add(p);
                    } else {
                        logger.Trace("GetPrintersLight() - > Installed printer of the Neevia: {0}.", p);
                    }
                }

            } catch (Exception ex) {
                logger.Error("Failed to get all PrinterSettings printers. Error: {0}", ex.Message);
            }

            return names;
        }

        /// <summary>
        /// Returns every Win32_Printer instance, Neevia printers included, or null if the query
        /// throws.
        /// </summary>
        public ManagementObjectCollection GetPrintersObjColl() {
            ManagementObjectCollection result = null;
            
            try {

                search = new ManagementObjectSearcher(sql);
                result = search.Get();

                if (result != null) {
                    logger.Info("Found {0} installed printers.", result.Count);
                } else {
                    logger.Warn("NOT Found installed printers.");
                }

            } catch (Exception ex) {
                logger.Error("Failed to get all system printers. Error: {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// If the WMI loop throws partway, names keeps what was added before the error. When both
        /// lists have the same count the WMI list wins. For example, WMI gives 3 names and
        /// PrinterSettings gives 4, so the PrinterSettings list is returned.
        /// </summary>
        public List<String> GetPrinters() {

            List<String> names = new List<string>();

            ManagementObjectCollection printers = GetPrintersObjColl();

            if (printers != null) {
                try {
                    foreach (ManagementObject printer in printers) {
                        string curr = printer["Name"] as string;

                        // Check the printer is not Neevia
                        if (!curr.ToLower().Contains(_neevia)) {
                            logger.Debug("GetPrinters().ManagementObject - > Added Installed printer: {0}.", curr);
                            names.Add(curr);
                        } else {
                            logger.Trace("GetPrinters().ManagementObject - > Installed printer of the Neevia: {0}.", curr);
                        }

                    }
                } catch (Exception ex) {
                    logger.Error("Failed to get all ManagementObject printers. Error: {0}", ex.Message);
                }
            }

            List<String> list = GetPrintersLight();

            List<String> bigger = (list.Count > names.Count) ? list : names;

            if (bigger.Count > 0) {
                bigger.Sort();
            }

            return bigger;
        }

        /// <summary>
        /// Case-insensitive match against the filtered list, so a Neevia printer is never reported
        /// as existing.
        /// </summary>
        public bool IsPrinterExists(string printerName) {
            List<string> printers = GetPrinters();
            return printers.Contains(printerName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Get printer name whose hash is equal to given parameter 'hash'.
        /// In other words search printer by hash and return printer name
        /// </summary>
        /// <param name="hash">Int hash code as string</param>
        /// <returns>Matched active printer name</returns>
        public string GetPrinterByHash(string hash) {

            if (!string.IsNullOrEmpty(hash)) {

                List<String> list = GetPrinters();

                if (list != null && list.Count > 0) {
                    foreach (string s in list) {
                        if (hash.Equals(s.GetHashCode().ToString())) {
                            return s;
                        }
                    }
                }

            }

            return null;
        }

        #endregion

        #region PRINTERS SETTINGS

        /// <summary>
        /// Takes only the first row the query returns. Returns null when there is no row or when
        /// WMI throws.
        /// </summary>
        public string GetSqlDefaultPrinter() {

            string sql = @"Select * From Win32_Printer Where Default = True";

            try {

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(sql);
                ManagementObjectCollection coll = searcher.Get();

                using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = coll.GetEnumerator())
                {
                    if (enumerator.MoveNext())
                    {
                        var current = enumerator.Current;
                        String name = current["Name"].ToString();
                        logger.Info("GetSqlDefaultPrinter() - > Found default printer: {0}.", name);
                        return name;
                    }
                }

            } catch (Exception ex) {
                logger.Error("Failed to get default printer from query ({0}). Error: {1}", sql, ex.Message);
            }

            logger.Warn("GetSqlDefaultPrinter() - > NOT FOUND Default printer name.");
            return null;
        }

        /// <summary>
        /// Falls back from WMI to PrinterSettings to the SystemPrinters call. The later methods
        /// return "" rather than null, so the final result is a name or "".
        /// </summary>
        public string GetDefaultPrinter() {

            // method 1
            string sql_default = GetSqlDefaultPrinter();

            if (!string.IsNullOrEmpty(sql_default)) {
                return sql_default;
            }

            // method 2:
            return GetDefaultPrinter2();
        }

        private string GetDefaultPrinter2() {

            try {

                // A new PrinterSettings starts on the system default printer, so IsDefaultPrinter
                // is normally true here. An empty name passes on to the third method.
                PrinterSettings settings = new PrinterSettings();
                string printer_name = settings.IsDefaultPrinter ? settings.PrinterName : string.Empty;

                return string.IsNullOrEmpty(printer_name) ? GetDefaultPrinter3() : printer_name;

            } catch (Exception ex) {
                logger.Error("GetDefaultPrinter2() -- > Failed to get default printer from PrinterSettings. Error: {0}", ex.Message);
            }
            return string.Empty;
        }

        private string GetDefaultPrinter3() {

            try {

                StringBuilder dp = new StringBuilder();
                // The buffer size is passed by reference to SystemPrinters.GetDefaultPrinter, and
                // "" is returned when that call reports failure.
                int size = 1000;
                bool success = SystemPrinters.GetDefaultPrinter(dp, ref size);

                return success ? dp.ToString() : string.Empty;

            } catch (Exception ex) {
                logger.Error("GetDefaultPrinter3() -- > Failed to get default printer from SystemPrinters DLL. Error: {0}", ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Unlike GetPrinters, this walks the unfiltered WMI list, so it can return a Neevia
        /// printer. A missing or unreadable Default flag counts as false.
        /// </summary>
        public String GetDefaultPrinter_full() {

            string s = null;

            try {

                ManagementObjectCollection printers = GetPrintersObjColl();

                if (printers != null) {

                    foreach (ManagementObject printer in printers) {
                        s = printer["Name"] as string;
                        bool def = Utils.GetBool(printer["Default"], false);

                        logger.Info("Installed printer: {0} is default result = {1}. Cast bool OK = {2}.", s, printer["Default"], def);

                        if (def) {
                            logger.Info("Default printer name: {0}.", s);
                            return s;
                        }
                    }
                }

            } catch (Exception ex) {
                logger.Error("Failed to get default printer. Error: {0}", ex.Message);
            }

            logger.Warn("GetDefaultPrinter() - > NOT FOUND Default printer name.");
            return null;
        }

        #endregion

        #region PRINT FILE

        /// <summary>
        /// Checks run in a fixed order: a missing file gives PRINT_NO_FILE, then a printer absent
        /// from the filtered list gives NO_PRINTER, then a failed raw send leaves FAILED. Sending
        /// to a Neevia printer therefore always gives NO_PRINTER.
        /// </summary>
        public PrintResultCode Send2Printer(string printerName, string filePath) {

            List<String> printers = GetPrinters();

            PrintResultCode rc = PrintResultCode.FAILED;

            // check file to print
            if (System.IO.File.Exists(filePath)) {

                // Check printer exists in the list
                if (printers.Contains(printerName, StringComparer.OrdinalIgnoreCase)) {

                    // Print ...
                    bool result = RawPrinterHelper.SendFileToPrinter(printerName, filePath);

                    if (result) {
                        rc = PrintResultCode.OK;
                    }

                } else {
                    rc = PrintResultCode.NO_PRINTER;
                }
            } else {
                rc = PrintResultCode.PRINT_NO_FILE;
            }

            if (rc == PrintResultCode.OK) {
                logger.Info("Printing file: {0} by printer: {1} - SUCCESS", filePath, printerName);
            } else {
                logger.Warn("Printing file: {0} by printer: {1} - FAILED by reason: {2}", filePath, printerName, rc.ToString());
            }

            return rc;
        }

        /// <summary>
        /// When the hash matches an active printer, that name replaces printerDevice. The method
        /// returns Ok and leaves error unchanged when the printer does not exist or the WMI read
        /// throws, so callers must check exists.
        /// </summary>
        public PrinterStatus GetStatus(string printerDevice, string hash, ref bool exists, ref PrinterDetectedErrorState error) {

            PrinterStatus res = PrinterStatus.Ok;

            //get printer name from hash
            string printer_name = GetPrinterByHash(hash);

            // if found ACTIVE printer name than override printer id with it
            if (!string.IsNullOrEmpty(printer_name)) {
                logger.Trace("Found printer: {0} by hash: {1}. Sent printer name = {2}.", printer_name, hash, printerDevice);
                printerDevice = printer_name;
            }

            exists = IsPrinterExists(printerDevice);

            if (exists) {
                try {

                    // Doubles backslashes and escapes single quotes for the WMI object path. For
                    // example, \\srv\HP becomes win32_printer.DeviceId='\\\\srv\\HP'.
                    string str_printer = "win32_printer.DeviceId='" + printerDevice.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

                    using (ManagementObject printer = new ManagementObject(str_printer)) {

                        printer.Get();

                        // The raw WMI integers are cast straight to the enums, so the enum values
                        // must follow the Win32_Printer numbering.
                        res = (PrinterStatus)(Convert.ToInt32(printer.Properties["PrinterStatus"].Value));
                        error = (PrinterDetectedErrorState)(Convert.ToInt32(printer.Properties["DetectedErrorState"].Value));

                    }
                } catch (Exception ex) {
                    logger.Error("Failed to get printer ({0}) status. Error: {1}", printerDevice, ex.Message);
                }
            } else {
                logger.Warn("Try to get status of the not existing printer: {0}", printerDevice);
            }

            return res;
        }

        #endregion

        #region NEEVIA

        /// <summary>
        /// Calls the WMI SetDefaultPrinter method on each printer matching the name, stopping at
        /// the first return code 0. If WMI gives no success, for whatever reason,
        /// SystemPrinters.SetDefaultPrinter is tried as a second route.
        /// </summary>
        public bool SetNeeviaAsDefault() {

            bool result = false;
            string printerName = _neevia_converter;

            try {

                ManagementScope objWmiService = new ManagementScope(ManagementPath.DefaultPath);
                objWmiService.Connect();

                // Only backslashes are escaped here; the name is the fixed Neevia constant.
                SelectQuery query = new SelectQuery{QueryString = "SELECT * FROM Win32_Printer WHERE Name = '" + printerName.Replace("\\", "\\\\") + "'"};

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(objWmiService, query);
                ManagementObjectCollection coll = searcher.Get();

                if (coll.Count != 0) {

                    foreach (ManagementObject printer in coll) {
                        object res = printer.InvokeMethod("SetDefaultPrinter", new object[] {printerName});
                        logger.Info("SetDefaultPrinter invoked: {0}. Result: {1}", printerName, res);

                        if (res == null) {
                            logger.Warn("Unable to set default printer: {0}.", printerName);
                        }

                        // A null result makes this unboxing throw. That lands in the catch below
                        // and leads to the fallback method.
                        int rc = (Int32)(UInt32)res;
                        result = (rc == 0);

                        if (result) {
                            break;
                        } else {
                            logger.Warn("Failed to set as default printer: {0}. Result FAILED = {1}.", printerName, rc);
                        }

                    }
                }

            } catch (Exception ex) {
                logger.Error("Unable to set default Printer. error : {0}", ex.Message);
            }

            if (!result) {
                result = SetNeeviaAsDefault2();
            }

            if (result) {
                logger.Info("Successful to set as default printer: {0}.", printerName);
            } else {
                logger.Warn("Failed to set as default printer: {0}.", printerName);
            }

            return result;
        }

        private bool SetNeeviaAsDefault2() {

            try {

                string printerName = _neevia_converter;

                return SystemPrinters.SetDefaultPrinter(printerName);

            } catch (Exception ex) {
                logger.Error("Unable to set default Printer. error : {0}", ex.Message);
            }

            return false;

        }

        /// <summary>
        /// True only when the resolved default printer equals "Neevia Converter", ignoring case.
        /// </summary>
        public bool IsValidDefaultPriter() {
            // check Neevia is default printer
            string defName = GetDefaultPrinter();

            return (null != defName && defName.ToLower().Equals(_neevia_converter.ToLower()));
        }

        #endregion
    }
}
