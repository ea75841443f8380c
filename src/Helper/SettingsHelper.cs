/*
 * Reads and writes the text of elements under the root settings element of one XML file. The file
 * is loaded on the first GetValue or UpdateValue call and kept in memory, so later changes made to
 * the file elsewhere are not seen. Each successful update saves the whole document back to the
 * same path.
 */
using System;
using System.Xml;

namespace Torlero.CSharp.Common.Helper
{
    public sealed class SettingsHelper
    {
        private XmlDocument xmldoc = null;
        private readonly string xmlPath = string.Empty;

        public SettingsHelper(string _xmlPath)
        {
            this.xmlPath = _xmlPath;
        }

        private void LoadXml()
        {
            if (this.xmldoc == null)
            {
                this.xmldoc = new XmlDocument();
                this.xmldoc.XmlResolver = null;
                this.xmldoc.Load(this.xmlPath);
            }
        }

        public string GetValue(string nodeName)
        {
            this.LoadXml();
            // nodeName goes into the XPath as it stands, so "Port" selects /settings/Port. Only
            // the first match is read, and its text is trimmed.
            string xmlnodepath = String.Format("/settings/{0}", nodeName);
            XmlNodeList nodes = this.xmldoc.SelectNodes(xmlnodepath);
            if (nodes == null || nodes.Count == 0)
            {
                return string.Empty;
            }
            return nodes[0].InnerText.Trim();
        }

        public void UpdateValue(string nodeName, string Value)
        {
            this.LoadXml();
            string xmlnodepath = String.Format("/settings/{0}", nodeName);
            XmlNodeList nodes = this.xmldoc.SelectNodes(xmlnodepath);
            if (nodes == null || nodes.Count == 0)
            {
                // A missing node is neither created nor saved.
                return;
            }
            nodes[0].InnerText = Value;
            this.xmldoc.Save(this.xmlPath);
        }
    }
}
