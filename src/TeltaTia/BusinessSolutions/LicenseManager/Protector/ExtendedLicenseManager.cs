/*
 * Builds an ExtendedLicense for a caller's type. The public key comes from an embedded resource in
 * that type's assembly. The license XML comes either from the first .lic file in a default folder
 * or from a LicenseValidationInfo. The default folder is the web app's App_Data when an
 * HttpContext exists, and otherwise the directory of the executing assembly. SaveNewFile writes
 * into that same folder, so a later GetLicense picks the new file up. Nothing here validates the
 * license: callers call Validate on the returned object.
 */
using System;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Web;

namespace TeltaTia.BusinessSolutions.LicenseManager.Protector
{
    public class ExtendedLicenseManager
    {
        /// <summary>
        /// Gets a proper license for the specified type
        /// </summary>
        /// <param name="type">The type of class to search the license for</param>
        /// <param name="instance">Instance of tha class</param>
        /// <returns></returns>
        public static ExtendedLicense GetLicense(Type type, object instance)
        {
            return GetLicense(type, instance, null);
        }

        /// <summary>
        /// Gets a proper license for the specified type
        /// </summary>
        /// <param name="type">The type of class to search the license for</param>
        /// <param name="instance">Instance of tha class</param>
        /// <param name="info">The license validation information (custom license loading)</param>
        /// <returns></returns>
        public static ExtendedLicense GetLicense(Type type, object instance, LicenseValidationInfo info)
        {
            ExtendedLicense license = null;

            license = new ExtendedLicense();
            // This is null when the assembly has no matching resource, and signature checks then
            // fail with "The public key is invalid".
            license.PublicKey = GetRuntimeLicense(type);
            license.SetLicenseType(type, instance);

            if (info == null)
            {

                // An empty name means no .lic file was found or the folder could not be read. The
                // license then stays empty, and Validate reports "No license was found".
                string licenseFileName = GetLicenseFile();

                if (!string.IsNullOrEmpty(licenseFileName))
                {
                    XmlDocument licenseDocument = new XmlDocument();
                    licenseDocument.XmlResolver = null;
                    licenseDocument.Load(licenseFileName);

                    license.FromXmlString(licenseDocument.OuterXml);
                }
            }
            else
            {
                // If SearchPaths also yields a file, it replaces this one, because each
                // SetLicenseFile call reloads serial number, properties and limits from scratch.
                if (info.LicenseFile != null)
                {
                    license.SetLicenseFile(info.LicenseFile);
                }
                if (info.SearchPaths != null && info.SearchPaths.Length > 0)
                {
                    foreach (string s in info.SearchPaths)
                    {
                        // There is no catch here, unlike GetLicenseFile, so a missing search
                        // directory makes GetFiles throw out of GetLicense.
                        DirectoryInfo dir = new DirectoryInfo(s);
                        foreach (FileInfo fileInfo in dir.GetFiles())
                        {

                            if (fileInfo.Extension == ".lic")
                            {
                                string file = fileInfo.FullName;
                                LicenseFile licenseFile = new LicenseFile(file);
                                license.SetLicenseFile(licenseFile);
                                // This leaves only the file loop, so the next search path is still
                                // scanned. With several paths holding .lic files, the last such
                                // path decides the license.
                                break;
                            }
                        }
                    }
                }
            }

            return license;
        }

        /// <summary>
        /// Save a license in the license store
        /// </summary>
        /// <param name="content">Content of new license file</param>
        public static void SaveNewFile(string content)
        {
            string location = string.Empty;
            if (HttpContext.Current != null)
            {
                HttpContext context = HttpContext.Current;
                location = context.Server.MapPath("~/App_Data");
            }
            else
            {
                string exePath = Assembly.GetExecutingAssembly().Location;
                location = Path.GetDirectoryName(exePath);
            }

            DirectoryInfo dir = new DirectoryInfo(location);
            // Every existing .lic file is removed first. GetLicenseFile takes the first .lic it
            // meets, so leftovers could shadow the new license.
            foreach (FileInfo fileInfo in dir.GetFiles())
            {
                if (fileInfo.Extension == ".lic")
                {
                    fileInfo.Delete();
                }
            }

            using (StreamWriter sw = new StreamWriter(File.Create(dir.FullName + "\\license.lic")))
            {
                sw.WriteLine(content);
            }
        }


        static string GetRuntimeLicense(Type type)
        {
            string result = null;
            // The match is by suffix, so a resource named "Company.Product.runtime.lic" qualifies.
            // FindResource returns null when no name matches.
            Stream stream = FindResource(type, "runtime.lic");
            if (stream != null)
            {
                StreamReader reader = new StreamReader(stream);
                string content = reader.ReadToEnd();
                // Closing the reader also closes the manifest resource stream.
                reader.Close();

                result = content;
            }
            return result;
        }

        static Stream FindResource(Type type, string name)
        {
            Stream stream = null;
            // When several resource names end with the given name, the first one in the order the
            // assembly reports them is used.
            foreach (string conName in type.Assembly.GetManifestResourceNames())
            {
                if (conName.EndsWith(name))
                {

                    stream = type.Assembly.GetManifestResourceStream(conName);
                    break;
                }
            }

            return stream;
        }

        static string GetLicenseFile()
        {
            string file = string.Empty;

            string location = string.Empty;
            if (HttpContext.Current != null)
            {
                HttpContext context = HttpContext.Current;
                location = context.Server.MapPath("~/App_Data");
            }
            else
            {
                string exePath = Assembly.GetExecutingAssembly().Location;
                location = Path.GetDirectoryName(exePath);
            }

            try
            {
                // A missing or unreadable folder throws here. The empty catch turns that into an
                // empty result, like the case with no .lic file.
                DirectoryInfo dir = new DirectoryInfo(location);
                foreach (FileInfo fileInfo in dir.GetFiles())
                {
                    if (fileInfo.Extension == ".lic")
                    {
                        file = fileInfo.FullName;
                        break;
                    }
                } 
            }
            catch (Exception)
            {
            }

            return file;
        }
    }
}
