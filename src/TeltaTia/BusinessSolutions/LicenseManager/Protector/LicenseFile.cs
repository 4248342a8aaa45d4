using System;
using System.ComponentModel;
using System.Xml;
using System.IO;

namespace TeltaTia.BusinessSolutions.LicenseManager.Protector
{
    /// <summary>
    /// Represents a license file
    /// </summary>
    public class LicenseFile
    {
        /// <summary>
        /// _originalLocation is set only by Load. _location is also moved by Save(fileName).
        /// </summary>
        string _originalLocation;
        string _location;
        XmlDocument _XmlDocument;

        /// <summary>
        /// Gets the original location where the license was loaded from
        /// </summary>
        public string OriginalLocation
        {
            get { return _originalLocation; }
        }

        /// <summary>
        /// The location where the license is saved to automatically when it's updated by the API
        /// </summary>
        public string Location
        {
            get { return _location; }
        }

        /// <summary>
        /// Returns the stored document itself, so changes made through it are saved. It is null
        /// until Load or FromXmlString succeeds.
        /// </summary>
        internal XmlDocument ToXmlDocument()
        {
            return _XmlDocument;
        }

        /// <summary>
        /// Initializes a new empty instance of LicenseFile class
        /// </summary>
        public LicenseFile()
        {
            // Until Load or FromXmlString succeeds, ToXmlString and both Save overloads throw.
            _XmlDocument = null;
        }

        /// <summary>
        /// Initializes a new instance of the LicenseFile class from an existing file
        /// </summary>
        /// <param name="fileName">File name to load the license from</param>
        public LicenseFile(string fileName)
        {
            // Throws ArgumentException or ExtendedLicenseException, as Load does.
            Load(fileName);
        }

        /// <summary>
        /// Loads the data from a string
        /// </summary>
        /// <param name="content">XML content</param>
        public void FromXmlString(string content)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(content);
            }
            catch (Exception ex)
            {
                throw new ExtendedLicenseException("The license file is not valid XML file", ex);
            }
            // Replaced only after a successful parse, so a failed call keeps the previous
            // document. Location is not touched, so Save() still writes to the last loaded or
            // saved path.
            _XmlDocument = doc;
        }

        /// <summary>
        /// Converts the license data to an XML string
        /// </summary>
        /// <returns>XML string</returns>
        public string ToXmlString()
        {
            if (_XmlDocument == null)
            {
                throw new ExtendedLicenseException("The license file has not been initalized. Please load a license file using the Load method");
            }

            return ToXmlDocument().OuterXml;
        }

        /// <summary>
        /// Save the license file
        /// </summary>
        public void Save()
        {
            // Only Load or Save(fileName) sets _location. An instance filled only through
            // FromXmlString must be saved with an explicit name.
            if (string.IsNullOrEmpty(_location))
            {
                throw new ExtendedLicenseException("The license file has not been initalized. Please load a license file using the Load method");
            }

            Save(_location);
        }

        /// <summary>
        /// Saves the license file in a new location
        /// </summary>
        /// <param name="fileName">File name to save the license in</param>
        public void Save(string fileName)
        {
            // Check whether the license document is not null or not
            if (_XmlDocument == null)
            {
                throw new ExtendedLicenseException("The license file has not been initalized. Please load a license file using the Load method");
            }

            // File.Create replaces any existing file at that path.
            using (StreamWriter sw = new StreamWriter(File.Create(fileName)))
            {
                sw.WriteLine(this.ToXmlDocument().OuterXml);
            }

            // Updated only after the write succeeds. The new path then becomes the target of
            // Save().
            this._location = fileName;
        }

        /// <summary>
        /// Loads the license data from a file
        /// </summary>
        /// <param name="fileName">File name to load the license from</param>
        public void Load(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("The parameter fileName cannot be empty", "fileName");
            }

            // Check whether the specified file exists or not
            if (!File.Exists(fileName))
            {
                throw new ExtendedLicenseException("The license file doesn't exists");
            }

            // Verify that the file is an XML file
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(fileName);
            }
            catch (Exception ex)
            {
                throw new ExtendedLicenseException("The license file is not valid XML file", ex);
            }

            // Set only after the file parses, so a failed Load leaves the previous document and
            // paths.
            this._location = fileName;
            this._originalLocation = fileName;

            // Now, load the license file
            this._XmlDocument = doc;
        }
    }
}
