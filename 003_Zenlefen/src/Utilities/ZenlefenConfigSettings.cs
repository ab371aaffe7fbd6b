using System;
using System.IO;
using System.Threading;
using System.Configuration;
using System.Xml;
using System.Collections.Generic;

namespace Zenlefen.Utilities
{
	/// <summary>
	/// Class provides C# version of an XML parser for custom configuration files.
	/// The XML file must contain an appSetting section with add elements containing
	/// the keys and values to be used. (Much like the app.config file, but a separate file)
	/// </summary>
	public class ZenlefenConfigSettings
	{
		private ZenlefenConfigSettings() { }

		/// <summary>
        /// Gets the setting from the app.config (or vash.config)
        /// </summary>
        /// <param name="key">The setting to retrieve.</param>
        /// <returns>The value in the appSettings element for the given key.</returns>
        public static string ReadSetting(string key)
        {
            // Reads the running application's own config file; null when the key is absent.
            return ConfigurationManager.AppSettings[key];
        }
        
        /// <summary>
		/// Retrieves the setting for the given key from the requested setting file.
		/// </summary>
		/// <param name="filePath">The setting file's full path.</param>
		/// <param name="key">The setting to retrieve.</param>
		/// <returns>The value in the appSettings element for the given key.</returns>
		/// <exception cref="IOException"> File not found, etc...</exception>
        /// <exception cref="Exception">the setting does not exist</exception>
        /// <exception cref="InvalidOperationException">the setting is not properly formatted - i.e. no appSettings element exists</exception>
		public static string ReadSetting(string filePath, string key)
		{
            XmlDocument doc = LoadConfigDocument(filePath);

			// retrieve appSettings node
			XmlNode node = doc.SelectSingleNode("//appSettings");

			if (node == null)
				throw new InvalidOperationException("appSettings section not found in config file.");

			try
			{
				//select the 'add' element and match the key
				XmlElement element = (XmlElement)node.SelectSingleNode(string.Format("add[@key={0}]", XPathLiteral(key)));

				if (element != null)
					return element.GetAttribute("value");
			}
			catch { } //ugly - but this function returns null if the setting is not found!

			return null;
		}

        /// <summary>
        /// This will read all the settings from a file and return it all in a dictionary...
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static Dictionary<string, string> ReadAllSettings(string filePath)
        {
            // load config document for current assembly
            XmlDocument doc = LoadConfigDocument(filePath);

            // retrieve appSettings node
            XmlNode node = doc.SelectSingleNode("//appSettings");

            if (node == null)
                throw new InvalidOperationException("appSettings section not found in config file.");

            Dictionary<string, string> results = new Dictionary<string, string>();
            try
            {
                //select the 'add' element and match the key
                XmlNodeList valuePairs = node.ChildNodes;
                // Only elements are read; comments and whitespace are skipped. A repeated key
                // keeps its last value, and an element with no key attribute is stored under the
                // empty string.
                foreach (XmlNode value in valuePairs)
                    if (value is XmlElement)
                    {
                        XmlElement element = value as XmlElement;
                        if (element != null)
                            results[element.GetAttribute("key")] = element.GetAttribute("value");
                    }
            }
            catch { }

            return results;
        }

		/// <summary>
		/// Writes the given setting to the requested path and XML configuration file. 
		/// If the setting exists, then the value will be updated.
		/// </summary>
		/// <param name="filePath">The setting file's full path.</param>
		/// <param name="key">The setting to read.</param>
		/// <param name="value">The value to update the setting with.</param>
        /// <exception cref="IOException"> File has problems...</exception>
        /// <exception cref="InvalidOperationException">the setting is not properly formatted - i.e. no appSettings element exists</exception>
        public static void WriteSetting(string filePath, string key, string value)
        {
            string origCopy = null;
            // Snapshot taken before loading, so a failed save can put back the exact original
            // text.
            try { origCopy = File.ReadAllText(filePath); }
            catch { origCopy = null; } //for whatever reason, no file, throw away the exception


            //open up the xml
            XmlDocument doc = LoadConfigDocument(filePath);

            // retrieve appSettings node
            XmlNode node = doc.SelectSingleNode("//appSettings");

            // Thrown before the try, so no restore happens, since nothing has been written yet.
            if (node == null)
                throw new InvalidOperationException("appSettings section not found in config file.");

            //try to set everything - if it fails, leave as it was before
            //(copy the old file back over, if it was even there before)
            try
            {
                // select the 'add' element that contains the key
                XmlElement element = (XmlElement)node.SelectSingleNode(string.Format("add[@key={0}]", XPathLiteral(key)));

                // add element found - update the value
                if (element != null)
                    element.SetAttribute("value", value);
                // no element - add one
                else
                {
                    element = doc.CreateElement("add");
                    element.SetAttribute("key", key);
                    element.SetAttribute("value", value);

                    node.AppendChild(element);
                }

                // save the document   
                doc.Save(filePath);
            }
            catch
            {
                //restore the file if it was there
                if (origCopy != null)
                    File.WriteAllText(filePath, origCopy);

                //rethrow the exception for the program itself to notice
                throw;
            }
        }

        /// <summary>
        /// Removes a key from the configuration file.
        /// </summary>
        /// <param name="programName">The name of your program</param>
        /// <param name="key">The setting to remove.</param>
        /// <remarks>Throws an exception if the key does not exist.</remarks>
        public static void RemoveSetting(string programName, string key)
        {
            // Unlike the other methods, this works on the program's config under the common
            // application data path, not a given file path.
            XmlDocument doc = LoadConfigDocument(GetConfigFilePath(programName));

            // retrieve appSettings node
            XmlNode node = doc.SelectSingleNode("//appSettings");

            try
            {
                if (node == null)
                    throw new InvalidOperationException("appSettings section not found in config file.");

                // A missing key is turned into the "does not exist" exception below. Only
                // NullReferenceException is mapped, so the InvalidOperationException above passes
                // through unchanged.
                node.RemoveChild(node.SelectSingleNode(string.Format("add[@key={0}]", XPathLiteral(key))));

                // save the document   
                doc.Save(GetConfigFilePath(programName));
            }
            catch (NullReferenceException e)
            {
                throw new Exception(string.Format("The key {0} does not exist.", key), e);
            }
        }

        /// <summary>
        /// Builds an XPath string literal for the given value, quoting it safely.
        /// </summary>
        static string XPathLiteral(string value)
        {
            // XPath 1.0 literals have no escape, so this picks a quote the value lacks. If both
            // quotes appear, the value is built with concat: a'b"c becomes concat('a',"'",'b"c').
            // A null key is matched as empty.
            if (value == null)
                value = "";
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Loads the configuration file and returns the document.
        /// </summary>
        static XmlDocument LoadConfigDocument(string filePath)
        {
            XmlDocument doc = null;

            //try the "Load" ~3 times - sometimes my configuration file is actually loaded by another
            //thread at the exact moment I try to open it, so I check 3 to 4 times (with a small delay
            //between each) before actually giving up...
            for (int tries = 3; tries >= 0; tries--)
            {
                try
                {
                    doc = new XmlDocument();
                    // No resolver, so external DTDs and entities are never fetched while loading.
                    doc.XmlResolver = null;
                    doc.Load(filePath);
                    break;
                }
                catch (FileNotFoundException e)
                {
                    throw new Exception("No configuration file found.", e);
                }
                catch
                {
                    if (tries == 0)
                        throw;

                    Thread.Sleep(500);
                }
            }
            return doc;
        }

        /// <summary>
        /// This will get you the place you want to store your config files for your program....
		/// It will not create the path if it does not already exist, but you can check that, it's a public member too...
        /// </summary>
        /// <param name="programName">The name of your program</param>
        /// <returns>The directory path we think you should use for storing config info for your program</returns>
        public static string GetAppDataPath(string programName)
        { 			
			// The folder is not created here. Windows accepts the mixed forward and back slashes.
			return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"/Fabrikam Interactive/" + programName;
        }

        public static string GetConfigFilePath(string programName)
        { 
            return GetAppDataPath(programName) + @"/" + programName + ".config";
        }
    }
}
