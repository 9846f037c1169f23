/*
 * Gathers static helpers for a service that keeps per-item status in small XML files and moves
 * files named by an id plus one of the FaxExtensions values between folders. It covers value
 * conversion with defaults, XML node reads and updates, file and folder moves, copies and deletes,
 * Windows service and process control, and string, URL and path formatting. Most methods catch
 * their own exceptions, log through the shared NLog logger and return a fallback (false, null, an
 * empty string or a default) instead of throwing. Methods marked Synchronized all lock on the
 * Utils type, so they run one at a time within the process and can call each other because that
 * lock is re-entrant. The move and copy paths start with IsFilesLocked, which keeps a retry
 * counter in the item's XML file through GetNodeIntValue, IsMaxReached and IncrementNodeElement;
 * these read through ReadXDocument and write through HandleXDocument.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Net;
using System.Net.Sockets;
using System.Net.Mail;
using System.IO.Compression;
using System.Text;
using System.Configuration;
using System.Web.Security;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Web.Script.Serialization;
using System.Linq;
using System.Management;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using NLog;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace F2MHelper
{
  public class Utils
  {
    /// <summary>
    /// Most failure paths below log here and return a fallback value instead of rethrowing.
    /// </summary>
    private static Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Only WrietXDocument enters this lock in this class. It is separate from the type-wide
    /// monitor taken by the Synchronized attribute, so holding one does not exclude callers of the
    /// other.
    /// </summary>
    protected static ReaderWriterLockSlim methodLock = new ReaderWriterLockSlim();
    /// <summary>
    /// Limit for the per-item 'locked' counter. Once the stored count reaches 5, IsFilesLocked
    /// stops reporting that file as locked and writes an event log error instead.
    /// </summary>
    public static readonly int MAX_REACHED = 5;

    /// <summary>
    /// Removes prefix only when text starts with it: ("fax_12", "fax_") gives "12", and ("12",
    /// "fax_") gives "12" unchanged. A null or empty prefix returns text as it is. A null text with
    /// a non-empty prefix throws, because nothing here catches.
    /// </summary>
    public static string StripPrefix(string text, string prefix)
    {
      if (string.IsNullOrEmpty(prefix))
      {
        return text;
      }

      if (!text.StartsWith(prefix))
      {
        return text;
      }

      return text.Substring(prefix.Length);
    }


    /// <summary>
    /// True for null and for any object whose ToString() is null or empty. An empty StringBuilder
    /// counts as empty, while the number 0, whose text is "0", does not.
    /// </summary>
    public static bool IsNullOrEmpty(object obj)
    {
      return obj == null || String.IsNullOrEmpty(obj.ToString());
    }

    /// <summary>
    /// Преобразует объект в целочисленный тип
    /// </summary>
    /// <param name="o">Преобрауемый объект</param>
    /// <param name="defaultValue">Значение по умолчанию</param>
    /// <returns></returns>
    public static int GetInt(object o, Int32 defaultValue)
    {
      try
      {
        // Strings must be whole numbers: "42" gives 42, while "4.2" throws and returns
        // defaultValue. Numbers are rounded half to even, so 2.5 gives 2 and 3.5 gives 4. A
        // missing value (null) gives defaultValue.
        return o == null ? defaultValue : Convert.ToInt32(o);
      }
      catch
      {
      }

      // Also reached when the value is outside the Int32 range, because Convert.ToInt32 throws an
      // OverflowException for it.
      return defaultValue;
    }

    /// <summary>
    /// Unlike GetInt there is no null check. Convert.ToInt64(null) returns 0, so a null o gives 0
    /// rather than defaultValue. Only text that is not a whole number, or a value out of range,
    /// falls back to defaultValue.
    /// </summary>
    public static Int64 GetLong(object o, Int64 defaultValue)
    {
      try
      {
        return Convert.ToInt64(o);
      }
      catch
      {
      }

      return defaultValue;
    }

    /// <summary>
    /// Преобразует объект в логический тип
    /// </summary>
    /// <param name="o">Преобрауемый объект</param>
    /// <param name="defaultValue">Значение по умолчанию</param>
    /// <returns></returns>
    public static bool GetBool(object o, bool defaultValue)
    {
      // Convert.ToBoolean accepts the strings "true" and "false" in any letter case, and numbers,
      // where non-zero means true. Text such as "1" or "yes" throws and falls back to
      // defaultValue, while null gives false.
      try
      {
        return Convert.ToBoolean(o);
      }
      catch
      {
      }

      return defaultValue;
    }

    /// <summary>
    /// Преобразует объект в строку
    /// </summary>
    /// <param name="o">Преобрауемый объект</param>
    /// <param name="defaultValue">Значение по умолчанию</param>
    /// <returns></returns>
    public static string GetString(object o, string defaultValue)
    {
      try
      {
        // A missing or empty value gives defaultValue, so settings fall back to their defaults.
        string value = Convert.ToString(o).Trim();
        return value.Length == 0 ? defaultValue : value;
      }
      catch (Exception e)
      {
        logger.Error(@"Failed to get string from object and default value. Error: '{0}'.", e.Message);
      }

      return defaultValue;
    }

    /// <summary>
    /// Pads a number to at least two digits for day or time text: 7 gives "07" and 12 gives "12".
    /// Anything GetInt cannot read becomes 0 and gives "00".
    /// </summary>
    public static string GetValidDayOrTimeFormat(object value)
    {
      int val = GetInt(value, 0);
      try
      {
        return FormatString(@"{0}{1}", val < 10 ? "0" : "", val);
      }
      catch(Exception e)
      {
        logger.Error(@"Failed to format to two-digit: {0}. Error: {1}.", val, e.Message);
      }

      return val.ToString();
    }

    /// <summary>
    /// заменил правило from на to в строке source
    /// </summary>
    /// <param name="source"></param>
    /// <param name="from"></param>
    /// <param name="to"></param>
    /// <returns>объект типа string</returns>
    public static string Replace(string source, string from, string to)
    {
      // A null source throws inside the try, and the catch then returns that null. A null or empty
      // from also makes string.Replace throw, so source comes back unchanged. A null to is allowed
      // and removes every match.
      try
      {
        return source.Replace(from, to);
      }
      catch (Exception e)
      {
        logger.Error(@"Failed to replace from '{0}' to '{1}' in the string '{2}'. Error: {3}", from, to, source, e.Message);
      }

      return source;
    }

    /// <summary>
    /// Получает с конфигурационного файла строку по имени key, в случае если параметра нет в конфигурационном файле, то метод выводит строку по имени по умолчанию defaultName.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="defaultName"></param>
    /// <returns></returns>
    public static string GetAppConfig(string key, string defaultName)
    {
      // Looks up key in the appSettings section. A missing key and an empty value both return
      // defaultName, so a setting cannot be configured as empty. A null key throws on
      // key.ToString() and also ends with defaultName.
      try
      {
        string ret = ConfigurationSettings.AppSettings[key.ToString()];

        return string.IsNullOrEmpty(ret) ? defaultName : ret;
      }
      catch (Exception exception)
      {
        logger.Error("Failed to add new timer. Error: '{0}'.", exception.Message);
      }

      return defaultName;
    }

    public static int IncrementNodeElement(string xmlFileUrl, FaxElements el)
    {
      // Uses FaxElements.faxinfo as the root, so el is looked up among the children of the first
      // faxinfo element.
      return IncrementNodeElement(xmlFileUrl, FaxElements.faxinfo, el);
    }

    /// <summary>
    /// Reads the child as an integer and adds one. GetNodeIntValue yields 0 for a missing, empty or
    /// non-numeric value, so the default of GetInt is never used. A stored "3" is written back as
    /// 4, and 4 is returned. The write only updates an existing child: if the element is absent, 1
    /// is returned and the file is left unchanged. This method is not Synchronized, so its read and
    /// write are one unit only when the caller already holds the type lock, as IsFilesLocked does.
    /// </summary>
    public static int IncrementNodeElement(string xmlFileUrl, Enum root, Enum element)
    {
      int locked = GetInt(GetNodeIntValue(xmlFileUrl, root, element), 1);
      locked++;
      SetNodeElementValue(xmlFileUrl, root, element, locked);

      return locked;
    }


    /// <summary>
    /// Get dict of element 
    /// </summary>
    /// <param name="xmlFileUrl"></param>
    /// <param name="root"></param>
    /// <returns></returns>
    public static Dictionary<string, object> GetElements(string xmlFileUrl, Enum root)
    {
      // Returns each direct child of the first element named root, found anywhere in the document,
      // as name mapped to text value. An unreadable file gives an empty dictionary. If no root
      // element exists, First() throws and the empty dictionary is returned after logging.
      Dictionary<string, object> dict = new Dictionary<string, object>();

      //open file and parse
      XDocument xml = ReadXDocument(xmlFileUrl);

      if (xml == null)
      {
        return dict;
      }

      try
      {
        IEnumerable<XElement> descendantElementList = xml.Descendants(root.ToString());
        XElement faxElement = descendantElementList.First();

        foreach (XElement node in faxElement.Elements())
        {
          // Child names must be unique. A repeated name makes Add throw, which ends the loop, so
          // the result holds only the children read before the duplicate.
          dict.Add(node.Name.ToString(), node.Value);
        }

      }
      catch (Exception e)
      {
        logger.Error(@"Failed to get elements from the file: {0}. Error: {1}.", xmlFileUrl, e.Message);
      }

      return dict;
    }

    /// <summary>
    /// Create new xml document file
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static void CreateXML(string xmlFileUrl, Enum root, Dictionary<string, object> dict)
    {
      // Nothing is written for an empty path or an empty dictionary, so an existing file is left
      // as it was.
      if (string.IsNullOrEmpty(xmlFileUrl) || dict == null || dict.Count == 0)
      {
        return;
      }

      XDocument xml;

      try
      {
        // Builds a root element with one child per pair; with root faxinfo, {locked: 0} gives
        // <faxinfo><locked>0</locked></faxinfo>. A key that is not a valid XML name makes XElement
        // throw.
        XElement builder = new XElement(root.ToString());
        foreach (KeyValuePair<string, object> pair in dict)
        {
          builder.Add(new XElement(pair.Key, pair.Value));
        }

        xml = new XDocument(builder);
      }
      catch (Exception e)
      {
        logger.Error(@"Failed to insert new service nodes to file: {0}. Error: {1}.", xmlFileUrl, e.Message);
        // After a failed build the document is null, and HandleXDocument.Instance.Write receives
        // that null. methodLock is not taken on this path.
        xml= null;
      }

      HandleXDocument.Instance.Write(xml, xmlFileUrl);
    }

    /// <summary>
    /// Read xml document from file
    /// </summary>
    public static XDocument ReadXDocument(string xmlFileUrl)
    {
      // Every XML read in this class goes through here, and each caller treats a null result as a
      // missing or unreadable file.
      return HandleXDocument.Instance.Read(xmlFileUrl);
    }

    /// <summary>
    /// Write xml document to file
    /// </summary>
    public static bool WrietXDocument(XDocument xml, string xmlFileUrl)
    {
      // Returns false without touching the file when xml or the path is missing. Otherwise it
      // returns true only if Save completes.
      if (xml == null)
      {
        return false;
      }

      if (string.IsNullOrEmpty(xmlFileUrl))
      {
        return false;
      }

      bool res = false;
      // The write lock serializes saves made through this method across threads. It is released in
      // finally even when Save throws.
      methodLock.EnterWriteLock();
      try
      {
        xml.Save(xmlFileUrl);

        logger.Trace(@"Xml successfully saved: {0}.", xmlFileUrl);
        res = true;
      }
      catch (Exception e)
      {
        logger.Error(@"Failed to write to XML file: '{0}'. Error: {1}.", xmlFileUrl, e.Message);
        res = false;
      }
      finally
      {
        methodLock.ExitWriteLock();
      }

      return res;
    }

    /// <summary>
    /// Gets the xml node value
    /// </summary>
    public static int GetNodeIntValue(string xmlFileUrl, FaxElements el)
    {
      // Reads the node under faxinfo as an int. A missing file, a missing node or non-numeric text
      // all give 0.
      return GetInt(GetNodeValue(xmlFileUrl, el), 0);
    }

    public static int GetNodeIntValue(string xmlFileUrl, Enum root, Enum el)
    {
      return GetInt(GetNodeValue(xmlFileUrl, root, el), 0);
    }

    /// <summary>
    /// Shortcut that uses faxinfo as the root element.
    /// </summary>
    public static string GetNodeValue(string xmlFileUrl, FaxElements el)
    {
      return GetNodeValue(xmlFileUrl, FaxElements.faxinfo, el);
    }

    /// <summary>
    /// Gets the xml node value
    /// </summary>
    public static string GetNodeValue(string xmlFileUrl, Enum root, Enum el)
    {
      //open file and parse
      XDocument xml = ReadXDocument(xmlFileUrl);

      if (xml == null)
      {
        return string.Empty;
      }

      try
      {
        // Looks only at the direct children of the first element named root. An absent root makes
        // First() throw, which is logged. An absent child gives an empty string, so callers cannot
        // tell a missing node from an empty one.
        IEnumerable<XElement> descendantElementList = xml.Descendants(root.ToString());
        XElement faxElement = descendantElementList.First();
        XElement node = faxElement.Element(el.ToString());

        return node == null ? string.Empty : node.Value;
      }
      catch (Exception e)
      {
        logger.Error(@"Failed to get string element '{0}' in the file: {1}. Error: {2}.", el.ToString(), xmlFileUrl, e.Message);
      }

      return string.Empty;
    }

    /// <summary>
    /// Adds element under root only when no child of that name exists yet; an existing child keeps
    /// its value (add true, update false).
    /// </summary>
    public static bool AppendNodeValue(string xmlFileUrl, Enum root, string element, object value)
    {
      return AppendNodeValues(xmlFileUrl, root, new Dictionary<string, object> { { element, value } });
    }

    /// <summary>
    /// Same add-only mode, applied to several children at once.
    /// </summary>
    public static bool AppendNodeValues(string xmlFileUrl, Enum root, Dictionary<string, object> value)
    {
      return SetNodeElementValues(xmlFileUrl, root, value, true, false);
    }

    /// <summary>
    /// Takes only the element and uses faxinfo as the root.
    /// </summary>
    public static bool SetNodeElementValue(string xmlFileUrl, Enum el, object value)
    {
      return SetNodeElementValue(xmlFileUrl, FaxElements.faxinfo, el.ToString(), value);
    }

    public static bool SetNodeElementValue(string xmlFileUrl, Enum root, Enum el, object value)
    {
      return SetNodeElementValue(xmlFileUrl, root, el.ToString(), value);
    }

    /// <summary>
    /// Wraps the single name and value in a dictionary and uses the update-only mode of
    /// SetNodeElementValues. An existing child gets the new value, and a missing one is not
    /// created.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool SetNodeElementValue(string xmlFileUrl, Enum root, string el, object value)
    {
      return SetNodeElementValues(xmlFileUrl, root, new Dictionary<string, object> { { el.ToString(), value } });
    }

    public static bool SetNodeElementValues(string xmlFileUrl, Enum root, Dictionary<Enum, object> value)
    {
      // Unlike the other overloads, this one also checks that the file exists before it turns the
      // enum keys into their names.
      if (string.IsNullOrEmpty(xmlFileUrl) || !File.Exists(xmlFileUrl) || value == null || value.Count == 0)
      {
        return false;
      }

      Dictionary<string, object> dict = ConvertDictionaryKeyEnaumToKeyString(value);
      return SetNodeElementValues(xmlFileUrl, root, dict);
    }

    public static bool SetNodeElementValues(string xmlFileUrl, Enum root, Dictionary<string, object> value)
    {
      // Default mode: update existing children and never add new ones.
      return SetNodeElementValues(xmlFileUrl, root, value, false, true);
    }

    /// <summary>
    /// Core writer behind all the Set and Append overloads. It reads the file and finds the first
    /// root element. For each pair it adds a missing child when add is true and overwrites an
    /// existing child when update is true. Values pass through GetString, so null becomes an empty
    /// string and text is trimmed. The file is saved only if at least one child changed, and the
    /// result is then the save's result. The result is false when nothing changed, the file could
    /// not be read, the dictionary was empty or root was absent.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool SetNodeElementValues(string xmlFileUrl, Enum root, Dictionary<string, object> value, bool add, bool update)
    {
      //open file and parse
      XDocument xml = ReadXDocument(xmlFileUrl);

      if (xml == null)
      {
        return false;
      }

      if (value == null || value.Count == 0)
      {
        return false;
      }

      try
      {
        IEnumerable<XElement> descendantElementList = xml.Descendants(root.ToString());
        XElement faxElement = descendantElementList.First();

        bool changed = false;
        foreach (KeyValuePair<string, object> pair in value)
        {
          string elementName = pair.Key;
          string elementValue = GetString(pair.Value, string.Empty);
          // Each pair has its own try. An element name that XElement rejects is logged and
          // skipped, and the remaining pairs are still applied.
          try
          {
            XElement node = faxElement.Element(elementName);
            if (node == null)
            {
              // With add false, a missing child is skipped. For example, update-only mode with
              // {locked: 3} on a file that has no <locked> child leaves the file untouched and
              // returns false.
              if (!add)
              {
                logger.Debug(@"Failed to set new value: '{0}' to undefined node: '{1}' of the file: {2}", elementValue, elementName, xmlFileUrl);
                continue;
              }
              
              faxElement.Add(new XElement(elementName, elementValue));
            }
            else
            {
              // With update false, an existing child keeps its value; this is how AppendNodeValues
              // avoids overwriting.
              if (!update)
              {
                continue;
              }
              node.Value = elementValue; 
            }

            changed = true;
            
            logger.Trace(@"Setted new value: '{0}' to node: '{1}'", elementValue, elementName);
          }
          catch (Exception e)
          {
            logger.Error(@"Failed to set to node '{0}' new value '{1}' in the file: {2}. Error: {3}.", elementName, elementValue, xmlFileUrl, e.Message);
          }
        }

        // There is no save when every pair was skipped or failed, so the file's content and
        // timestamp stay as they were.
        if (changed)
        {
          return HandleXDocument.Instance.Write(xml, xmlFileUrl);
        }
      }
      catch (Exception e)
      {
        logger.Error(@"Failed to set to nodes new values in the file: {0}. Error: {1}.", xmlFileUrl, e.Message);
      }


      return false;
    }

    /// <summary>
    /// Turns enum keys into their names. Two keys from different enum types with the same name
    /// collide: Add throws, the exception is swallowed and the first key's value is kept. Null or
    /// empty input gives an empty dictionary, never null.
    /// </summary>
    public static Dictionary<string, object> ConvertDictionaryKeyEnaumToKeyString(Dictionary<Enum, object> value)
    {
      Dictionary<string, object> dict = new Dictionary<string, object>();
      if (value == null || value.Count == 0)
      {
        return dict;
      }

      foreach (KeyValuePair<Enum, object> pair in value)
      {
        try
        {
          dict.Add(pair.Key.ToString(), pair.Value);
        }
        catch
        {
        }
      }

      return dict;
    }



    /// <summary>
    /// Moves the file named by id with each FaxExtensions value from sourceFolder to destFolder.
    /// IsFilesLocked runs first and may also raise or reset the 'locked' counter in xmlFileUrl; a
    /// true answer stops the method before anything moves. A failed single move is only logged, and
    /// MoveFile reports a missing source file as success. The result is therefore true whenever the
    /// lock check passes, destFolder can be created and nothing throws.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool MoveFiles(string id, string sourceFolder, string destFolder, string xmlFileUrl)
    {
      bool res = false;
      try
      {
        if (IsFilesLocked(id, sourceFolder, xmlFileUrl))
        {
          return false;
        }

        if (!FoldersBase.CreateDir(destFolder))
        {
          return false;
        }

        foreach (FaxExtensions ext in DllEnums.GetValues<FaxExtensions>())
        {
          if (!MoveFile(FoldersBase.GetFileName(id, ext), sourceFolder, destFolder))
          {
            logger.Warn(@"!!!!!!!!!!!!!!  FAILED TO MOVE FAX FILES '{0}' from '{1}' to '{2}'. Continue next.", id, sourceFolder, destFolder);
          }
        }
        
        res = true;
        logger.Trace(@"Succeeded to move the fax files '{0}' from '{1}' to '{2}'", id, sourceFolder, destFolder);
      }
      catch (Exception exception)
      {
        logger.Error(@"Failed to move files from '{0}' to '{1}'. Error: {2}.", sourceFolder, destFolder, exception.Message);
      }

      return res;
    }

    /// <summary>
    /// Every file is checked for a lock before any file is moved, so one locked file leaves all of
    /// them in place and returns false. After that, each file is moved even if an earlier one
    /// failed. The res &amp;= step makes the result true only if every MoveTo succeeded.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool MoveFiles(string[] files, string destFolder)
    {
      bool res = false;
      try
      {
        if (string.IsNullOrEmpty(destFolder))
        {
          logger.Warn("Try to move files to empty folder: {0}.", destFolder);
          return false;
        }

        if (files == null || files.Length == 0)
        {
          logger.Warn("Try to move no files to folder: {0}.", destFolder);
          return false;
        }

        foreach (string file in files)
        {
          if (IsFileLocked(file))
          {
            logger.Warn("Try to move no LOCKED file: {0}  to folder: {1}.", file, destFolder);
            return false;
          }
        }

        // The result of CreateDir is not checked here. MoveTo creates the folder again and reports
        // its own failure through its result.
        FoldersBase.CreateDir(destFolder);
        res = true;
        foreach (string filepath in files)
        {
           // destFolder normally has no extension, so MoveTo treats it as a folder and each file
           // keeps its own name.
           res &= MoveTo(filepath, destFolder);
        }
      }
      catch (Exception exception)
      {
        logger.Error(@"Failed to move files from  to '{0}'. Error: {1}.", destFolder, exception.Message);
      }
      return res;
    }

    /// <summary>
    /// Uses the same lock check and folder creation as MoveFiles, but copies with Copy, which does
    /// not overwrite, so a file already at the destination counts as copied. Files missing from the
    /// source are skipped. Copy failures are logged and do not change the true result.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool CopyFiles(string id, string sourceFolder, string destFolder, string xmlFileUrl)
    {
      bool res = false;

      try
      {
        if (IsFilesLocked(id, sourceFolder, xmlFileUrl))
        {
          return false;
        }

        if (!FoldersBase.CreateDir(destFolder))
        {
          return false;
        }

        string fileName = "";


        foreach (FaxExtensions ext in DllEnums.GetValues<FaxExtensions>())
        {
          //file name
          fileName = FoldersBase.GetFilePath(sourceFolder, id, ext);

          //file exists and is valid
          if (File.Exists(fileName) && !Copy(fileName, FoldersBase.GetFilePath(destFolder, id, ext)))
          {
            logger.Warn("!!!!!!!!!!!!!! Failed  TO MOVE FAX FILE '{0}' from '{1}' to '{2}'", fileName, sourceFolder, destFolder);
          }
        }

        res = true;

        //done
        logger.Trace(@"Succeeded to move the fax files '{0}' from '{1}' to '{2}'", id, sourceFolder, destFolder);
      }
      catch (Exception exception)
      {
        logger.Error(@"Failed to move files from '{0}' to '{1}'. Error: {2}.", sourceFolder, destFolder, exception.Message);
      }

      return res;
    }


    /// <summary>
    /// Moves one file by name between folders. A missing source file returns true, so an absent
    /// extension is not treated as an error. If the destination already exists, the source is
    /// deleted and the existing destination is kept unchanged. The result is whether the
    /// destination file exists afterwards.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool MoveFile(string fileName, string sourceFolder, string destFolder)
    {
      if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(sourceFolder) || string.IsNullOrEmpty(destFolder))
      {
        logger.Warn("Invalid method params: source folder: {0}, destination folder: {1}, file name: {2}", sourceFolder, destFolder, fileName);
        return false;
      }

      //current name
      string oldFilePath = FoldersBase.GetFilePath(sourceFolder, fileName);

      if (!File.Exists(oldFilePath))
      {
        logger.Warn("Not found source file: {0}  --> to move to new destination folder: {1}", oldFilePath, destFolder);
        return true;
      }

      // The result of CreateDir is not checked. A missing folder shows up as a File.Move exception
      // and then a false result.
      FoldersBase.CreateDir(destFolder);

      //new name
      string destFilePath = FoldersBase.GetFilePath(destFolder, fileName);

      try
      {
        if (File.Exists(destFilePath))
        {
          logger.Info("Move file ignored. New File exist: {0}. Delete source file: {1}", destFilePath, oldFilePath);
          Remove(oldFilePath);
        }
        else
        {
          File.Move(oldFilePath, destFilePath);
          logger.Trace("Succeeded to move file: '{0}', from folder: '{1}', to new folder: '{2}'.", fileName, sourceFolder, destFolder);
        }
      }
      catch (Exception exception)
      {
        logger.Error("Failed to move file: '{0}', from folder: '{1}', to new folder: '{2}'. Error: '{3}'.", fileName, sourceFolder, destFolder, exception.Message);
      }

      bool res = File.Exists(destFilePath);
      if (res)
      {
        logger.Info("Succeeded to move file: '{0}', from folder: '{1}', to new folder: '{2}'.", fileName, sourceFolder, destFolder);
      }
      else
      {
        logger.Warn("Failed to move file: '{0}', from folder: '{1}', to new folder: '{2}'.", fileName, sourceFolder, destFolder);
      }
      return res;
    }

    /// <summary>
    /// destFilePath may also be a folder; MoveTo decides by whether the last path segment has an
    /// extension.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool MoveFile(string oldFilePath, string destFilePath)
    {
      return MoveTo(oldFilePath, destFilePath);
    }

    /// <summary>
    /// FileInfo form of the same move, with the same folder-or-file rule for destFilePath.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool MoveFile(FileInfo info, string destFilePath)
    {
      return MoveTo(info, destFilePath);
    }


    /// <summary>
    /// Moves the directory under toFolder and keeps its name, so C:\in\123 with toFolder C:\done
    /// ends at C:\done\123. An existing directory at that spot is first deleted with all its
    /// content, so the moved one replaces it. Directory.Move needs both paths on the same volume; a
    /// failure is logged and gives false.
    /// </summary>
    public static bool MoveDirectoryFolder(DirectoryInfo from, string toFolder)
    {
      if (from == null || !from.Exists || string.IsNullOrEmpty(toFolder))
      {
        return false;
      }

      string destFolder = toFolder;
      try
      {
        destFolder = Path.Combine(toFolder, from.Name);

        DirectoryInfo destInfo = new DirectoryInfo(destFolder);
        if (destInfo.Exists)
        {
          destInfo.Delete(true);
        }

        Directory.Move(from.FullName, destFolder);
        bool res = Directory.Exists(destFolder);
        if (res)
        {
          logger.Info("Successful to move the directory: {0} to new location: {1}.", from.FullName, destFolder);
        }
        else
        {
          logger.Error("Failed to move the directory: {0} to new location: {1}.", from.FullName, destFolder);
        }

        return res;
      }
      catch (Exception e)
      {
        logger.Error("Failed to move directory: {0} to {1}. Error: {2}", from.FullName, destFolder, e.Message);
      }

      logger.Warn("Failed to move directory from: {0} ==>  to: {1}", from.FullName, destFolder);

      return false;
    }


    /// <summary>
    /// Check locked files
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool IsFilesLocked(string id, string sourceFolder, string xmlFileUrl)
    {
      // Checks each file named by id and a FaxExtensions value, and uses the 'locked' node of
      // xmlFileUrl as a retry counter. On the first locked file whose counter is below
      // MAX_REACHED, it adds one and returns true. Once the counter has reached 5, it writes an
      // event log error and goes on to the next file as if this one were free. If the loop
      // finishes, the counter is set back to 0 and false is returned.
      try
      {
        //file name
        string fileName;
        foreach (FaxExtensions ext in DllEnums.GetValues<FaxExtensions>())
        {
          //file name
          fileName = FoldersBase.GetFilePath(sourceFolder, FoldersBase.GetFileName(id, ext));

          if (IsFileLocked(fileName))
          {
            logger.Warn("File locked : '{0}'.", fileName);

            int cnt = GetNodeIntValue(xmlFileUrl, FaxElements.locked);
            // Example with a file that stays locked: calls one to five see counters 0 to 4, each
            // returns true and stores 1 to 5. The sixth call sees 5 and logs. If no other file is
            // locked, it returns false and resets the counter to 0, which lets the caller go
            // ahead.
            if (IsMaxReached(xmlFileUrl, FaxElements.locked))
            {
              string msg = FormatString("The file '{0}' locked max = '{1}' times. Unlock the file.", fileName, MAX_REACHED);
              logger.Warn(msg);
              EventLogCls.Instance().WriteToEventLog(AppInfo.Instance().EventViwerName, msg, EventLogEntryType.Error);
            }
            else
            {
              IncrementNodeElement(xmlFileUrl, FaxElements.locked);
              return true;
            }
          }
        }
      }
      catch (Exception exception)
      {
        logger.Error("Failed to check locked files in the folder: '{0}'. Error: {1}.", sourceFolder, exception.Message);
        // An error during the check counts as locked, so MoveFiles and CopyFiles stop without
        // touching the files.
        return true;
      }

      logger.Trace("No locked files in the folder: '{0}' and file name: '{1}'.", sourceFolder, id);
      // Reached only when no file blocked the call, including after the limit was hit. This write
      // only updates an existing node.
      SetNodeElementValue(xmlFileUrl, FaxElements.locked, 0);
      return false;
    }

    /// <summary>
    /// Checks only the files directly in dir; a null or empty dir gives false. The first locked
    /// file returns true. An exception from IsFileLocked, such as access denied, also returns true.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool IsFilesLocked(string dir)
    {
      string[] files = GetFiles(dir, SearchOption.TopDirectoryOnly);
      if (files == null)
      {
        return false;
      }

      try
      {
        //file name
        foreach (string filepath in files)
        {
          if (IsFileLocked(filepath))
          {
            logger.Warn("File locked : '{0}'.", filepath);

            return true;
          }
        }
      }
      catch (Exception exception)
      {
        logger.Error("Failed to check locked files in the folder: '{0}'. Error: {1}.", dir, exception.Message);
        return true;
      }

      logger.Trace("No locked files in the folder: '{0}'.", dir);
      return false;
    }

    /// <summary>
    /// A file counts as locked when it cannot be opened for read and write with no sharing, and any
    /// IOException from that open means locked. The stream is opened only to probe and is closed in
    /// finally. A missing file gives false. Exceptions other than IOException, such as access
    /// denied, are not caught here and reach the caller.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool IsFileLocked(string fileUrl)
    {

      if (!File.Exists(fileUrl))
      {
        return false;
      }

      FileStream stream = null;
      FileInfo info = null;
      try
      {
        info = GetFileInfo(fileUrl);
        if(info != null && info.Exists)
        {
          stream = info.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
      }
      catch (IOException)
      {
        return true;
      }
      finally
      {
        try
        {
          if(stream != null)
          {
            stream.Close();
          }
        }
        catch(Exception e)
        {
          logger.Error("Finally failed (IsFileLocked) to close stream. Error: {0}", e.Message);
        }
      }

      return false;
    }


    


    /// <summary>
    /// Uses MAX_REACHED (5) as the limit.
    /// </summary>
    public static bool IsMaxReached(string xmlFileUrl, FaxElements el)
    {
      return IsMaxReached(xmlFileUrl, el, MAX_REACHED);
    }

    /// <summary>
    /// Reads el under faxinfo and compares with &gt;=. With max 5, a stored 5 or 6 counts as
    /// reached and 4 does not; a missing node reads as 0.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool IsMaxReached(string xmlFileUrl, FaxElements el, int max)
    {
      int value = GetNodeIntValue(xmlFileUrl, el);
      bool ret = value >= max;

      if (ret)
      {
        logger.Warn("MAX REACHED NODE: '{0}' COUNTER  = '{1}' in the file: {2}.", el.ToString(), value, xmlFileUrl);
      }

      return ret;
    }

    /// <summary>
    /// Gets the real service controller name where char case is not important 
    /// </summary>
    /// <param name="serviceName">service name</param>
    /// <returns>service name or null</returns>
    public static string GetRealServiceName(string serviceName)
    {
      // Returns the installed service's exact name, so "myservice" may come back as "MyService".
      // The result is null when no service matches.
      ServiceController controller = GetRealServiceByName(serviceName);
      if (controller == null)
      {
        return null;
      }

      try
      {
        return controller.ServiceName;
      }
      catch (Exception e)
      {
        logger.Error("Failed to get service name by incoorect case name: {0}. Error: {1}.", serviceName, e.Message);
      }

      return null;
    }

    /// <summary>
    /// Gets the real service controller name where char case is not important 
    /// </summary>
    /// <param name="serviceName">service name</param>
    /// <returns>service controller or null</returns>
    public static ServiceController GetRealServiceByName(string serviceName)
    {
      // The name is URL-decoded first, so "My%20Service" or "My+Service" searches for "My
      // Service". It is then compared with each installed service's name after ToLower on both
      // sides. The first match is returned still open, and the caller is responsible for closing
      // it. The result is null for an empty name, no match or an error while listing services.
      if (string.IsNullOrEmpty(serviceName))
      {
        return null;
      }

      try
      {
        serviceName = GetDecoded(serviceName);
        ServiceController[] services = ServiceController.GetServices();

        logger.Debug("Start to search real name by request name : {0}", serviceName);
        string requestName = serviceName.ToLower();
        foreach (ServiceController controller in services)
        {
          string realName = controller.ServiceName;
          logger.Trace("Real service name to compare: {0} with {1}", realName, serviceName);
          if (realName.ToLower().Equals(requestName))
          {
            logger.Debug("FOUND Real service name : {0} of the {1}", realName, serviceName);
            return controller;
          }
        }
      }
      catch (Exception e)
      {
        logger.Error("Failed to get service by incorrect case name: {0}. Error: {1}.", serviceName, e.Message);
      }

      logger.Debug("NOT    !!! FOUND Real service name : {0} ", serviceName);

      return null;
    }

    /// <summary>
    /// Returns the status name, such as "Running" or "Stopped", when the service is found.
    /// Otherwise it returns one of three fixed texts: "Service name is not defined." for an empty
    /// name, "Service is not installed." when the lookup finds nothing, or "Service get status
    /// failed." when reading the status throws. The controller is closed in finally on every path,
    /// including the early return.
    /// </summary>
    public static string GetServiceState(string serviceName)
    {
      //unknown reason
      string result = string.Empty;

      if (string.IsNullOrEmpty(serviceName))
      {
        result = "Service name is not defined.";
      }
      else
      {
        ServiceController ctl = null;

        //no reason
        result = "Service is not installed.";
        try
        {
          ctl = GetRealServiceByName(serviceName);
          if (ctl != null)
          {
            ServiceControllerStatus status = ctl.Status;
            logger.Debug("Found service: '{0}' and status: '{1}'.", serviceName, status);

            return status.ToString();
          }
          logger.Error("Service: '{0}' is not installed'.", serviceName);
        }
        catch (Exception exception)
        {
          logger.Error("Failed to get status of the service: '{0}'. Error: '{1}'", serviceName, exception.Message);

          result = "Service get status failed.";
        }
        finally
        {
          try
          {
            if(ctl != null)
            {
              ctl.Close();
            }
          }
          catch (Exception e)
          {
            logger.Error("Finally failed (GetServiceState) to close service controller. Error: {0}", e.Message);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// True only when GetRealServiceByName finds the service by its case-insensitive, URL-decoded
    /// name. The controller is closed before returning.
    /// </summary>
    public static bool IsServiceInstalled(string serviceName)
    {
      bool result = false;

      if (string.IsNullOrEmpty(serviceName))
      {
        logger.Warn("Service name is not defined.");
      }
      else
      {
        ServiceController ctl = null;

        try
        {
          ctl = GetRealServiceByName(serviceName);
          result = (ctl == null ? false : true);
        }
        catch (Exception exception)
        {
          logger.Error("Failed to find installed or existing service: '{0}'. Error: '{1}'", serviceName, exception.Message);
        }
        finally
        {
          try
          {
            if (ctl != null)
            {
              ctl.Close();
            }
          }
          catch (Exception e)
          {
            logger.Error("Finally failed (IsServiceInstalled) to close service controller. Error: {0}", e.Message);
          }
        }
      }
      return result;
    }


    /// <summary>
    /// Sends one ICMP echo with the default timeout of the Ping class. Any reply status other than
    /// Success gives false, as does an exception, for example when the host name cannot be
    /// resolved.
    /// </summary>
    public static bool PingIP(string serverIp)
    {
      bool ret = false;
      try
      {
        Ping pingSender = new Ping();
        PingReply reply = pingSender.Send(serverIp);
        ret = reply.Status == IPStatus.Success;

        if (ret)
        {
          logger.Info("Server: '{0}' is in running state", serverIp);
        }
        else
        {
          logger.Warn("Server: '{0}' is NOT run. Ping state result: '{1}.'", serverIp, reply.Status);
        }
      }
      catch (Exception e)
      {
        logger.Error("Failed to ping server: '{0}'. Error: '{1}'.", serverIp, e.Message);
      }

      return ret;
    }

    /// <summary>
    /// Validates the name first. Any code other than _200 from IsServiceNameValid is returned as it
    /// is, without an attempt to start; StopService below does the same before stopping.
    /// </summary>
    public static HttpError StartService(string serviceName, int serviceWaitTimeout)
    {
      HttpError result = IsServiceNameValid(serviceName);

      if (result == HttpError._200)
      {
        result = StartStopService(serviceName, true, serviceWaitTimeout);
      }

      return result;
    }

    public static HttpError StopService(string serviceName, int serviceWaitTimeout)
    {
      HttpError result = IsServiceNameValid(serviceName);

      if (result == HttpError._200)
      {
        result = StartStopService(serviceName, false, serviceWaitTimeout);
      }

      return result;
    }

    /// <summary>
    /// Result codes: _200 when the service ends in the wanted state, and _403 when the wait
    /// returned but the state differs. _503, the initial value, is kept on any exception. That
    /// includes a timeout thrown by WaitForStatus and a service that was not found, where the null
    /// controller makes the Status read throw. Start is sent only if the service is not Running and
    /// Stop only if it is Running, so asking for the current state just waits and returns _200.
    /// </summary>
    public static HttpError StartStopService(string serviceName, bool start, int serviceWaitTimeout)
    {
      string state = start ? "start" : "stop";
      ServiceController ctl = null;
      HttpError result = HttpError._503;
      try
      {
        ctl = GetRealServiceByName(serviceName);

        logger.Trace("Try to {0} service: '{1}'", state, serviceName);
        if (start)
        {
          //start signal
          if (ctl.Status != ServiceControllerStatus.Running)
          {
            ctl.Start();
          }
        }
        else
        {
          //stop signal
          if (ctl.Status == ServiceControllerStatus.Running)
          {
            ctl.Stop();
          }
        }

        //wait for success
        logger.Trace("Wait {0} service: '{1}' result for a {2} seconds", state, serviceName, serviceWaitTimeout);
        ServiceControllerStatus specifiedStatus = start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        // A positive timeout is in seconds, so 30 gives a 30-second wait. Zero or less waits
        // without limit.
        if (serviceWaitTimeout > 0)
        {
          TimeSpan timeout = TimeSpan.FromSeconds(serviceWaitTimeout);
          ctl.WaitForStatus(specifiedStatus, timeout);
        }
        else
        {
          ctl.WaitForStatus(specifiedStatus);
        }

        bool ok =  (ctl.Status == (start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped));
        result = ok ? HttpError._200 : HttpError._403;
      }
      catch (Exception exception)
      {
        logger.Error("Failed to {0} service: '{1}'. Error: '{2}'", state, serviceName, exception.Message);
        // The failure is also written to the event log named by AppInfo.
        Helper.Write2EventlogErr(AppInfo.Instance().EventViwerName, FormatString("Failed to {0} service: '{1}'. Error: '{2}'", state, serviceName, exception.Message));
      }
      finally
      {
        try
        {
          if (ctl != null)
          {
            ctl.Close();
            ctl.Dispose();
          }
        }
        catch (Exception e)
        {
          logger.Error("Finally failed (StartStopService) to close service controller. Error: {0}", e.Message);
        }
      }

      return result;
    }


    /// <summary>
    /// Stops and then starts the service within one shared time budget of serviceWaitTimeout
    /// seconds. It returns the validation code when the name is invalid and _200 after a clean
    /// restart. It returns _408 when either wait times out and _403 for any other error.
    /// </summary>
    public static HttpError RestartService(string serviceName, int serviceWaitTimeout)
    {
      HttpError result = IsServiceNameValid(serviceName);
      if (result != HttpError._200)
      {
        return result;
      }

      logger.Trace("Start to restart service: '{0}'", serviceName);
      
      ServiceController ctl = null;

      try
      {
        // Builds the controller from the decoded name; the case-insensitive lookup was used only
        // for validation.
        ctl = new ServiceController(GetDecoded(serviceName));
        
        int tickStart = Environment.TickCount;
        TimeSpan serviceTimeOut = TimeSpan.FromSeconds(serviceWaitTimeout);
        //STOP SERVICE
        logger.Trace("Try to stop service: '{0}'", serviceName);

        if (ctl.Status == ServiceControllerStatus.Running)
        {
          ctl.Stop();
        }

        ctl.WaitForStatus(ServiceControllerStatus.Stopped, serviceTimeOut);

        //calculale timeouts
        int tickStop = Environment.TickCount;
        // The start gets what is left of the budget, measured with Environment.TickCount in
        // milliseconds. With 30 seconds and a stop that took 12,000 ms, the start wait is 30*1000
        // - 12000 = 18,000 ms.
        serviceTimeOut = TimeSpan.FromMilliseconds(serviceWaitTimeout*1000 - (tickStop - tickStart));
        
        //START SERVICE
        logger.Trace("Try to start service: '{0}'", serviceName);
        if (ctl.Status != ServiceControllerStatus.Running)
        {
          ctl.Start();
        }

        ctl.WaitForStatus(ServiceControllerStatus.Running, serviceTimeOut);
      }
      catch (System.ServiceProcess.TimeoutException exception)
      {
        logger.Error("Failed to restart service: '{0}'. Timeout Error: '{1}'", serviceName, exception.Message);
        result = HttpError._408;
        Helper.Write2EventlogErr(AppInfo.Instance().EventViwerName, FormatString("Failed to restart service: '{0}'. Timeout Error: '{1}'", serviceName, exception.Message));
      }
      catch (Exception exception)
      {
        logger.Error("Failed to restart service: '{0}'. Error: '{1}'", serviceName, exception.Message);
        result = HttpError._403;
        Helper.Write2EventlogErr(AppInfo.Instance().EventViwerName, FormatString("Failed to restart service: '{0}'. Error: '{1}'", serviceName, exception.Message));
      }
      finally
      {
        try
        {
          if(ctl !=null)
          {
            ctl.Close();
            ctl.Dispose();
          }
        }
        catch (Exception e)
        {
          logger.Error("Finally failed (RestartService) to close service controller. Error: {0}", e.Message);
        }
      }
      
      return result;
    }


    /// <summary>
    /// Maps a name to a code: _400 for null or empty, _200 when the service is found, and _503 (the
    /// initial value) when it is not installed. It gives _403 when reading the found service's
    /// status throws. The found controller is used only to log its status and is closed in finally.
    /// </summary>
    public static HttpError IsServiceNameValid(string serviceName)
    {
      HttpError result = HttpError._503;
      string error = string.Empty;

      if (string.IsNullOrEmpty(serviceName))
      {
        result = HttpError._400;
        error = "Service name is not defined.";
        logger.Warn("Method to restart service failed. Error: {0}.", error);

      }
      else
      {

        ServiceController ctl = null;
        try 
	      {
          ctl = GetRealServiceByName(serviceName);
          if (ctl == null)
          {
            logger.Warn("Service: '{0}' was not installed.", serviceName);
          }
          else
          {
            logger.Warn("Service: '{0}' status = {1}.", serviceName, ctl.Status);
            result = HttpError._200;
          }
	      }
        catch (Exception exception)
	      {
          result = HttpError._403;
          logger.Error("Failed to find installed or existing service: '{0}'. Error: '{1}'", serviceName, exception.Message);
	      }
        finally
        {
          try
          {
            if (ctl != null)
            {
              ctl.Close();
            }
          }
          catch (Exception e)
          {
            logger.Error("Finally failed (IsServiceNameValid) to close service controller. Error: {0}", e.Message);
          }
        }

        if (result != HttpError._200)
        {
          logger.Warn("Failed to find installed or existing service: '{0}'", serviceName);
        }
      }

      return result;
    }


    /// <summary>
    /// Returns Stopped both for a stopped service and when the name is invalid or the status read
    /// fails, so callers cannot tell these cases apart. Read errors also go to the event log.
    /// </summary>
    public static ServiceControllerStatus GetProccessStatus(string serviceName)
    {
      HttpError result = IsServiceNameValid(serviceName);
      ServiceControllerStatus status = ServiceControllerStatus.Stopped;
      if (result == HttpError._200)
      {
        ServiceController ctl = null;
        try
        {
          serviceName = GetDecoded(serviceName);
          ctl = new ServiceController(serviceName);

          logger.Trace("Try to get service: '{0}' process status.", serviceName);
          status = ctl.Status;
        }
        catch(Exception exception)
        {
          logger.Error("Failed to get service: '{0}' status. Error: '{1}'", serviceName, exception.Message);
          Helper.Write2EventlogErr(AppInfo.Instance().EventViwerName, FormatString("Failed to get service: '{0}' status. Error: '{1}'", serviceName, exception.Message));
        }
        finally
        {
          try
          {
            if(ctl != null)
            {
              ctl.Close();
              ctl.Dispose();
            }
          }
          catch (Exception e)
          {
            logger.Error("Finally failed (GetProccessStatus) to close service controller. Error: {0}", e.Message);
          }
        }
      }

      return status;
    }


    /// <summary>
    /// Get local Ip address
    /// </summary>
    /// <returns></returns>
    public static string GetLocalIPAddress()
    {
      string localIP = "";

      try
      {
        IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (IPAddress ip in host.AddressList)
        {
          if (ip.AddressFamily == AddressFamily.InterNetwork)
          {
            localIP = ip.ToString();
          }
        }
      }
      catch (Exception e)
      {
        logger.Error("Failed to get local IP address. Error: '{0}'", e.Message);
      }

      return localIP;
    }

    /// <summary>
    /// extension is used as the search pattern, for example "*.xml", in the top directory only. A
    /// null or empty folder gives null and a failed listing gives an empty array, so callers must
    /// handle both.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string[] GetFiles(string folder, string extension)
    {
      string[] files = null;
      if (!string.IsNullOrEmpty(folder))
      {
        try
        {
          files = System.IO.Directory.GetFiles(folder, extension, SearchOption.TopDirectoryOnly);
          if (files.Length > 0)
          {
            logger.Trace("Get files from: {0}, with extension: {1}  ==  {2}.", folder, extension, FilesToString(files));
          }
        }
        catch (Exception exception)
        {
          logger.Error("Failed to get files from: {0}, with extension: {1}. Error: {2}.", folder, extension, exception.Message);
          files = new string[0];
        }
      }

      return files;
    }

    /// <summary>
    /// Lists all files, with option choosing the top level only or a recursive search. It follows
    /// the same null versus empty-array rules as the overload above.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string[] GetFiles(string folder, SearchOption option)
    {
      string[] files = null;
      if (!string.IsNullOrEmpty(folder))
      {
        try
        {
          files = Directory.GetFiles(folder, "*.*", option);
          if (files.Length > 0)
          {
            logger.Trace("Get files from: {0}  ==  {1}.", folder, FilesToString(files));
          }
        }
        catch (Exception exception)
        {
          logger.Error("Failed to get files from: {0}. Error: {1}.", folder, exception.Message);
          files = new string[0];
        }
      }

      return files;
    }

    /// <summary>
    /// Returns null for an empty folder name, a folder that does not exist or a listing error. An
    /// empty filter lists every file.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static FileInfo[]  GetFilesInfo(string folder, string filter)
    {
      FileInfo[] files = null;
      if (!string.IsNullOrEmpty(folder))
      {
        try
        {
          DirectoryInfo info = new DirectoryInfo(folder);
          if (info.Exists)
          {
            files = string.IsNullOrEmpty(filter) ? info.GetFiles(): info.GetFiles(filter);
          }
        }
        catch (Exception e)
        {
          logger.Error("Failed to get file from folder: '{0}' and filter: '{1}'. Error: '{2}'", folder, filter, e.Message);
        }
      }

      return files;
    }

    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static FileInfo[] GetFilesInfo(string folder)
    {
      return GetFilesInfo(folder, "*.*");
    }

    /// <summary>
    /// Joins paths with ", ", so ["a.xml", "b.txt"] gives "a.xml, b.txt". files must not be null,
    /// because its Length is read outside the try.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string FilesToString(string[] files)
    {
      if (files.Length > 0)
      {
        StringBuilder builder = new StringBuilder();
        try
        {
          foreach (var item in files)
          {
            if (builder.Length > 0)
            {
              builder.Append(@", ");
            }
            builder.Append(item);
          }
        }
        catch (Exception exception)
        {
          logger.Error("Failed to write files to string. Error: '{0}'.", exception.Message);
        }

        return builder.ToString();
      }

      return string.Empty;
    }

    /// <summary>
    /// Lists *.xml files and then *.txt files, with the enum member names giving the extensions, so
    /// xml files come first in the result. An empty folder name gives an empty array, never null.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string[] GetFaxTextFiles(string Folder)
    {
      string[] files = new string[0];
      if (!string.IsNullOrEmpty(Folder))
      {
        try
        {
          string[] xmls = GetFiles(Folder, FormatString("*.{0}", FaxExtensions.xml));
          string[] texts = GetFiles(Folder, FormatString("*.{0}", FaxExtensions.txt));

          files = new string[texts.Length + xmls.Length];
          xmls.CopyTo(files, 0);
          texts.CopyTo(files, xmls.Length);
        }
        catch (Exception e)
        {
          logger.Error("Failed to get text fax files from folder: '{0}'. Error: '{1}'", Folder, e.Message);
        }
      }

      return files;
    }

    /// <summary>
    /// If string.Format throws, for example on "{0} {1}" with a single argument, the template is
    /// returned unchanged, so formatting never throws to the caller. The typed overloads below
    /// follow the same rule for one to three string arguments; calls with other argument types land
    /// in this params version.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string FormatString(string formatString, params object[] parameters)
    {
      try
      {
        return string.Format(formatString, parameters);
      }
      catch (Exception e)
      {
        logger.Error("Failed to format the string: '{0}'. Error: '{1}'.", formatString, e.Message);
      }

      return formatString;
    }

    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string FormatString(string formatString, string arg0)
    {
      try
      {
        return string.Format(formatString, arg0);
      }
      catch (Exception e)
      {
        logger.Error("Failed to format the string: '{0}'. Error: '{1}'.", formatString, e.Message);
      }

      return formatString;
    }


    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string FormatString(string formatString, string arg0, string arg1)
    {
      try
      {
        return string.Format(formatString, arg0, arg1);
      }
      catch (Exception e)
      {
        logger.Error("Failed to format the string: '{0}'. Error: '{1}'.", formatString, e.Message);
      }

      return formatString;
    }

    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string FormatString(string formatString, string arg0, string arg1, string arg2)
    {
      try
      {
        return string.Format(formatString, arg0, arg1, arg2);
      }
      catch (Exception e)
      {
        logger.Error("Failed to format the string: '{0}'. Error: '{1}'.", formatString, e.Message);
      }

      return formatString;
    }

    /// <summary>
    /// Convert Dictionary to string
    /// </summary>
    /// <param name="dict">dictionary</param>
    /// <returns>joined sring</returns>
    public static string GetPairs(List<Pair> dict)
    {
      // Builds a query fragment that starts with "&": the pairs (a, "x y") and (b, "") give
      // "&a=x+y&b=". Values are URL-encoded with HttpUtility.UrlEncode, and keys are appended as
      // they are. A null First or Second makes a ToString() call throw. The result is then empty
      // for the whole list, because result is set only after the loop.
      string result = string.Empty;
      logger.Trace("Start to create  request URL parameters. Count = {0}.", dict != null ? dict.Count : 0);
      if (dict != null && dict.Count > 0)
      {
        logger.Trace("Start to create  request URL parameters.");

        StringBuilder builder = new StringBuilder();
        try
        {
          foreach (Pair pair in dict)
          {
            logger.Trace("Start to add new request URL parameters: {0} = {1}.", pair.First.ToString(), pair.Second.ToString());

            builder.Append("&");
            builder.Append(pair.First);
            builder.Append("=");

            if (string.IsNullOrEmpty(pair.Second.ToString()))
            {
              builder.Append(string.Empty);
            }
            else
            {
              builder.Append(HttpUtility.UrlEncode(pair.Second.ToString()));
            }
          }

          result = builder.ToString();
        }
        catch (Exception e)
        {
          logger.Error("Failed to create string from List. Error: '{0}'.", e.Message);
        }
      }

      logger.Trace("Finished to create  request URL parameters: '{0}'.", result);
      return result;
    }

    /// <summary>
    /// Get process id
    /// </summary>
    /// <param name="processName">process name</param>
    /// <returns>0 on error</returns>
    public static int GetProcessId(string processName)
    {
      // Returns the Id of the first process with that name, given without the .exe suffix as
      // Process.GetProcessesByName expects. It returns 0 when no such process runs or the lookup
      // fails.
      if (string.IsNullOrEmpty(processName))
      {
        return 0;
      }

      Process[] processes = GetProcessesByName(processName);

      if (processes == null)
      {
        return 0;
      }

      return processes[0].Id;
    }

    /// <summary>
    /// Like GetProcessId, but returns the Process object. It returns null when none is found or
    /// listing fails.
    /// </summary>
    public static Process GetProcess(string processName)
    {
      if (string.IsNullOrEmpty(processName))
      {
        return null;
      }

      try
      {
        Process[] processes = Process.GetProcessesByName(processName);

        return processes != null && processes.Length > 0 ? processes[0] : null;
      }
      catch (Exception exception)
      {
        logger.Error("Failed to get process by name: {0}. Error: '{1}'.", processName, exception.Message);
      }

      return null;
    }


    /// <summary>
    /// Get start time
    /// </summary>
    /// <param name="processName">process name</param>
    /// <returns>DateTime.MinValue on error</returns>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static DateTime GetStartTime(string processName)
    {
      // Returns the earliest StartTime among processes with this name, starting from now as the
      // upper bound. With no match, or when the first StartTime read throws, res stays false and
      // DateTime.MinValue is returned. An exception after a match keeps the earliest time seen so
      // far.
      bool res = false;
      DateTime startTime = DateTime.Now;

      if (!string.IsNullOrEmpty(processName))
      {
        try
        {
          Process[] processes = GetProcessesByName(processName);
          if (processes != null)
          {
            foreach (Process p in processes)
            {
              if (p.StartTime < startTime)
              {
                startTime = p.StartTime;
                res = true;
              }
            }
          }
        }
        catch (Exception exception)
        {
          logger.Error("Process {0} get start time is failed. Error: '{1}'", processName, exception.Message);
        }
      }

      if (!res)
      {
        return DateTime.MinValue;
      }

      return startTime;
    }


    /// <summary>
    /// Decode incoming string URL to UTF8
    /// </summary>
    /// <param name="value">decoded object</param>
    /// <returns></returns>
    public static string GetDecoded(object value)
    {
      // Trims the text through GetString, then URL-decodes it as UTF-8, so "a%20b" and "a+b" both
      // give "a b". Null or blank input gives an empty string.
      string result = GetString(value, string.Empty);
      if (string.IsNullOrEmpty(result))
      {
        return "";
      }

      try
      {
        result = HttpUtility.UrlDecode(result, Encoding.UTF8);
      }
      catch (Exception exception)
      {
        logger.Error("Failed to decode the value: '{0}' to UTF8. Error: '{1}'.", value, exception.Message);
      }

      return result;
    }
    /// <summary>
    /// Encode to URL
    /// </summary>
    /// <param name="value">encoded object</param>
    /// <returns></returns>
    public static string GetEncoded(object value)
    {
      // Reverse of GetDecoded: "a b" gives "a+b", and non-ASCII characters become %XX escapes of
      // their UTF-8 bytes.
      string result = GetString(value, string.Empty);
      if (string.IsNullOrEmpty(result))
      {
        return "";
      }

      try
      {
        result = HttpUtility.UrlEncode(result, Encoding.UTF8);
      }
      catch (Exception exception)
      {
        logger.Error("Failed to decode the value: '{0}' to UTF8. Error: '{1}'.", value, exception.Message);
      }

      return result;
    }

    public static FileInfo GetFileInfo(string path)
    {
      // An empty path logs the name of the calling method, taken from stack frame 1, and returns
      // null. A path that FileInfo rejects, such as one with invalid characters, also returns null
      // after logging.
      if (string.IsNullOrEmpty(path))
      {
        StackTrace st = new StackTrace();
        string func = st.GetFrame(1).GetMethod().Name;
        logger.Warn("Try to get FileInfo from empty file name!!! StackTrace: {0}", func);
        return null;
      }

      try
      {
        return new FileInfo(path);
      }
      catch (Exception e)
      {
        logger.Error("Failed to create FileInfo from file path: {0}. Error: '{1}'.", path, e.Message);
      }

      return null;
    }


    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool Copy(string sourceFileName, string destFileName)
    {
      // Never overwrites; an existing destination counts as success.
      return Copy(sourceFileName, destFileName, false);
    }



    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool Copy(string sourceFileName, string destFileName, bool overrideFile)
    {
      // Turns both paths into FileInfo objects. An empty or invalid path becomes null, and the
      // FileInfo overload then returns false.
      return Copy(GetFileInfo(sourceFileName), GetFileInfo(destFileName), overrideFile);
    }

    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool Copy(FileInfo sourceFileInfo, FileInfo destFileInfo, bool overrideFile)
    {
      // Requires an existing source and a non-null destination FileInfo; otherwise the result is
      // false.
      if (sourceFileInfo == null || !sourceFileInfo.Exists || destFileInfo == null)
      {
        return false;
      }

      string sourceFileName = sourceFileInfo.FullName;
      string destFileName = destFileInfo.FullName;

      try
      {
        //файл существует
        if (!overrideFile && destFileInfo.Exists)
        {
          return true;
        }

        //создаем папу назначения если она отсутствует
        DirectoryInfo destDir = destFileInfo.Directory;
        // The destination folder is created when it is missing, so the CopyTo below does not fail
        // on it.
        if (!destDir.Exists)
        {
          destDir.Create();
        }

        //copy file to temp first
        string tmpFolder = @"C:/temp";
        // The copy goes through C:/temp in two steps: source to C:/temp/<destination name>, then
        // that temp file to the destination, after which the temp file is removed. The temp path
        // depends only on the destination's name, so the Synchronized attribute is what keeps two
        // copies in this process from using it at once.
        FoldersBase.CreateDir(tmpFolder);

        string tmpFile = Combine(tmpFolder, destFileInfo.Name);
        FileInfo sourceFileTmpInfo = sourceFileInfo.CopyTo(tmpFile, true);

        FileInfo destinationFileInfo = null;
        if (sourceFileTmpInfo != null && sourceFileTmpInfo.Exists)
        {
          destinationFileInfo = sourceFileTmpInfo.CopyTo(destFileName, true);
          Remove(sourceFileTmpInfo);
        }

        // If the two-step copy did not produce the destination, the source is copied straight to
        // it with overwrite.
        if (destinationFileInfo == null || !destinationFileInfo.Exists)
        {
          destinationFileInfo = sourceFileInfo.CopyTo(destFileName, true);
        }
      }
      catch (Exception e)
      {
        logger.Error("COPY FAILED     COPY FAILED     COPY FAILED      COPY FAILED     COPY FAILED    COPY FAILED     COPY FAILED");
        logger.Error("Failed to copy file: {0} to new file: {1}. Error: '{2}'.", sourceFileName, destFileName, e.Message);
        return false;
      }
      // File.Exists checks the disk again, while destFileInfo's own Exists may still hold the
      // state read before the copy.
      bool res = File.Exists(destFileInfo.FullName);
      if (res)
      {
        logger.Info("Succeeded to copy file: {0} to new file: {1}", sourceFileName, destFileName);
      }
      else
      {
        logger.Warn("COPY FAILED     COPY FAILED     COPY FAILED      COPY FAILED     COPY FAILED    COPY FAILED     COPY FAILED");
        logger.Warn("Failed to copy files, from: {0} to: {1}. Unknown reason without exception.", sourceFileName, destFileName);
      }

      return res;
    }

    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool Remove(FileInfo[] infos)
    {
      // Tries every file even after a failure and returns true only if each Remove succeeded. Null
      // or empty input gives true.
      if(infos == null || infos.Length == 0)
      {
        return true;
      }
      int total = infos.Length;
      int cnt = 0;
      foreach(FileInfo info in infos)
      {
        if(Remove(info))
        {
          ++cnt;
        }
      }

      return total == cnt;
    }



    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool Remove(string fileName)
    {
      // An empty name counts as nothing to remove and returns true.
      if (string.IsNullOrEmpty(fileName))
      {
        return true;
      }

      return Remove(GetFileInfo(fileName));
    }

    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool Remove(FileInfo info)
    {
      // Null gives true, but a FileInfo for a file that does not exist gives false, because res is
      // set only after a delete. A file counts as removed when File.Exists no longer finds it.
      if(info == null)
      {
        return true;
      }
      string fullPath = "";
      bool res = false;
      try
      {
        fullPath = info.FullName;

        if(info.Exists)
        {
          info.Delete();
          
          res = !File.Exists(fullPath);
          if (res)
          {
            logger.Info("SUCCEEDED TO DELETED File: {0}.", fullPath);
          }
          else
          {
            logger.Info("FAILED TO DELETE WITH NO  EXCEPTION File: {0}.", fullPath);
          }
        }
      }
      catch (Exception e)
      {
        logger.Error("Failed to remove FileInfo item: {0}. Error = {1}. ", fullPath, e.Message);
      }

      return res;
    }


    /// <summary>
    /// Null counts as already removed.
    /// </summary>
    public static bool RemoveDirectory(DirectoryInfo dir)
    {
      return dir == null ? true : RemoveDirectory(dir.FullName);
    }

    /// <summary>
    /// Удаление папки
    /// </summary>
    /// <param name="folder">папка для удаления</param>
    /// <returns></returns>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool RemoveDirectory(string folder)
    {
      // Deletes the folder and everything in it. An empty name or a missing folder returns true.
      // Otherwise the result is whether the folder is gone afterwards, so a delete that throws
      // partway returns false.
      if (string.IsNullOrEmpty(folder))
      {
        return true;
      }

      if (!IsDirectoryExists(folder))
      {
        return true;
      }

      try
      {
        System.IO.Directory.Delete(folder, true);
      }
      catch (Exception e)
      {
        logger.Error("Failed to delete directory: {0}. Error: {1}", folder, e.Message);
      }

      return !IsDirectoryExists(folder);
    }

    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool IsDirectoryExists(string folder)
    {
      // A null or malformed path makes DirectoryInfo throw and gives false.
      try
      {
        DirectoryInfo dir = new DirectoryInfo(folder);
        return dir.Exists;
      }
      catch (Exception e)
      {
        logger.Error("Failed to delete directory: {0}. Error: {1}", folder, e.Message);
      }

      return false;
    }

    /// <summary>
    /// Copies files and then subfolders recursively into destination, creating it when needed.
    /// Existing files are kept, because Copy is called without overwrite. A failure in one file or
    /// in a subfolder is logged or ignored and the result stays true. The result is false only when
    /// source is missing, or when this level's listing or folder creation throws.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool CopyDirectory(DirectoryInfo source, DirectoryInfo destination)
    {
      if (source == null || !source.Exists || destination == null)
      {
        return false;
      }

      logger.Trace("Start to copy folder ({0}) to ({1}).", source.FullName, destination.FullName);
      try
      {
        if (!destination.Exists)
        {
          destination.Create();
        }

        FileInfo[] files = source.GetFiles();
        string destFile = "";
        string destinationFolder = destination.FullName;
        foreach (FileInfo file in files)
        {
          destFile = Combine(destinationFolder, file.Name);
          if (!string.IsNullOrEmpty(destFile))
          {
            try
            {
              Copy(file.FullName, destFile, false);
            }
            catch (Exception e)
            {
              logger.Error("Failed to copy file from : {0} to {1}. Error: {2}", file.FullName, destFile, e.Message);
            }
          }
        }

        DirectoryInfo[] dirs = source.GetDirectories();
        foreach (DirectoryInfo dir in dirs)
        {
          string destDir = Combine(destination.FullName, dir.Name);
          CopyDirectory(dir, new DirectoryInfo(destDir));
        }

        return true;
      }
      catch (Exception e)
      {
        logger.Error("Failed to copy directory from : {0} to {1}. Error: {2}", source.FullName, destination.FullName, e.Message);
      }

      return false;
    }

    /// <summary>
    /// Uses folder's ToString(), so an id such as 123 becomes "123". A null folder throws inside
    /// and gives an empty string.
    /// </summary>
    public static string Combine(string dir, object folder)
    {
      try
      {
        return Combine(dir, folder.ToString());
      }
      catch(Exception e)
      {
        logger.Error(FormatString("Failed to combine path: {0} / {1}. Error: {2}", dir, folder,e.Message));
      }

      return string.Empty;
    }


    /// <summary>
    /// An empty part gives an empty string rather than a partial path. Path.Combine drops dir when
    /// folder is rooted, so ("C:\a", "C:\b") gives "C:\b".
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string Combine(string dir, string folder)
    {
      if(string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(folder))
      {
        return string.Empty;
      }

      try
      {
        return Path.Combine(dir, folder);
      }
      catch(Exception e)
      {
        logger.Error(FormatString("Failed to combine path: {0} / {1}. Error: {2}", dir, folder, e.Message));
      }

      return string.Empty;
    }

    
    /// <summary>
    /// 32 lowercase hex digits with no hyphens (format "N").
    /// </summary>
    public static string GetUniqId()
    {
      return Guid.NewGuid().ToString("N");
    }

		/// <summary>
		/// Seconds from second to first, negative when first is earlier. Convert.ToInt64 rounds the
		/// fraction half to even, so 90.5 s gives 90 and 91.5 s gives 92.
		/// </summary>
		public static long GetTotalSeconds(DateTime first, DateTime second)
		{
			try
			{
				return Convert.ToInt64((first - second).TotalSeconds);
			}
			catch (Exception e)
			{
        logger.Error("Failed to get total seconds between 2 dates: '{0}' and '{1}'. Error: '{2}'.", first.ToLongDateString(), second.ToLongDateString(), e.Message);
			}

			return 0;
		}

    /// <summary>
    /// Extension without its dot: "a.tar.gz" gives "gz", and a name without an extension gives "".
    /// A null path or one with invalid characters ends in the catch and gives null.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string GetExtension(string file_path)
    {
      try
      {
        return Path.GetExtension(file_path).Replace(".", "");
      }
      catch(Exception e)
      {
        logger.Error("Failed to get extension of the file: {0}. Error: {1}.", file_path, e.Message);
      }

      return null;
    }

    /// <summary>
    /// Full paths of the subfolders directly in folder. The result is null for an empty name or a
    /// listing error, such as a missing folder.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string[] GetDirectories(string folder)
    {
      if (!string.IsNullOrEmpty(folder))
      {
        try
        {
          return Directory.GetDirectories(folder);
        }
        catch (Exception e)
        {
          logger.Error("Failed to get directories from folder: {0}. Error : {1}.", folder, e.Message);
        }
      }

      return null;
    }

    /// <summary>
    /// Top-level subfolders matching searchPattern, or all of them when the pattern is empty. The
    /// result is null for an empty name or when listing throws.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static DirectoryInfo[] GetDirectoriesInfo(string folder, string searchPattern)
    {
      if (!string.IsNullOrEmpty(folder))
      {
        try
        {
          DirectoryInfo dirInfo = new DirectoryInfo(folder);
          if (dirInfo != null)
          {
            return string.IsNullOrEmpty(searchPattern) ? dirInfo.GetDirectories() : dirInfo.GetDirectories(searchPattern, SearchOption.TopDirectoryOnly);
          }
        }
        catch (Exception e)
        {
          logger.Error("Failed to get directories info from folder: {0}. Error : {1}. StackTrace: {2} ", folder, e.Message, e.StackTrace);
        }
      }

      return null;
    }

    /// <summary>
    /// String form of the move. An empty or invalid source path makes GetFileInfo return null, and
    /// the move then returns false.
    /// </summary>
    public static bool MoveTo(string fromFilePath, string destinationFolderOrFilePath)
    {
      FileInfo infoFrom = GetFileInfo(fromFilePath);
      return MoveTo(infoFrom, destinationFolderOrFilePath);
    }

    /// <summary>
    /// The destination is read as a folder when its last segment has no extension. Moving
    /// C:\in\1.tif to C:\out gives C:\out\1.tif, while C:\out\2.tif renames the file to that path.
    /// A folder name that contains a dot is therefore taken as a file path. An existing destination
    /// file is removed first, so the move overwrites. Only IOException is caught; other exceptions,
    /// such as access denied, reach the caller. The result is whether the destination exists
    /// afterwards.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool MoveTo(FileInfo info, string destinationFolderOrFilePath)
    {
      bool res = false;
      if (info == null || !info.Exists || string.IsNullOrEmpty(destinationFolderOrFilePath))
      {
        return false;
      }

      // Equal paths, compared ordinally and case-sensitively, count as done, both before and after
      // the folder case is resolved.
      string fromFile =  info.FullName;

      //quick test
      if (fromFile.Equals(destinationFolderOrFilePath))
      {
        return true;
      }

      string destFilePath = destinationFolderOrFilePath;

      try
      {
         
        //if empty type - or . in name or path is folder
        FileInfo destinationFile = GetFileInfo(destinationFolderOrFilePath);

        if (destinationFile == null)
        {
          logger.Warn("Failed to create FileInfo from : {0}.", destinationFolderOrFilePath);
          return false;
        }

        string destinationFolder = destinationFile.DirectoryName;
        if (destinationFile.Extension.Length == 0)
        {
          destinationFolder = destinationFolderOrFilePath;
          destFilePath = Combine(destinationFolder, info.Name);
        }

        if (fromFile.Equals(destFilePath))
        {
          return true;
        }

        //try Create dest folder first
        FoldersBase.CreateDir(destinationFolder);

        if (File.Exists(destFilePath))
        {
          Remove(destFilePath);
        }
        info.MoveTo(destFilePath);
      }
      catch (IOException e)
      {
        logger.Error("Failed to rename the file: {0}, to {1}. Error: {2}.", fromFile, destFilePath, e.Message);
      }

      res = File.Exists(destFilePath);
      if (res)
      {
        logger.Info("Moved file ({0}) for rename to ({1}).", fromFile, destFilePath);
      }
      else
      {
        logger.Warn("Failed to move file ({0}) for rename to ({1}).", fromFile, destFilePath);
      }

      return res;
    }

    /// <summary>
    /// Start process
    /// </summary>
    /// <param name="filepath">path to program</param>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static void StartProcess(string filepath)
    {
      // Starts the file and waits at most one second for it to exit. If it is still running after
      // that, it keeps running and the method returns.
      try
      {
        Process p = Process.Start(filepath);
        p.WaitForExit(1000);
        logger.Info("STARTED process {0}.", filepath);
      }
      catch (Exception exception)
      {
        logger.Error("Failed to start process: {0}. Error: {1}.", filepath, exception.Message);
      }
    }

    /// <summary>
    /// Kill process
    /// </summary>
    /// <param name="processName">process name</param>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static void KillProcess(string processName)
    {
      // Kills each process with this name. The first Kill that throws stops the loop, so later
      // processes keep running. When no process is found, GetProcessesByName logs a warning and
      // nothing happens.
      try
      {
        Process[] processes = GetProcessesByName(processName);
        if (processes != null)
        {
          foreach (Process p in processes)
          {
            p.Kill();
          }

          logger.Info("STOPPED process {0}.", processName);
        }
      }
      catch (Exception exception)
      {
        logger.Error("Failed to kill process: {0}. Error: {1}.", processName, exception.Message);
      }
    }
    /// <summary>
    /// Get processes by name
    /// </summary>
    /// <param name="processName">process name</param>
    /// <returns></returns>
    public static Process[] GetProcessesByName(string processName)
    {
      // Returns null, not an empty array, when no process matches or the lookup fails;
      // GetProcessId, GetStartTime and KillProcess check for that null.
      try
      {
        Process[] processes = Process.GetProcessesByName(processName);
        if (processes != null && processes.Length > 0)
        {
          return processes;
        }
        logger.Warn("Process {0} is not running.", processName);
      }
      catch (Exception exception)
      {
        logger.Error("Failed to get process: '{0}' ID. Error: '{1}'.", processName, exception.Message);
      }

      return null;
    }





    
    /// <summary>
    /// check sir exist
    /// </summary>
    /// <param name="dir">path to folder</param>
    /// <returns></returns>
    public static bool DirectoryExist(string dir)
    {
      // False for an empty name, after a warning, and when Directory.Exists throws.
      if (string.IsNullOrEmpty(dir))
      {
				logger.Warn("Try to check EMPTY directory");
			}
      else
      {
        try
        {
          return Directory.Exists(dir);
        }
        catch (Exception ex)
        {
		  logger.Error("Failed to check is directory exist. Dir: {0}. Error: {1}.", dir, ex.Message);
        }
      }

      return false;
    }

    /// <summary>
    /// Get file name 
    /// </summary>
    /// <param name="filename">file name</param>
    /// <returns>file name without invalid characters</returns>
    public static string GetNoInvalidPathCharsFileName(string filename, string def_name)
    {
      // Empty input returns def_name. Otherwise the method removes each character from
      // Path.GetInvalidPathChars plus ':', '?' and '*', so "a:b?c*.txt" gives "abc.txt". Path
      // separators stay, so "C:\in\1.tif" becomes "C\in\1.tif".
      if (string.IsNullOrEmpty(filename))
      {
        logger.Warn("TRY to replace invalid characters from EMPTY file name");

        Exception st = new Exception();
        logger.Warn("TRY to replace invalid characters from EMPTY file name> Trace = {0}.", st.StackTrace);
        return def_name;
      }

      try
      {
        string res = filename;
        char[] invalidChars = Path.GetInvalidPathChars();
        foreach (char ch in invalidChars)
        {
          res = res.Replace(ch.ToString(), "");
        }

        res = res.Replace(":", "");
        res = res.Replace("?", "");
        res = res.Replace("*", "");
        return res;
      }
      catch (Exception ex)
      {
		    logger.Error("Failed to replace invalid characters from file name: {0}. Error: {1}", filename, ex.Message);
      }

      return def_name;
    }

    /// <summary>
    /// move
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static bool MoveFile2Folder(FileInfo info, string folder)
    {
      // Moves the file into folder under its own name. A file of the same name already there is
      // overwritten, because MoveTo removes it first.
      if (info == null || !info.Exists || string.IsNullOrEmpty(folder))
      {
        return false;
      }

      FoldersBase.CreateDir(folder);
      string destinationFile = FoldersBase.GetFilePath(folder, info.Name);

      return MoveTo(info, destinationFile);
    }

    /// <summary>
    /// The port is set only when positive, otherwise the builder keeps its own default, and an
    /// empty path leaves the default path. The scheme is the http default of a new UriBuilder.
    /// </summary>
    public static UriBuilder GetUriBuilder(string host, int port, string path)
    {
      UriBuilder builder = new UriBuilder();
      builder.Host = host;
      if (port > 0)
      {
        builder.Port = port;
      }

      if (!string.IsNullOrEmpty(path))
      {
        builder.Path = path;
      }
      return builder;
    }

    //Declare the Unix epoch variables
    static private readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    static private readonly DateTime LocalEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);

    /// <summary>
    /// Whole seconds from the Unix epoch to now in UTC, rounded to the nearest second (half to
    /// even). The result is 0 if the conversion throws.
    /// </summary>
    public static Int64 GetSecondsUTCFrom1970()
    {
      try
      {
        TimeSpan diff = DateTime.UtcNow - UnixEpoch;
        return Convert.ToInt64(diff.TotalSeconds);
      }
      catch (Exception e)
      {
        logger.Error("Failed to get seconds from: 1.1.1970. Error: {0}.", e.Message);
      }

      return 0;
    }

    /// <summary>
    /// Deletes, with all their content, the direct subfolders of dirFolder whose creation date is
    /// before the cutoff. Only calendar dates are compared: with days = 3, a folder created four
    /// days ago is deleted and one created three days ago is kept, whatever the hour. days below 1,
    /// an empty name or a missing folder do nothing. A folder that fails to delete does not stop
    /// the others.
    /// </summary>
    public static void DeleteOldFoldersInDir(string dirFolder, int days)
    {
      if (string.IsNullOrEmpty(dirFolder) || days < 1)
      {
        return;
      }

      try
      {
        DirectoryInfo dirInfo =  new DirectoryInfo(dirFolder);
        if(!dirInfo.Exists)
        {
          return ;
        }

        DirectoryInfo [] dirs = dirInfo.GetDirectories();
        if(dirs == null || dirs.Length == 0)
        {
          return ;
        }

        DateTime compareTime = DateTime.Now.AddDays(-days);
        foreach(DirectoryInfo d in dirs)
        {
          try
          {
            if(compareTime.Date > d.CreationTime.Date)
            {
              d.Delete(true);
            }
          }
          catch(Exception e)
          {
            logger.Error("Failed to delete old folder: {0}. Error: {1}.", d.FullName, days, e.Message);
          }
        }
      }
      catch(Exception e)
      {
        logger.Error("Failed to delete old folders from directory: {0}, and days before: {1}. Error: {2}.", dirFolder, days, e.Message);
      }
    }

    /// <summary>
    /// Copies the folder that FoldersBase.GetPath gives for fromFolder and id to the matching place
    /// under toFolder. It then copies the loose files in fromFolder named id_*.* and id.* into that
    /// same destination, so with id 123 files such as 123_1.tif and 123.xml are copied. Nothing is
    /// overwritten. The result is true once the source folder exists, even if single copies fail.
    /// An empty argument or a missing source folder gives false.
    /// </summary>
    public static bool CopyAllByIdToFolder(string fromFolder, object id, string toFolder)
    {
      try
      {
        if(string.IsNullOrEmpty(fromFolder) || string.IsNullOrEmpty(toFolder) || IsNullOrEmpty(id))
        {
          logger.Warn("Try to copy from folder: {0} and id: {1} to folder {2} failed. Invalid argument.", GetString(fromFolder,""), GetString(id, ""), GetString(toFolder,""));
          return false;
        }

        string fromDir = FoldersBase.GetPath(fromFolder, id);
        
        DirectoryInfo dirFromInfo =  new DirectoryInfo(fromDir);
        if(!dirFromInfo.Exists)
        {
          logger.Warn("Folder does not exists: {0}", fromDir);
          return false;
        }

        string toDir = FoldersBase.GetPath(toFolder, id);
        CopyDirectory(dirFromInfo, new DirectoryInfo(toDir));


        string filter = FormatString("{0}_*.*", id.ToString());
        FileInfo [] files = GetFilesInfo(fromFolder, filter);
        if(files != null && files.Length > 0)
        {
          foreach(FileInfo info in files)
          {
            Copy(info.FullName, FoldersBase.GetFilePath(toDir, info.Name), false);
          }
        }

        filter = FormatString("{0}.*", id.ToString());
        files = GetFilesInfo(fromFolder, filter);
        if(files != null && files.Length > 0)
        {
          foreach(FileInfo info in files)
          {
            Copy(info.FullName, FoldersBase.GetFilePath(toDir, info.Name), false);
          }
        }

        return true;
      }
      catch(Exception e)
      {
        logger.Error("Failed to copy from folder = ({0}) and id = ({1}) to folder = ({2}). Error: {3}", fromFolder, id, toFolder, e.Message);
      }

      return false;
    }

    /// <summary>
    /// Takes the id from a folder name, split the same way as a file name, so "123_7" gives "123".
    /// A missing folder gives an empty string.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string GetId(DirectoryInfo dir)
    {
      if(dir != null && dir.Exists)
      {
        return GetId(dir.Name);
      }

      return "";
    }

    /// <summary>
    /// Numeric id, or 0 when the id is empty or not a whole number: "123_2.tif" gives 123 and
    /// "abc_2.tif" gives 0.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static long GetIdLong(string fileName)
    {
      return GetLong(GetId(fileName), 0);
    }

    /// <summary>
    /// Returns the id part from SplitFileName. An empty result logs a warning with the calling
    /// method's name from stack frame 1.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static string GetId(string fileName)
    {
      string id = "";
      string number = "";
      SplitFileName(fileName, ref id, ref number);

      if(string.IsNullOrEmpty(id))
      {
         StackTrace st = new StackTrace();
      		string func = st.GetFrame(1).GetMethod().Name;
        logger.Warn("!!!!!!!Trying to get ID from invalid file name string: {0}. Stack: ", fileName, func);
      }
      return id;
    }

    /// <summary>
    /// Takes the file name, drops its last extension and anything from the first remaining dot,
    /// then splits on '_'. "123_2.tif" gives id "123" and number "2". "123.fax.xml" gives id "123"
    /// and leaves number as passed in. "123_4_5.tif" gives "123" and "4", since parts after the
    /// second underscore are ignored. On any early return, id and number keep the values the caller
    /// passed in.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public static void SplitFileName(string fileName, ref string id, ref string number)
    {
      try
      {
        FileInfo info = GetFileInfo(fileName);
        if(info == null)
        {
          return ;
        }
        string justName = Path.GetFileNameWithoutExtension(info.Name);
        if(string.IsNullOrEmpty(justName))
        {
          return;
        }

        string [] arrDot = justName.Split(".".ToCharArray());
        justName = arrDot[0];
        if(string.IsNullOrEmpty(justName))
        {
          return;
        }
        string [] arrUnderLine= justName.Split("_".ToCharArray());

        if(arrUnderLine == null || arrUnderLine.Length == 0)
        {
          return;
        }

        id = GetString(arrUnderLine[0], "");
        if(arrUnderLine.Length > 1)
        {
          number = GetString(arrUnderLine[1], "");
        }
      }
      catch(Exception e)
      {
        logger.Error("Failed to split file name: {0}. Error: {1}", fileName, e.Message);
      }
    }
  }
	
}
