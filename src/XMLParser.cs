/*
 * Pulls values out of an XML string by element name into caller arrays, which are resized to the
 * number of matches. Each method returns true only when at least one element matched. XmlResolver
 * is cleared before loading so external references are not resolved. LoadXml throws XmlException
 * on malformed input, and nothing here catches it.
 */
using System;
using System.Xml;

namespace SelnoLor
{
    public class XMLParser
    {
        /// <summary>
        /// For each matched element, the first child's text goes to certlist and the second child's
        /// text to valuelist, both trimmed and uppercased. An element with fewer than two child
        /// nodes makes Item return null, and the InnerText access throws.
        /// </summary>
        public bool ParseXMLStringToByte(string XMLstring, string serialnum, string tagname, ref string[] certlist, ref string[] valuelist)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlNodeList nodeList;
            int i = 0;
            doc.LoadXml(XMLstring);
            nodeList = doc.GetElementsByTagName(tagname);
            int len = nodeList.Count;
            Array.Resize(ref certlist, len);
            Array.Resize(ref valuelist, len);
            for (i = 0; i <= nodeList.Count - 1; i++)
            {
                certlist[i] = nodeList[i].ChildNodes.Item(0).InnerText.Trim().ToUpper();
                valuelist[i] = nodeList[i].ChildNodes.Item(1).InnerText.Trim().ToUpper();
            }

            if (certlist.Length != 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// This works the same way as ParseXMLStringToByte but keeps the original letter case of
        /// the text.
        /// </summary>
        public bool ParseXMLString(string XMLstring, string tagname, ref string[] fieldlist, ref string[] valuelist)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlNodeList nodeList;
            int i = 0;
            doc.LoadXml(XMLstring);
            nodeList = doc.GetElementsByTagName(tagname);
            int len = nodeList.Count;
            Array.Resize(ref fieldlist, len);
            Array.Resize(ref valuelist, len);
            for (i = 0; i <= nodeList.Count - 1; i++)
            {
                fieldlist[i] = nodeList[i].ChildNodes.Item(0).InnerText.Trim();
                valuelist[i] = nodeList[i].ChildNodes.Item(1).InnerText.Trim();
            }
            if (fieldlist.Length != 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ParseXMLElement(string XMLstring, string tagname, ref string[] fieldlist, ref string[] valuelist)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(XMLstring);

            XmlNodeList elemList = doc.GetElementsByTagName(tagname);
            int len = elemList.Count;
            Array.Resize(ref valuelist, len);

            for (int i = 0; i < elemList.Count; i++)
            {
                // InnerXml keeps any child markup, not only text, and each value is also echoed to
                // the console. Only valuelist is filled.
                valuelist[i] = elemList[i].InnerXml;
                Console.WriteLine(elemList[i].InnerXml);
            }

            if (valuelist.Length != 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }



    }
}
