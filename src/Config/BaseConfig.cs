/*
 * Keeps string settings in an XML file whose root element is "settings", with one child element
 * per key. The constructor stores the path and a table of default keys and values, then Init
 * either loads the existing file or first writes the defaults to it and then loads it. GetValue
 * reads only the in-memory dictionary. SetValue updates that dictionary and rewrites the whole
 * file, and _RefreshConifgs replaces the dictionary with what is on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using Torlero.CSharp.Common.Helper;

namespace Torlero.CSharp.Common.Config
{
    public abstract class BaseConfig
    {
        #region private fileds
        protected Dictionary<string, string> m_settingsDic;
        /// <summary>
        /// Each row holds a key in column 0 and its default value in column 1. Init reads it only
        /// when the file does not exist.
        /// </summary>
        protected string[,] configArray;
        #endregion private fileds

        #region properties
        /// <summary>
        /// If the file has been deleted, LoadSettings returns null, so GetValue then returns an
        /// empty string for every key and SetValue does nothing.
        /// </summary>
        protected void _RefreshConifgs()
        {
            this.m_settingsDic = LoadSettings(m_xmlPath);
        }
        protected string m_xmlPath = string.Empty;
        #endregion


        #region ctor
        /// <summary>
        /// ctor 
        /// </summary>
        /// <param name="_xmlPath">the xml path string</param>
        /// <param name="configArray">the "key, value" string[,], first one is KEY!!</param>
        protected BaseConfig(string _xmlPath, string[,] _configArray)
        {
            this.m_xmlPath = _xmlPath;
            this.configArray = _configArray;
            // Init runs inside the base constructor, before any derived constructor body, so it
            // can rely only on these two parameters.
            this.Init();
        }
        #endregion

        #region private methods
        /// <summary>
        /// Init the key, values
        /// </summary>
        private void Init()
        {
            if (File.Exists(m_xmlPath))
            {
                m_settingsDic = LoadSettings(m_xmlPath);
                return;
            }

            //if the config file is not exist
            //build a xml use settings array. 
            var xmlDoc = new XmlDocument();
            // The writer creates the file at m_xmlPath, or overwrites it, in UTF-8.
            using (var xmlTextWriter = new XmlTextWriter(this.m_xmlPath, Encoding.UTF8)) //new XmlWriter
            {
                xmlTextWriter.WriteStartDocument();
                xmlTextWriter.WriteStartElement("settings");
                xmlTextWriter.WriteString("\r\n");
                // GetUpperBound(0) is the last row index. For a 3-row array i runs 0 to 2; a 0-row
                // array gives -1 and writes an empty root.
                for (int i = 0; i <= this.configArray.GetUpperBound(0); i++)
                {
                    WriteElement(this.configArray[i, 0], this.configArray[i, 1], xmlTextWriter);
                }
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.WriteEndDocument();
                xmlDoc.Save(xmlTextWriter);
            }
            // The file just written is read back, so the dictionary holds exactly what the file
            // holds.
            m_settingsDic = LoadSettings(m_xmlPath);

        }
        #endregion private methods

        #region public methods

        /// <summary>
        /// 指定key值，从Xml文档结构中Load对应Value值
        /// </summary>
        /// <param name="key"> key 值名称</param>
        /// <returns>Value</returns>
        public string GetValue(String key)
        {
            //if key not exist, return empty str
            if (m_settingsDic != null && m_settingsDic.ContainsKey(key))
            {
                return m_settingsDic[key];
            }
            return String.Empty;
        }

        /// <summary>
        /// 指定KEY 设置VALUE 并保存到本地Xml文档中
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="value">value</param>
        public void SetValue(string key, string value)
        {
            if (m_settingsDic != null)
            {
                // The indexer adds a new key or overwrites an existing one.
                m_settingsDic[key] = value;
                SaveSettings(m_settingsDic);
            }
        }
        #endregion public methods

        #region help methods
        private void WriteElement(string nodeName, string innerText, XmlWriter xr)
        {
            xr.WriteStartElement(nodeName);
            xr.WriteString(innerText);
            xr.WriteEndElement();
            xr.WriteString("\r\n");
        }

        /// <summary>
        /// decode settings from file
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private Dictionary<string, string> LoadSettings(string filePath)
        {
            if (!File.Exists(filePath))
            {
                // A null result makes GetValue return empty strings.
                return null;
            }
            Dictionary<string, string> settingDict = new Dictionary<string, string>();
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);
            // If the root element is not named "settings", this is null and the loop below throws.
            var settings = doc.SelectSingleNode("settings");

            foreach (XmlNode node in settings.ChildNodes)
            {
                // Add throws if two elements share a name. The element name becomes the key and
                // its inner text the value.
                settingDict.Add(node.Name, node.InnerText);
            }
            return settingDict;
        }

        /// <summary>
        /// encode settings to file
        /// </summary>
        /// <param name="settings"></param>
        private void SaveSettings(Dictionary<string, string> settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = true;

            // The file is overwritten. Any key that is not a valid XML element name makes
            // WriteElementString throw.
            using (XmlWriter w = XmlWriter.Create(m_xmlPath, xmlSettings))
            {
                w.WriteStartElement("settings");
                foreach (string key in settings.Keys)
                {
                    w.WriteElementString(key, settings[key]);
                }
                w.WriteEndElement();
            }
        }
        #endregion
    }
}
