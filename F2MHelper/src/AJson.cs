/*
 * Base for objects that persist themselves as JSON text files and expose their public properties
 * by name. Save serializes an object with JavaScriptSerializer and writes it, Read returns the raw
 * file text, and GetJsonData passes that text to the subclass's ReadData to rebuild an object.
 * Property access goes through reflection on the runtime type, and UpdatePropValue calls the
 * AfterUpdatePropValue hook only when the set succeeded. RefreshProperties copies every public
 * property from another object of the same type onto this one.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace F2MHelper
{
    public abstract class AJson
    {
        public const string EXTENSION = ".txt";
        /// <summary>
        /// Serializes file reads and writes made through this instance; it is per instance, so two
        /// objects for the same path do not share it.
        /// </summary>
        protected object _lockDir = new object();
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected AJson()
        {
        }

        protected abstract void AfterUpdatePropValue(Enum propName);

        protected abstract object ReadData(string content);

        /// <summary>
        /// Returns false for an empty path, a null value, a null FileInfo or any exception;
        /// otherwise returns what FoldersBase.WriteAllText returns. The target directory is created
        /// before writing.
        /// </summary>
        protected virtual bool Save(string filepath, object value)
        {
            if (string.IsNullOrEmpty(filepath))
            {
                logger.Warn("Try to save JSON data with empty file.");
                return false;
            }
            if (null == value)
            {
                logger.Warn("Try to save NULL JSON data to file: {0}.", filepath);
                return false;
            }
            try
            {
                var fileinfo = Utils.GetFileInfo(filepath);
                if (null == fileinfo )
                    return false;

                var dir = fileinfo.DirectoryName;
                FoldersBase.CreateDir(dir);
                // Stores the target path in this object's FilePath before serializing, so when
                // value is this object the JSON records its own location; a failed set is only
                // logged and the save goes on.
                if (HasProperty(F2MHelper.JsonElements.FilePath))
                    SetPropValue(F2MHelper.JsonElements.FilePath.ToString(), filepath);

                var content = new JavaScriptSerializer().Serialize(value);

                logger.Info("Saves JSON data to : {0}. Values: {1}", filepath, value.ToString());
                lock (_lockDir)
                    return FoldersBase.WriteAllText(filepath, content);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to save JSON data to file: {0}. Error: {1}.", filepath, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Builds the name from the id's text followed by EXTENSION; an id that renders to an empty
        /// string gives an empty name rather than a bare extension.
        /// </summary>
        public static string CreateFileName(object _id)
        {
            string fax_id = Utils.GetString(_id, "");
            if (!string.IsNullOrEmpty(fax_id))
                return Utils.FormatString("{0}{1}", fax_id, EXTENSION);
            return "";
        }

        /// <summary>
        /// Returns the file's text, or null for an empty path, a missing file or a read error, so
        /// callers treat null as no data.
        /// </summary>
        protected string Read(string filepath)
        {
            if (string.IsNullOrEmpty(filepath))
            {
                logger.Warn("Try to read JSON data with empty file.");
                return null;
            }
            try
            {
                if (!File.Exists(filepath))
                {
                    logger.Warn("Try to read JSON data from not existing file: {0}.", filepath);
                    return null;
                }
                lock (_lockDir)
                    return FoldersBase.ReadAllText(filepath);
            }
            catch (Exception e)
            {
                logger.Error("Failed to read email failed directory: {0}. Error: {1}.", filepath, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Empty text short-circuits to null, and a parse failure in ReadData is logged and also
        /// yields null, so the result cannot tell a missing file from bad JSON.
        /// </summary>
        public object GetJsonData(string filepath)
        {
            string content = Read(filepath);
            if (string.IsNullOrEmpty(content))
             return null;
            try
            {
                return ReadData(content);
            }
            catch (Exception e)
            {
                logger.Error("Failed to read email failed directory: {0}. Error: {1}.", filepath, e.Message);
            }
            return null;
        }

        /// <summary>
        /// A name with no matching public property makes GetProperty return null and the call
        /// throw; that is caught, so null means either a missing property or a null value.
        /// </summary>
        public object GetPropValue(Enum propName)
        {
            try
            {
                return this.GetType().GetProperty(propName.ToString()).GetValue(this, null);
            }
            catch (Exception e)
            {
                logger.Error("Failed to get property value by property name: {0}. Error: {1}.", propName, e.Message);
            }
            return null;
        }

        public bool SetPropValue(Enum propName, object value)
        {
            return SetPropValue(propName.ToString(), value);
        }

        /// <summary>
        /// AfterUpdatePropValue runs only after a successful set, so a misspelled or read-only
        /// property produces no change notification.
        /// </summary>
        public void UpdatePropValue(Enum propName, object value)
        {
            try
            {
                if (SetPropValue(propName, value))
                    AfterUpdatePropValue(propName);
            }
            catch (Exception e)
            {
                logger.Error("Failed to update property value: {0} by property name: {1}. Error: {2}.", value, propName, e.Message);
            }
        }

        public object GetPropValue(string propName)
        {
            try
            {
                return this.GetType().GetProperty(propName).GetValue(this, null);
            }
            catch (Exception e)
            {
                logger.Error("Failed to get property value by property name: {0}. Error: {1}.", propName, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Any failure, whether no such property, a read-only one or a value of the wrong type, is
        /// logged and reported as false instead of thrown.
        /// </summary>
        protected bool SetPropValue(string propName, object value)
        {
            try
            {
                this.GetType().GetProperty(propName).SetValue(this, value, null);
                return true;
            }
            catch (Exception e)
            {
                logger.Error("Failed to set new property value: {0} by property name: {1}. Error: {2}.", value, propName, e.Message);
            }
            return false;
        }

        public bool HasProperty(JsonElements propName)
        {
            return HasProperty(propName.ToString());
        }

        public bool HasProperty(string propName)
        {
            try
            {
                return (null != this.GetType().GetProperty(propName)) ? true : false;
            }
            catch (Exception e)
            {
                logger.Error("Failed to check existing by property name: {0}. Error: {1}.", propName, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Copies only when obj has exactly the same runtime type as this object; a different type
        /// copies nothing and logs nothing, and a null obj throws into the outer catch and is
        /// logged. Each property is copied on its own, so one failing getter or setter does not
        /// stop the rest.
        /// </summary>
        protected void RefreshProperties(object obj)
        {
            try
            {
                Type type = obj.GetType();
                Type dtype = this.GetType();
                if (dtype.Equals(type))
                {
                    PropertyInfo[] props = type.GetProperties();
                    foreach (PropertyInfo p in props)
                    {
                        try
                        {
                            SetPropValue(p.Name, p.GetValue(obj,null));
                        }
                        catch (Exception e)
                        {
                            logger.Error("Failed to Refresh Property = {0}. Error: {1}.",p.Name, e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to Refresh Properties. Error: {0}.", e.Message);
            }
        }
    }
}
