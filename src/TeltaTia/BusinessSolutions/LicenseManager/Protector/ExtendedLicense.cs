using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Xml;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Management;
using System.Web;
using Microsoft.Win32;

namespace TeltaTia.BusinessSolutions.LicenseManager.Protector
{
    /// <summary>
    /// Represents an extended license
    /// </summary>
    public class ExtendedLicense
    {
        string _SerialNumber;
        List<Property> _Properties;
        List<Limit> _Limits;
        public string PublicKey { get; set; }
        /// <summary>
        /// The parsed license document, set only by FromXmlString. Validate checks its signature,
        /// so the signature covers the same document the fields were read from.
        /// </summary>
        XmlDocument _CurrentDocument;
        Type _LicensedType;
        string _InvalidReason;
        object _InstanceObject;
        IWebProxy _Proxy = null;
        string _ApiUrl;
        DateTime _createdDate;
        LicenseFile _licenseFile;
        bool _isWebContext;
        bool _isSharepointServer;
        /// <summary>
        /// Filled only when _isSharepointServer becomes true. When it is, it replaces the machine
        /// hardware ID in GetHardwareId.
        /// </summary>
        string _sharepointServerId;

        /// <summary>
        /// Gets the hardware identifier
        /// </summary>
        public string HardwareID
        {
            get
            {
                // Computed on every read, not cached. The web check inside reads
                // HttpContext.Current each time.
                return GetHardwareId();
            }
        }

        /// <summary>
        /// Gets the license file
        /// </summary>
        public LicenseFile LicenseFile
        {
            get { return _licenseFile; }
        }

        /// <summary>
        /// Gets the created date of the license
        /// </summary>
        public DateTime CreatedDate
        {
            get { return _createdDate; }
        }

        /// <summary>
        /// Gets or sets the API URL
        /// </summary>
        public string ApiUrl
        {
            get { return _ApiUrl; }
            set { _ApiUrl = value; }
        }

        /// <summary>
        /// Gets or sets the HTTP proxy
        /// </summary>
        public IWebProxy Proxy
        {
            get { return _Proxy; }
            set { _Proxy = value; }
        }

        /// <summary>
        /// Gets the object that the license was created for
        /// </summary>
        public object InstanceObject
        {
            get { return _InstanceObject; }
        }

        /// <summary>
        /// Gets the reason of invalidation
        /// </summary>
        public string InvalidReason
        {
            get { return _InvalidReason; }
            set { _InvalidReason = value; }
        }

        /// <summary>
        /// Gets the licensed type
        /// </summary>
        public Type LicensedType
        {
            get { return _LicensedType; }
        }

        /// <summary>
        /// Gets the limits
        /// </summary>
        public List<Limit> Limits
        {
            get { return _Limits; }
        }

        /// <summary>
        /// Gets the properties
        /// </summary>
        public List<Property> Properties
        {
            get { return _Properties; }
        }

        /// <summary>
        /// Gets the serial number
        /// </summary>
        public string SerialNumber
        {
            get { return _SerialNumber; }
        }

        /// <summary>
        /// Checks if the activation limit is activated, and returns True if so
        /// </summary>
        public bool IsActivated
        {
            get
            {
                // The cast holds because ReadLimits only ever creates a LimitActivation under the
                // name "Activation".
                LimitActivation activation = (LimitActivation)GetLimit("Activation");
                if (activation == null)
                {
                    return false;
                }
                else
                {
                    return activation.IsActivated;
                }
            }
        }

        public bool IsSubscriptionActive
        {
            get
            {
                // Every read makes a server round trip. A rejected or malformed response throws
                // ExtendedLicenseException from ParseResult.
                LicenseSpotServer ls = new LicenseSpotServer(ApiUrl, Proxy);

                string result = ls.IsSubscriptionActive(this._SerialNumber);

                result = ParseResult(result);

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(result);

                // ParseResult returns the root's inner XML, so it must form a single element. All
                // of its text must be "true" or "false", or LoadXml or bool.Parse throws.
                return bool.Parse(doc.DocumentElement.InnerText);
            }
        }

        /// <summary>
        /// Checks if the license is subscription
        /// </summary>
        public bool IsSubscription
        {
            get
            {
                // Only the presence of the limit matters here; its settings are not checked.
                return (GetLimit("Subscription") == null) ? false : true;
            }
        }

        /// <summary>
        /// Checks if the license is an activation license instead of a serial license
        /// </summary>
        public bool IsActivation
        {
            get
            {
                return (GetLimit("Activation") == null) ? false : true;
            }
        }

        /// <summary>
        /// Checks if a special limit is "Trial"
        /// </summary>
        public bool IsTrial
        {
            get
            {
                return (GetLimit("Trial") == null) ? false : true;
            }
        }

        /// <summary>
        /// Checks if a special limit is "Beta"
        /// </summary>
        public bool IsBeta
        {
            get
            {
                return (GetLimit("Beta") == null) ? false : true;
            }
        }

        /// <summary>
        /// Checks if the license is not loaded
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // Loaded state is judged by serial number alone. A document without a SerialNumber
                // element counts as empty even if it has limits.
                return string.IsNullOrEmpty(_SerialNumber);
            }
        }

        internal bool IsWebContext()
        {
            return _isWebContext;
        }

        internal bool IsSharepointServer()
        {
            return _isSharepointServer;
        }

        /// <summary>
        /// Checks if the license is a web license
        /// </summary>
        internal bool IsWebLicense()
        {
            // HttpContext.Current is read again here, so a call from a thread with no current
            // request returns false even after construction in a web context.
            if (!IsWebContext())
            {
                return false;
            }

            return (HttpContext.Current != null);
        }

        void CheckSharepointLicense()
        {
            // Cleared first, so a failure below leaves the flag false.
            _isSharepointServer = false;

            try
            {
                // Do the check only in web contexts
                if (IsWebLicense())
                {
                    Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
                    // The first registry path is tried before the second, and the first key found
                    // wins.
                    RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0");
                    if (key == null)
                    {
                        key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0");
                    }
                    if (key != null)
                    {
                        // A key without a ServerId value makes this line throw, and the exception
                        // propagates out of the constructor. The flag is set after the ID, so it
                        // is never true without an ID.
                        _sharepointServerId = key.GetValue("ServerId").ToString();
                        _isSharepointServer = true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        void CheckNonWebLicense()
        {
            _isWebContext = false;
            // Any exception from touching HttpContext is swallowed and leaves _isWebContext false,
            // so callers outside ASP.NET are treated as non-web.
            try
            {

                // Check if the web component exists
                try
                {
                    if (HttpContext.Current != null)
                    {
                        _isWebContext = true;
                        return;
                    }
                }
                catch { }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Initializes a new instance of ExtendedLicense
        /// </summary>
        public ExtendedLicense()
        {
            _Properties = new List<Property>();
            _Limits = new List<Limit>();
            _Proxy = null;

            // Order matters: CheckSharepointLicense calls IsWebLicense, which reads _isWebContext
            // set here.
            CheckNonWebLicense();

            CheckSharepointLicense();
        }

        /// <summary>
        /// Expects a root element with a "stat" attribute. On "ok" it returns the root's inner XML.
        /// Otherwise it copies "msg" from the first child into InvalidReason and throws. A root
        /// without "stat" throws NullReferenceException instead.
        /// </summary>
        string ParseResult(string result)
        {
            string value = string.Empty;

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(result);
            }
            catch (Exception)
            {
                // InvalidReason is set before throwing, so a caller catching the exception can
                // still read it.
                this.InvalidReason = "The license response has an invalid format";
                throw new ExtendedLicenseException(this.InvalidReason);
            }
            if (doc.DocumentElement.Attributes["stat"].Value == "ok")
            {
                value = doc.DocumentElement.InnerXml;
            }
            else
            {
                string reason = doc.DocumentElement.ChildNodes[0].Attributes["msg"].Value;
                this.InvalidReason = reason;
                value = doc.DocumentElement.ChildNodes[0].Attributes["code"].Value;
                throw new ExtendedLicenseException(this.InvalidReason);
            }

            return value;
        }

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", SetLastError = true)]
        static extern IntPtr LoadLibraryEx(
            [MarshalAs(UnmanagedType.LPWStr)] String lpFileName,
            IntPtr Reserved,
            uint dwFlags
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int FreeLibrary(
            IntPtr hModule
        );

        /// <summary>
        /// The SharePoint server ID takes precedence. A web request outside SharePoint gets an
        /// empty string.
        /// </summary>
        internal string GetHardwareId()
        {
            string hardwareId = string.Empty;
            if (_isSharepointServer)
            {
                hardwareId = _sharepointServerId;
            }
            else
            {
                if (!IsWebLicense())
                {
                    hardwareId = MachineProfile.GetHardwareId();
                }
            }

            return hardwareId;
        }

        /// <summary>
        /// Activates the license with a serial number
        /// </summary>
        /// <returns></returns>
        public string Activate()
        {
            return this.Activate(this.SerialNumber);
        }

        /// <summary>
        /// Activates the license with a serial number
        /// </summary>
        /// <returns></returns>
        public string Activate(string serialNumber)
        {
            // Sends the current hardware ID, whereas Deactivate sends the one stored in the
            // Activation limit.
            LicenseSpotServer ls = new LicenseSpotServer(this.ApiUrl, this.Proxy);
            string hardwareId = GetHardwareId();
            string xml = ls.Activate(serialNumber, hardwareId);

            xml = ParseResult(xml);

            return xml;
        }

        /// <summary>
        /// Checks if the license is valid
        /// </summary>
        /// <returns></returns>
        public bool Validate()
        {
            if (this.IsEmpty)
            {
                this.InvalidReason = "No license was found";
                return false;
            }

            // The signature is checked before any limit, so limits are only evaluated on a
            // verified document. A non-empty serial number means FromXmlString ran, so
            // _CurrentDocument is set.
            bool isValid = ValidateSignature(this._CurrentDocument);
            if (isValid)
            {
                foreach (Limit limit in this.Limits)
                {
                    // Stops at the first failing limit. The type and instance are whatever
                    // SetLicenseType stored, or null if it was never called.
                    isValid = limit.Validate(_LicensedType, _InstanceObject);
                    if (!isValid)
                    {
                        break;
                    }
                }
            }

            return isValid;
        }

        internal void SetLicenseType(Type t, object instance)
        {
            _LicensedType = t;
            _InstanceObject = instance;
        }

        bool ValidateSignature(XmlDocument dom)
        {
            return ValidateSignature(dom, null);
        }

        /// <summary>
        /// A null or empty publicKey falls back to PublicKey. An exception during verification
        /// returns false without changing InvalidReason.
        /// </summary>
        bool ValidateSignature(XmlDocument dom, string publicKey)
        {
            bool ret = false;


            RSA rsa = RSA.Create();
            if (string.IsNullOrEmpty(publicKey))
            {
                publicKey = this.PublicKey;
            }
            if (!string.IsNullOrEmpty(publicKey))
            {
                // This is outside the try, so a malformed key string throws to the caller instead
                // of returning false.
                rsa.FromXmlString(publicKey);
                try
                {
                    if (VerifyDocument(rsa, dom))
                    {
                        ret = true;
                    }
                    else
                    {
                        _InvalidReason = "The signature is invalid";
                    }
                }
                catch
                {
                }
            }
            else
            {
                _InvalidReason = "The public key is invalid";
            }

            return ret;
        }

        /// <summary>
        /// Verify the signature of an XML document
        /// against an asymmetric algorithm.
        /// </summary>
        bool VerifyDocument(RSA signingKey, XmlDocument Doc)
        {
            SignedXml signedXml = new SignedXml(Doc);
            try
            {
                // Only the first element named Signature is used. If there is none, the null node
                // makes LoadXml throw and the method returns false.
                XmlNode node = Doc.GetElementsByTagName("Signature").Item(0);

                signedXml.LoadXml((XmlElement)node);
            }
            catch (Exception)
            {
                return false;
            }

            // Verifies against the given key only, not against key info embedded in the signature.
            return signedXml.CheckSignature(signingKey);
        }

        /// <summary>
        /// Loads the extended license from an XML string
        /// </summary>
        /// <param name="xml"></param>
        public void FromXmlString(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, DTDs and external entities are not fetched while loading.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            _CurrentDocument = doc;
            FromXml(doc.DocumentElement);
        }

        internal void SetLicenseFile(LicenseFile f)
        {
            _licenseFile = f;
            // Round-trips through XML text. A LicenseFile with no document yields null here and
            // this line throws NullReferenceException.
            FromXmlString(f.ToXmlDocument().OuterXml);
        }

        /// <summary>
        /// Gets a property by its name
        /// </summary>
        /// <param name="name">Name of the property</param>
        /// <returns>The property value</returns>
        public string GetProperty(string name)
        {
            // Case-insensitive match; with duplicate names the first one wins. A null name throws.
            foreach (Property p in _Properties)
            {
                if (p.Name.ToLower() == name.ToLower())
                {
                    return p.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the trial limit (backword compatible)
        /// </summary>
        /// <returns>LimitTrial, null if no trial limit is specified</returns>
        public LimitTrial GetTrialLimit()
        {
            return (LimitTrial)GetLimit("Trial");
        }

        Limit GetLimit(string name)
        {
            foreach (Limit l in _Limits)
            {
                // Case-insensitive, unlike ReadLimits, which matches the "type" attribute exactly.
                if (l.Name.ToLower() == name.ToLower())
                {
                    return l;
                }
            }
            return null;
        }

        bool FromXml(XmlNode node)
        {
            // Only failures reading SerialNumber or CreatedDate return false. Errors in properties
            // or limits propagate, including a missing Limits element.
            try
            {
                if (node["SerialNumber"] != null)
                {
                    _SerialNumber = node["SerialNumber"].InnerText;
                }
                if (node["CreatedDate"] != null)
                {
                    // DateTime.Parse uses the current culture, so the same text can parse
                    // differently or fail on another machine.
                    _createdDate = DateTime.Parse(node["CreatedDate"].InnerText);
                }
            }
            catch
            {
                return false;
            }

            ReadProperties(node);
            ReadLimits(node["Limits"]);

            return true;
        }

        void ReadLimits(XmlNode node)
        {
            // Unknown "type" values are skipped. A child element without a "type" attribute throws
            // NullReferenceException. Each limit's name equals its type string, which is what
            // GetLimit looks up.
            _Limits.Clear();
            foreach (XmlNode nod in node.ChildNodes)
            {
                if (nod.Attributes["type"].Value == "Trial")
                {
                    LimitTrial l = new LimitTrial(this, "Trial");
                    l.LoadFromXml(nod);

                    _Limits.Add(l);
                }
                else if (nod.Attributes["type"].Value == "Beta")
                {
                    LimitBeta l = new LimitBeta(this, "Beta");
                    l.LoadFromXml(nod);

                    _Limits.Add(l);
                }
                else if (nod.Attributes["type"].Value == "Activation")
                {
                    LimitActivation l = new LimitActivation(this, "Activation");
                    l.LoadFromXml(nod);

                    _Limits.Add(l);
                }
                else if (nod.Attributes["type"].Value == "Subscription")
                {
                    LimitSubscription l = new LimitSubscription(this, "Subscription");
                    l.LoadFromXml(nod);

                    _Limits.Add(l);
                }
            }
        }

        void ReadProperties(XmlNode node)
        {
            _Properties.Clear();

            // Every other top-level element becomes a Property holding its inner text, including
            // CreatedDate and any Signature element.
            List<string> specialElements = new List<string>();
            specialElements.AddRange(new string[] { "SerialNumber", "Limits" });

            foreach (XmlNode firstLevelElement in node.ChildNodes)
            {
                if (!specialElements.Contains(firstLevelElement.Name))
                {
                    Property property = new Property(firstLevelElement.Name, firstLevelElement.InnerText);
                    _Properties.Add(property);
                }
            }
        }

        /// <summary>
        /// Checks if the license serial number has an active subscription
        /// </summary>
        /// <param name="serialNumber">Serial number to check the subscription for</param>
        /// <returns>True indecates an active subscription</returns>
        public bool IsSubscriptionActiveSerial(string serialNumber)
        {
            return this.IsSubscriptionActiveSerial(serialNumber, false, null);
        }

        /// <summary>
        /// Checks if the license serial number has an active subscription
        /// </summary>
        /// <param name="serialNumber">Serial number to check the subscription for</param>
        /// <param name="validate">Indicates whether to validate the response or not</param>
        /// <param name="publicKey">The public key to validate the response against incase it's different than the public key in the license file</param>
        /// <returns></returns>
        public bool IsSubscriptionActiveSerial(string serialNumber, bool validate, string publicKey)
        {
            bool isValid = false;

            LicenseSpotServer ls = new LicenseSpotServer(this.ApiUrl, this.Proxy);

            string result = ls.IsSubscriptionActive(serialNumber);

            result = ParseResult(result);

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(result);

            // When validate is false, the response value is used with no signature check.
            if (validate)
            {
                isValid = ValidateSignature(doc, publicKey);
            }

            // When the signature fails, the method returns false without reading the value.
            if (!validate || isValid)
            {
                // The first child's text must parse as a boolean ("true"/"false", any case), or
                // bool.Parse throws.
                isValid = bool.Parse(doc.DocumentElement.ChildNodes[0].InnerText);
            }

            return isValid;
        }

        /// <summary>
        /// Verifies whether this license is genuine or not, and returns True of so
        /// </summary>
        /// <returns></returns>
        public bool IsGenuine()
        {
            return IsGenuine(false, null);
        }

        /// <summary>
        /// Deactivates a license
        /// </summary>
        /// <returns></returns>
        public bool Deactivate()
        {
            bool isValid = false;
            LicenseSpotServer ls = new LicenseSpotServer(this.ApiUrl, this.Proxy);
            string hardwareId = GetHardwareId();

            LimitActivation l;
            // Keeps the HardwareId of the last LimitActivation, replacing the current machine ID,
            // so the request names the machine recorded in the license.
            foreach (Limit b in this.Limits)
            {
                if (b is LimitActivation)
                {
                    l = (LimitActivation)b;
                    hardwareId = l.HardwareId;
                }
            }
            string result = ls.Deactivate(_SerialNumber, hardwareId);

            result = ParseResult(result);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(result);

            isValid = bool.Parse(doc.DocumentElement.ChildNodes[0].InnerText);

            // The server value is negated: a value of "false" is reported as true.
            return !isValid;
        }

        /// <summary>
        /// Verifies whether this license is genuine or not, and returns True of so
        /// <param name="validate">Indicates whether to validate the response or not</param>
        /// <param name="publicKey">The public key to validate the response against incase it's different than the public key in the license file</param>
        /// </summary>
        /// <returns></returns>
        public bool IsGenuine(bool validate, string publicKey)
        {
            bool isValid = false;
            LicenseSpotServer ls = new LicenseSpotServer(this.ApiUrl, this.Proxy);
            string hardwareId = GetHardwareId();

            // Sends the current machine's hardware ID.
            string result = ls.IsGenuine(_SerialNumber, hardwareId);
            result = ParseResult(result);

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(result);

            if (validate)
            {
                isValid = ValidateSignature(doc, publicKey);
            }

            if (!validate || isValid)
            {
                isValid = bool.Parse(doc.DocumentElement.ChildNodes[0].InnerText);
            }

            return isValid;
        }
    }
}
