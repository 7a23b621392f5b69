/*
 * Reads and writes XML files by XPath, with each static method loading the whole file again on
 * every call. The accessors take a named system-wide mutex around load and save, so processes
 * using the same name do not read a file while another writes it. ReadConfig and WriteConfig skip
 * the mutex and instead log their exceptions through LogHelper. Failures come back as null, "" or
 * false instead of exceptions.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
namespace BelsaDex
{
    public class XmlHelper
    {
        public XmlHelper(string xmlPath)
        {
        }

        public static XmlNodeList GetXmlNodeList(string xmlPath, string nodePath)
        {
            // A missing file returns null before the mutex is created.
            if (!File.Exists(xmlPath)) return null;
            var doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            doc.XmlResolver = null;
            // Named and not initially owned, so every call opens the same system-wide lock and
            // then waits for it.
            var mutex = new Mutex(false, "_XML_LOCK");
            try
            {
                mutex.WaitOne();
                doc.Load(xmlPath);
                // An XPath that matches nothing gives an empty list, not null.
                return doc.SelectNodes(nodePath);
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs on every exit, including the return inside try and the catch.
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }

        public static string GetXmlNodeInnerText(string xmlPath, string nodePath)
        {
            if (!File.Exists(xmlPath)) return null;
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            var mutex = new Mutex(false, "_XML_LOCK");
            try
            {
                mutex.WaitOne();
                doc.Load(xmlPath);
                // When no node matches, the null dereference is caught and null is returned. Null
                // therefore covers a missing file, a bad XML file and no match alike.
                return doc.SelectSingleNode(nodePath).InnerText;
            }
            catch
            {
                return null;
            }
            finally
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }

        public static string GetFirstXmlNodeAttributeValue(string xmlPath, string nodePath, string attributeName)
        {
            if (!File.Exists(xmlPath))
            { 
                return "";
            }
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            var mutex = new Mutex(false, "_XML_LOCK");
            try
            {
                mutex.WaitOne();
                doc.Load(xmlPath);
                // A missing node or attribute fails here and yields "", the same result as a
                // missing file.
                return doc.SelectSingleNode(nodePath).Attributes[attributeName].Value;
            }
            catch (Exception ex)
            {
                return "";
            }
            finally
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }

        public static bool WriteFirstXmlNodeAttributeValue(string xmlPath, string nodePath, string attributeName, string attributeValue)
        {
            if (!File.Exists(xmlPath)) return false;
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            var mutex = new Mutex(false, "_XML_LOCK");
            try
            {
                mutex.WaitOne();
                doc.Load(xmlPath);
                // Only an existing attribute is updated. A missing one is not created; it throws
                // and the method returns false.
                doc.SelectSingleNode(nodePath).Attributes[attributeName].Value = attributeValue;
                // Saves the whole document back while the mutex is still held.
                doc.Save(xmlPath);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }

        public static bool WriteXmlNodeInnerText(string xmlPath, string nodePath, string text)
        {
            if (!File.Exists(xmlPath)) return false;
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            var mutex = new Mutex(false, "_XML_LOCK");
            try
            {
                mutex.WaitOne();
                doc.Load(xmlPath);
                var node = doc.SelectSingleNode(nodePath);
                // A missing node returns false without saving, so the file stays unchanged.
                if (node == null)
                {
                    return false;
                }
                // Setting InnerText replaces all child nodes of the element with one escaped text
                // node.
                node.InnerText = text;
                doc.Save(xmlPath);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
            }}
        /// <summary>
        /// Returns the child nodes of the first node that matches the XPath, skipping comments
        /// while reading. Returns null for a missing file, a parse error or no match.
        /// </summary>
        public static XmlNodeList ReadConfig(string xmlPath, string nodestring)
        {
            if(!File.Exists(xmlPath))
            { return null; 
            }
            XmlDocument xmlDoc = new XmlDocument();
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;//Ignore comment when reading
            try
            { 
                using (XmlReader reader = XmlReader.Create(xmlPath, settings))
                {
                    xmlDoc.Load(reader);
                    XmlNode root = xmlDoc.SelectSingleNode(nodestring);
                    // The returned nodes belong to the in-memory document, so they stay usable
                    // after the reader is disposed.
                    return root.ChildNodes;
                }
            }
            catch (System.Exception ex)
            {
                return null;
            }



        }
        /// <summary>
        /// Loads the whole document and logs any load failure under the tag "ReadConfig" before
        /// returning null.
        /// </summary>
        public static XmlDocument ReadConfig(string xmlPath)
        {
            if (!File.Exists(xmlPath))
            {
                return null;
            }
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(xmlPath);
                return xmlDoc;
            }
            catch (System.Exception ex)
            {
                LogHelper.Instance.WriteException(ex, "ReadConfig");
                return null;
            }
        }
        /// <summary>
        /// Writes the string as it is, without checking that it is valid XML. `append` true adds to
        /// the end, false replaces the file, and a missing file is created.
        /// </summary>
        public static bool WriteConfig(string xmlstring, string xmlPath, bool append)
        {
            try
            {
                using (StreamWriter SW = new StreamWriter(xmlPath,append))    //Note: The second flag if true is to add to the end of the file instead of overwriting
                    SW.Write(xmlstring);
            }
            catch (System.Exception ex)
            {
                LogHelper.Instance.WriteException(ex, "WriteConfig");
                return false;
            }
            return true;
        }
    }
}
