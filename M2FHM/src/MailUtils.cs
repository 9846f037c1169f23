/*
 * Static helpers that turn a hMailServer message's To and CC headers into fax numbers, and that
 * name and age working files by message ID. FaxToNumbers merges To and CC through FaxToCC and
 * splits on commas. It keeps recipients whose domain matches the server's domain and whose user
 * part, with the configured prefix stripped, is all digits; every other recipient goes to the
 * not-numbers list. The GetId overloads read an ID from a file or directory name and hand anything
 * older than 24 hours to ErrorStore. Methods marked Synchronized lock on the MailUtils type, so
 * those calls serialize across threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using hMailServer;
using Attachments = hMailServer.Attachments;
using Attachment = hMailServer.Attachment;
using System.Collections.Generic;
using F2MHelper;
using System.Runtime.CompilerServices;

namespace M2FHM
{
    public class MailUtils 
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Marker stripped from generated file names by GetSourceFileName.
        /// </summary>
        public const string ATTACH = "ATTACH";

        /// <summary>
        /// Recovers the original attachment name: with id 42, "42_ATTACH__3_scan.png" loses "42_",
        /// then "ATTACH_", leaving "_3_scan.png", and the first prefix from "_0_" to "_10_" it
        /// starts with is cut, giving "scan.png". Replace removes every occurrence of "42_" and
        /// "ATTACH_", not only a leading one.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string GetSourceFileName(long id, string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                fileName = fileName.Replace(id + "_", "");
                fileName = fileName.Replace(ATTACH + "_", "");
                string prefix;
                for (int i = 0; i < 11; i++)
                {
                    prefix = "_" + i + "_";
                    if (fileName.StartsWith(prefix))
                    {
                        fileName= fileName.Substring(prefix.Length);
                        break;
                    }
                }
            }
            return fileName;
        }

        /// <summary>
        /// The ID is parsed from the full path before the age check, so a directory moved to
        /// ErrorStore still returns its ID; null gives 0.
        /// </summary>
        public static long GetId(DirectoryInfo dir)
        {
            if (dir == null)
            {
                return 0;
            }
            long id = Utils.GetIdLong(dir.FullName);
            try
            {
                if (dir.Exists)
                {
                    // Age is measured from creation time against local time; anything over 24
                    // hours is moved.
                    if ((System.DateTime.Now - dir.CreationTime).TotalHours > 24)
                    { 
                        logger.Warn("!!!!!!!!!!! After 24 hours. Move old file: {0}", dir.FullName);
                        ErrorStore.Instance.Move(dir);
                    }
                }
            }
            catch (Exception ee)
            {
                logger.Error("Failed to math old failed file: {0}. Error: {1}. Stack: {2}", dir.FullName, ee.Message, ee.StackTrace);
            }

            return id;
        }
        /// <summary>
        /// Returns 0 for files named "body." (after still aging them) and for files moved because
        /// they were too old; otherwise the ID parsed from the file name.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static long GetId(FileInfo info)
        {
            if (info == null)
            {
                return 0;
            }
            if (info.Name.StartsWith("body."))
            {
                DeleteOld(info);
                return 0 ;
            }
            if (DeleteOld(info))
            {
                return 0;
            }
            return Utils.GetIdLong(info.Name);
        }

        /// <summary>
        /// Moves a file created more than 24 hours ago to ErrorStore and returns true; false when
        /// it is younger or when the check or move throws.
        /// </summary>
        public static bool DeleteOld(FileInfo info)
        {
            try
            {
                if ((System.DateTime.Now - info.CreationTime).TotalHours > 24)
                {
                    logger.Warn("!!!!!!!!!!! After 24 hours. Move old file: {0}", info.FullName);
                    ErrorStore.Instance.Move(info);
                    return true;
                    
                }
            }
            catch (Exception ee)
            {
                logger.Error("Failed to math old failed file: {0}. Error: {1}. Stack: {2}", info.FullName, ee.Message, ee.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Joins the accepted fax numbers with ", "; an empty string when none are found.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string FaxTo2String(hMailServer.Message msg)
        {
            List<string> numbers = FaxToNumbers(msg);
            StringBuilder str=new StringBuilder();
            foreach (string number in numbers)
            {
                Append2String(ref str, number);                
            }
            return str.ToString();
        }

        /// <summary>
        /// The delimiter is written only between items, never before the first, because it is
        /// skipped while the builder is empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Append2String(ref StringBuilder str, string append, string delimeter)
        {
            if (str.Length > 0)
            {
                str.Append(delimeter);
            }
            str.Append(append);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Append2String(ref StringBuilder str, string append)
        {
           Append2String(ref str, append, ", ");

        }



        /// <summary>
        /// Returns only the accepted numbers and discards the rejected list.
        /// </summary>
        public static List<string> FaxToNumbers(hMailServer.Message msg)
        {
            List < string > not_numbers;
            return FaxToNumbers(msg, out not_numbers);
        }

        /// <summary>
        /// Parses the merged recipients and splits them into accepted numbers and rejected entries;
        /// both lists are always non-null, and on any early exit the accepted list is empty.
        /// </summary>
        private static List<string> FaxToNumbers(hMailServer.Message msg, out List<string> not_numbers)
        {
            List<string> numbers = new List<string>();
            not_numbers = new List<string>();
            if (msg == null)
            {
                logger.Warn("FaxToNumbers --> hMailMessage == NULL. No Number found");
                return numbers;
            }
            string addresses = FaxToCC(msg);
            if (string.IsNullOrEmpty(addresses))
            {
                logger.Warn("FaxToNumbers --> hMailMessage FOUND. No addresses found");
                return numbers;
            }

            try
            {
                // Each comma-separated entry is checked on its own; semicolons were already turned
                // into commas by FaxToCC.
                string[] tos = addresses.Contains(',') ? addresses.Split(new char[] { ',' })
                    : new string[] { addresses };

                // Without a server domain no recipient can be accepted, so the method stops with
                // an empty list.
                string hmail_Domain = HMailServer.Instance.DomainName;
                if (string.IsNullOrEmpty(hmail_Domain))
                {
                    logger.Warn("FaxToNumbers --> hMailMessage DomainName NOT FOUNDL.");
                    return numbers;
                }
                hmail_Domain = hmail_Domain.ToLower();
                string number_domain;
                foreach (string to in tos)
                {
                    number_domain = GetNumberDomain(to);
                    if (string.IsNullOrEmpty(number_domain))
                    {
                        logger.Warn("FaxToNumbers -->  Found invalid recipient domain : ({0}). IGNORE!!!!  Add to not_numbers this domain", to);
                        if (!not_numbers.Contains(to))
                        {
                            not_numbers.Add(to);
                        }
                        continue;
                    }
                    number_domain = number_domain.ToLower();
                    // Domains are compared after lowercasing both, so case does not matter.
                    if (!hmail_Domain.Equals(number_domain))
                    {
                        logger.Warn("FaxToNumbers -->  Found unknown recipient domain : {0}. IGNORE!!!! Add to not_numbers this domain", to);
                        if (!not_numbers.Contains(to))
                        {
                            not_numbers.Add(to);
                        }
                        continue;
                    }
                    string number = GetMailLeftAddress(to);
                    if (string.IsNullOrEmpty(number))
                    {
                        logger.Warn("FaxToNumbers --> Found invalid recipient ({0}) NULL fax number: {1}. IGNORE!!!! Add to not_numbers this number", to, number);
                        if (!not_numbers.Contains(number))
                        {
                            not_numbers.Add(number);
                        }
                        continue;
                    }
                    Configurations conf = Configurations.Instance;
                    string prefix = conf.GetString(ConfigOptionalNames.FaxPrefix);
                    // Only the digit check uses the prefix-stripped value; the number that is
                    // stored keeps the prefix.
                    string digits = Utils.StripPrefix(number, prefix);


                    if (!IsAllDigits(digits))
                    {
                        logger.Warn("FaxToNumbers --> Found invalid recipient started BY : ({0}), dmoain:  ({1}) NOT DIGIT fax number: {2}. IGNORE!!!! Add to not_numbers this number", prefix, to, digits);
                        if (!not_numbers.Contains(number))
                        {
                            not_numbers.Add(number);
                        }
                        continue;
                    }
                    // Each number is added once, however many times it appears across To and CC.
                    if (!numbers.Contains(number))
                    {
                            numbers.Add(number);
                            logger.Info("FaxToNumbers --> Added new recipient number to list :{0} ", number);
                    }
                    else
                    {
                        logger.Info("FaxToNumbers --> That recipient number to list :{0} was added to list early!!! ",number);
                    }

                }
            }
            catch (Exception ee)
            {
                logger.Error("Filed to parse message addresses: {0}. Error: {1}", addresses, ee.Message);
            }
            logger.Info("FaxToNumbers --> NUMBER count list to return!!! {0}", numbers.Count);
            return numbers;
        }

        /// <summary>
        /// Returns the host part of a recipient, with double quotes replaced by spaces before
        /// parsing; null when parsing fails or there is no host.
        /// </summary>
        private static string GetNumberDomain(string number_domain)
        {
            try
            {
                System.Net.Mail.MailAddress mailAddress = new System.Net.Mail.MailAddress(number_domain.Replace('"', ' '));
                if (mailAddress == null)
                {
                    logger.Warn("Failed to get mail address from email: {0}.", number_domain);
                    return null;
                }

                string host = mailAddress.Host;
                if (string.IsNullOrEmpty(host))
                {
                    logger.Warn("Failed to get Host from MailAddress by email: {0}.", number_domain);
                    return null;
                }

                logger.Debug("Fax number: {0} from USER address of the MailAddress by email: {1}.", host, number_domain);
                return host;
            }
            catch (Exception ee)
            {
                logger.Error("Faied to parse number @ domain of the {0}. Error: {1}", number_domain, ee.Message);
            }
            return null;
        }

        /// <summary>
        /// Runs the whole parse again just to return the rejected entries.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static List<string> FaxToNotNumbers(hMailServer.Message msg)
        {
            List<string> not_numbers;
            FaxToNumbers(msg, out not_numbers);
            return not_numbers;
        }

        /// <summary>
        /// True when every character after an optional leading "+" is a digit, so "+4412" passes
        /// and "44-12" fails; a lone "+" also passes because nothing is left to check. char.IsDigit
        /// accepts any Unicode decimal digit, not only ASCII.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool IsAllDigits(string stringToTest)
        {
            if (!string.IsNullOrEmpty(stringToTest))
            {
                string testNoPlus = stringToTest;
                if (stringToTest.StartsWith("+"))
                {
                    testNoPlus = stringToTest.Substring(1);
                }
                foreach (char c in testNoPlus)
                {
                    if (!char.IsDigit(c))
                        return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes an empty file through FoldersBase; failures are logged, not thrown.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void CreateEmtyFile(string root, string fileName)
        {
            try
            {
                F2MHelper.FoldersBase.WriteAllText(root, fileName, string.Empty);
            }
            catch (Exception ee)
            {
                logger.Error("Failed to create new empty file: {0}. Error: {1}.", fileName, ee.Message);
            }

        }

        /// <summary>
        /// File search pattern for a message's converted files, e.g. "42.*" for id 42.
        /// </summary>
        public static string GetConvertFindDirFilter(long id)
        {
            return Utils.FormatString("{0}.*", id.ToString());
        }

        /// <summary>
        /// Name of a message's converted file, e.g. "42.tiff" for id 42, built from the enum
        /// member's name.
        /// </summary>
        public static string GetConvertFileName(long id)
        {
            return Utils.FormatString("{0}.{1}", id.ToString(), FaxExtensions.tiff.ToString());
        }

        /// <summary>
        /// Merges To and CC with a comma and turns every semicolon into a comma, so To "A; B" with
        /// CC "C" gives "A, B,C"; an empty To with a CC gives a leading comma and so an empty first
        /// entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static string FaxToCC(hMailServer.Message msg)
        {
            string to= msg.To;
            if (!string.IsNullOrEmpty(msg.CC))
            {
                to = Utils.FormatString("{0},{1}", to, msg.CC);
            }
            if (!string.IsNullOrEmpty(to))
            {
                char semicolon = ';';
                if (to.Contains(semicolon))
                {
                    to = to.Replace(semicolon, ',');
                }
            }
            return to;
        }

        /// <summary>
        /// Returns the user part of an address with outer spaces, dashes and inner spaces removed,
        /// so a user part "0123-456" becomes "0123456"; null when the input is empty or cannot be
        /// parsed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string GetMailLeftAddress(string emailAddress)
        {
            
            string number = null;
            if (!string.IsNullOrEmpty(emailAddress))
            {
                try{
                    System.Net.Mail.MailAddress mailAddress = new System.Net.Mail.MailAddress(emailAddress.Replace('"',' '));
                    if (mailAddress != null)
                    {
                        number= mailAddress.User;
                        if (!string.IsNullOrEmpty(number))
                        {
                            number = number.Trim();
                            number = number.Replace("-", "");
                            number = number.Replace(" ", "");

                            logger.Info("Fax number: {0} from USER address of the MailAddress by email: {1}.", number, emailAddress);
                        }
                        else
                        {
                            logger.Warn("Failed to get USER address from MailAddress by email: {0}.", emailAddress);
                        }
                    }
                    else
                    {
                        logger.Warn("Failed to get mail address from email: {0}.", emailAddress);
                    }

                }
                catch (Exception ee)
                {
                    logger.Error("Failed to create mail address from the string: {0}. Error: {1}.", emailAddress, ee.Message);
                }
            }
            return number;
        }

        
    }

}
