using System;
using System.Text;
using System.Net;

namespace TeltaTia.BusinessSolutions.LicenseManager.Protector
{
    /// <summary>
    /// Represents the base class for license servers
    /// </summary>
    public class LicenseServer
    {
        /// <summary>
        /// Request paths are appended to this prefix by plain concatenation, so the separator must
        /// come from one side.
        /// </summary>
        string _url;
        IWebProxy _proxy;

        /// <summary>
        /// Initializes a new instance of LicenseServer class
        /// </summary>
        /// <param name="url">Server URL</param>
        /// <param name="proxy">Web proxy to use, if available</param>
        public LicenseServer(string url, IWebProxy proxy)
        {
            _url = url;
            _proxy = proxy;
        }

        /// <summary>
        /// Sends an API request to the server
        /// </summary>
        /// <param name="url">API URL</param>
        /// <returns>XML response</returns>
        public string SendApiRequest(string url)
        {
            try
            {
                // Any failure becomes ExtendedLicenseException with a fixed message, and the
                // original exception is not attached.
                WebClient wc = new WebClient();
                // Assigned as is; a null proxy on WebClient means no proxy is used.
                wc.Proxy = _proxy;
                return wc.DownloadString(_url + url);
            }
            catch (Exception)
            {
                throw new ExtendedLicenseException("The LicenseSpot server cannot be reach at this time");
            }
        }

        /// <summary>
        /// Sends an API request to the server
        /// </summary>
        /// <param name="url">API URL</param>
        /// <returns>XML response</returns>
        public string SendApiRequest2(string url)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            // The argument is used twice: appended to the address and sent as the form body. ASCII
            // encoding turns non-ASCII characters into '?'.
            byte[] bytes = encoding.GetBytes(url);

            WebRequest request = WebRequest.Create(_url + url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // Must equal the number of bytes written below, or the request fails.
            request.ContentLength = bytes.Length;

            // A null proxy is set explicitly, which disables the default system proxy instead of
            // inheriting it.
            if (_proxy != null)
            {
                request.Proxy = _proxy;
            }
            else
            {
                request.Proxy = null;
            }

            using (System.IO.Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }

            string res = string.Empty;
            // Unlike SendApiRequest, failures here surface as the raw WebException.
            using (WebResponse response = request.GetResponse())
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    res = reader.ReadToEnd();
                    reader.Close();
                }
            }

            return res;
        }
    }
}
