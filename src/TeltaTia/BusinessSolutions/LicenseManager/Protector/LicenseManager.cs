using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Management;
using System.Runtime.CompilerServices;
using System.Web;
using System.Security;

namespace TeltaTia.BusinessSolutions.LicenseManager.Protector
{
    /// <summary>
    /// Represents a LicenseSpot server component
    /// </summary>
    public class LicenseSpotServer
    {
        /// <summary>
        /// Endpoint used for every call; it is never empty after construction because the
        /// constructor substitutes the default.
        /// </summary>
        string _url = string.Empty;
        string _apiKey = string.Empty;
        /// <summary>
        /// Created once in the constructor and shared by every request, so the URL and proxy cannot
        /// change afterwards.
        /// </summary>
        LicenseServer _licenseServer = null;

        /// <summary>
        /// Constructs an object
        /// </summary>
        /// <param name="apiKey">Specifies the API key</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public LicenseSpotServer(string apiKey)
            : this(string.Empty, null, apiKey)
        {

        }

        /// <summary>
        /// Constructs an object
        /// </summary>
        /// <param name="url">Specifies the webserver URL</param>
        /// <param name="proxy">Specifies a HTTP proxy</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public LicenseSpotServer(string url, IWebProxy proxy)
            : this(url, proxy, string.Empty)
        {

        }

        /// <summary>
        /// Constructs an object
        /// </summary>
        /// <param name="url">Specifies the webserver URL</param>
        /// <param name="proxy">Specifies a HTTP proxy</param>
        /// <param name="apiKey">Specifies the API key</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public LicenseSpotServer(string url, IWebProxy proxy, string apiKey)
        {
            // A null or empty URL falls back to the hosted endpoint, so the apiKey-only
            // constructor always talks to the default service.
            if (!string.IsNullOrEmpty(url))
                _url = url;
            else
                _url = "https://app.licensespot.com/Api/api.ashx";

            _licenseServer = new LicenseServer(_url, proxy);
            // Stored as given and appended to every query unencoded; the (url, proxy) constructor
            // leaves it empty.
            _apiKey = apiKey;
        }

        /// <summary>
        /// Checks if a license subscription is active
        /// </summary>
        /// <param name="serialNumber">Specifies the license serial number</param>
        /// <returns>Returns the server response as a string</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public string IsSubscriptionActive(string serialNumber)
        {
            // Each wrapper builds a fresh parameter set, so Dictionary.Add cannot hit a duplicate
            // key; the key names are the element names the server receives.
            Dictionary<string, string> keys = new Dictionary<string, string>();
            keys.Add("SerialNumber", serialNumber);
            string response = Request(keys, "licensespot.license.issubscriptionactive");
            return response;
        }

        /// <summary>
        /// Checks if a license is marked as genuine by the server
        /// </summary>
        /// <param name="serialNumber">Specifies the license serial number</param>
        /// <param name="hardwareId">Specifies the hardware id</param>
        /// <returns>Returns the server response as a string</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public string IsGenuine(string serialNumber,string hardwareId)
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();
            keys.Add("SerialNumber", serialNumber);
            keys.Add("HardwareId", hardwareId);
            string response = Request(keys, "licensespot.license.isgenuine");
            return response;
        }

        /// <summary>
        /// Deactivates the license in database
        /// </summary>
        /// <param name="serialNumber">Specifies the license serial number</param>
        /// <param name="hardwareId">Specifies the hardware id</param>
        /// <returns>Returns the server response as a string</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public string Deactivate(string serialNumber,string hardwareId)
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();
            keys.Add("SerialNumber", serialNumber);
            keys.Add("HardwareId", hardwareId);
            string response = Request(keys, "licensespot.license.deactivate");
            return response;
        }

        /// <summary>
        /// Activates a license
        /// </summary>
        /// <param name="serialNumber">Specifies the license serial number</param>
        /// <param name="hardwareId">Specifies the hardware id</param>
        /// <returns>Returns the server response as a string</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public string Activate(string serialNumber,string hardwareId)
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();
            keys.Add("SerialNumber", serialNumber);
            keys.Add("HardwareId", hardwareId);
            string response = Request(keys, "licensespot.license.activate");
            return response;
        }

        /// <summary>
        /// Adds a new license into database
        /// </summary>
        /// <param name="customerId">Specifies the customer id</param>
        /// <param name="licenseTemplateId">Specifies the license template id</param>
        /// <param name="properties">Specifies a collection of property names and values</param>
        /// <returns>Returns the server response as a string</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public string LicenseAdd(string customerId, string licenseTemplateId, Dictionary<string, string> properties)
        {
            // Throws NullReferenceException if properties is null; pass an empty dictionary to
            // send no custom properties.
            Dictionary<string, string> keys = new Dictionary<string, string>();
            keys.Add("CustomerId", customerId);
            keys.Add("LicenseTemplateId", licenseTemplateId);

            // With no properties, both PropertyNames and PropertyValues are left out of the
            // request rather than sent empty.
            if (properties.Count > 0)
            {
                // Names and values are filled in the same enumeration pass, so position i in one
                // list matches position i in the other.
                List<string> names = new List<string>();
                List<string> values = new List<string>();

                foreach (string key in properties.Keys)
                {
                    names.Add(key);
                    values.Add(properties[key]);
                }

                // Pairs are joined by "|", e.g. {Seats:5, Tier:Pro} gives "Seats|Tier" and
                // "5|Pro"; a "|" inside a name or value would shift the pairing.
                keys.Add("PropertyNames", string.Join("|", names.ToArray()));
                keys.Add("PropertyValues", string.Join("|", values.ToArray()));
            }

            string response = Request(keys, "licensespot.license.add");
            return response;
        }

        /// <summary>
        /// Fetches a customer from database using the email address
        /// </summary>
        /// <param name="email">Specifies the email address</param>
        /// <returns>Returns the server response as a string</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public string CustomerGetByEmail(string email)
        {
            // Uses the same server method as CustomerGetById; only the parameter name, Email or
            // CustomerId, differs.
            Dictionary<string, string> keys = new Dictionary<string, string>();
            keys.Add("Email", email);
            string response = Request(keys, "licensespot.customer.get");
            return response;
        }

        /// <summary>
        /// Fetches a customer from database using the customer id
        /// </summary>
        /// <param name="customerId">Specifies the customer id</param>
        /// <returns>Returns the server response as a string</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public string CustomerGetById(Guid customerId)
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();
            // Guid.ToString() gives the default hyphenated 36-character form.
            keys.Add("CustomerId", customerId.ToString());
            string response = Request(keys, "licensespot.customer.get");
            return response;
        }

        /// <summary>
        /// Adds a new cusotmer into database
        /// </summary>
        /// <param name="name">Specifies the customer name</param>
        /// <param name="company">Specifies the company</param>
        /// <param name="phone">Specifies the phone number</param>
        /// <param name="email">Specifies the email address</param>
        /// <param name="street1">Specifies the street1 value</param>
        /// <param name="street2">Specifies the street2 value</param>
        /// <param name="city">Specifies the city</param>
        /// <param name="state">Specifies the state</param>
        /// <param name="country">Specifies the country</param>
        /// <param name="postalCode">Specifies the postal code</param>
        /// <returns>Returns the server response as a string</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public string CustomerAdd(string name,string company,string phone,string email,string street1,string street2, string city,string state,string country, string postalCode)
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();
            keys.Add("Name", name);
            keys.Add("Company", company);
            keys.Add("PhoneNumber", phone);
            keys.Add("Email", email);
            keys.Add("Street1", street1);
            keys.Add("Street2", street2);
            keys.Add("City", city);
            keys.Add("State", state);
            keys.Add("Country", country);
            keys.Add("PostalCode", postalCode);
            string response = Request(keys, "licensespot.customer.add");
            return response;
        }

        /// <summary>
        /// Wraps the parameters in a &lt;parameters&gt; document, URL-encodes it and hands the
        /// query string to the shared server object.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private string Request(Dictionary<string,string> keys, string method)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("<parameters>");

            foreach (string key in keys.Keys)
            {
                // Only values are XML-escaped, e.g. "A&B" becomes "A&amp;B"; keys go in as element
                // names, so they must already be valid XML names.
                builder.Append("<" + key + ">" + SecurityElement.Escape(keys[key]) + "</" + key + ">");
            }

            builder.Append("</parameters>");

            StringBuilder data = new StringBuilder();
            data.Append("?method=" + method);
            // The whole XML is URL-encoded once, so escaped entities such as "&amp;" cannot be
            // read as query separators.
            data.Append("&data=" + HttpUtility.UrlEncode(builder.ToString()));
            data.Append("&apikey=" + _apiKey);
            return _licenseServer.SendApiRequest(data.ToString());
        }
    }

    /// <summary>
    /// Holds the paths to search and the loaded license file; neither is checked or set here.
    /// </summary>
    public class LicenseValidationInfo
    {
        LicenseFile _file = null;
        string[] _searchPaths;

        public string[] SearchPaths
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _searchPaths; }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set { _searchPaths = value; }
        }

        public LicenseFile LicenseFile
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _file;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                _file = value;
            }
        }
    }

    /// <summary>
    /// Base for the limit nodes of a license; the owning license receives InvalidReason when a
    /// check fails.
    /// </summary>
    public class Limit
    {
        ExtendedLicense _license = null;
        string _name = string.Empty;

        public string Name
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _name; }
        }

        public ExtendedLicense License
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _license; }
        }

        /// <summary>
        /// Constructs an object
        /// </summary>
        /// <param name="license">Represents the license holding the node</param>
        /// <param name="name">Specifies the node name</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public Limit(ExtendedLicense license,string name)
        {
            _license = license;
            _name = name;
        }

        /// <summary>
        /// Validates the current evaluated object
        /// </summary>
        /// <param name="type">Represents the node type being validated</param>
        /// <param name="instance">Specifies the current instance being validated</param>
        /// <returns>Returns true if the current node is valid, else false</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public virtual bool Validate(Type type, object instance)
        {
            // The base fails every check, so a limit kind without an override never validates.
            return false;
        }

        /// <summary>
        /// Loads the object from node
        /// </summary>
        /// <param name="node">Specifies the xml node object</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public virtual void LoadFromXml(XmlNode node)
        {

        }
    }

    /// <summary>
    /// Represents a LimitActivation node
    /// </summary>
    public class LimitActivation:Limit
    {
        /// <summary>
        /// All three fields keep these defaults when the matching attribute is missing from the
        /// XML.
        /// </summary>
        bool _useHardwareLock = false;
        int _gracePeriod = 0;
        string _hardwareId;

        public bool IsActivated
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                // Activation means only that a hardware id was stored; whether it matches this
                // machine is decided in Validate.
                if (string.IsNullOrEmpty(this.HardwareId))
                    return false;
                else
                    return true;
            }
        }

        public string HardwareId
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _hardwareId; }
        }

        public int GracePeriod
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _gracePeriod; }
        }

        public bool UseHardwareLock
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _useHardwareLock; }
        }

        /// <summary>
        /// Constructs an object
        /// </summary>
        /// <param name="license">Represents the license holding the node</param>
        /// <param name="name">Specifies the node name</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public LimitActivation(ExtendedLicense license, string name)
            : base(license, name)
        {

        }

        /// <summary>
        /// Loads the object from node
        /// </summary>
        /// <param name="node">Specifies the xml node object</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override void LoadFromXml(XmlNode node)
        {
            // int.Parse and bool.Parse throw FormatException on malformed text; bool.Parse accepts
            // "true"/"false" in any letter case.
            if (node.Attributes["gracePeriod"] != null)
            {
                _gracePeriod = int.Parse(node.Attributes["gracePeriod"].Value);
            }

            if (node.Attributes["useHardwareLock"] != null)
            {
                _useHardwareLock = bool.Parse(node.Attributes["useHardwareLock"].Value);
            }

            if (node.Attributes["hardwareId"] != null)
            {
                _hardwareId = node.Attributes["hardwareId"].Value;
            }

            // The base load does nothing, so its position after the attribute reads has no effect.
            base.LoadFromXml(node);
        }

        /// <summary>
        /// Validates the current evaluated object
        /// </summary>
        /// <param name="type">Represents the node type being validated</param>
        /// <param name="instance">Specifies the current instance being validated</param>
        /// <returns>Returns true if the current node is valid, else false</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override bool Validate(Type type, object instance)
        {
            bool isvalid = false;

            // The grace period is checked first; while it lasts, neither the activation nor the
            // hardware lock is consulted.
            if (this.GracePeriod > 0)
            {
                TimeSpan span = DateTime.Now.Subtract(this.License.CreatedDate);
                // Days truncates, e.g. 10 days 23 hours since CreatedDate gives 10, which passes a
                // gracePeriod of 11 but not of 10.
                int days = span.Days;

                if (days < this.GracePeriod)
                {
                    isvalid = true;
                }
            }

            // InvalidReason is only written on failure, never cleared on success, so an earlier
            // message can remain.
            if (!isvalid)
            {
                if (!this.UseHardwareLock)
                {
                    // Without a hardware lock, any non-empty stored id counts as activated,
                    // whichever machine it came from.
                    if (!string.IsNullOrEmpty(this.HardwareId))
                    {
                        isvalid = true;
                    }
                    else
                    {
                        this.License.InvalidReason = "The license is not activated";
                    }
                }
                else
                {
                    string hardwareId = this.License.GetHardwareId();

                    // Ordinal, case-sensitive comparison, so the stored id must be exactly the
                    // Base64 text the license computes.
                    if (this.HardwareId == hardwareId)
                    {
                        isvalid = true;
                    }
                    else
                    {
                        this.License.InvalidReason = "The license was not activated using this machine";
                    }
                }
            }

            return isvalid;
        }
    }

    /// <summary>
    /// Represents a LimitBeta object
    /// </summary>
    public class LimitBeta : Limit
    {
        DateTime _startDate;
        DateTime _endDate;

        public DateTime EndDate
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _endDate; }
        }

        public DateTime StartDate
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _startDate; }
        }

        /// <summary>
        /// Constructs an object
        /// </summary>
        /// <param name="license">Represents the license holding the node</param>
        /// <param name="name">Specifies the node name</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public LimitBeta(ExtendedLicense license, string name)
            : base(license, name)
        {

        }

        /// <summary>
        /// Loads the object from node
        /// </summary>
        /// <param name="node">Specifies the xml node object</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override void LoadFromXml(XmlNode node)
        {
            // DateTime.Parse follows the current culture, so a date written in another culture's
            // format can throw or be read differently.
            if (node.Attributes["startDate"] != null)
            {
                _startDate = DateTime.Parse(node.Attributes["startDate"].Value);
            }

            // With no endDate attribute the end stays DateTime.MinValue and Validate always
            // reports expiry.
            if (node.Attributes["endDate"] != null)
            {
                _endDate = DateTime.Parse(node.Attributes["endDate"].Value);
            }

            base.LoadFromXml(node);
        }

        /// <summary>
        /// Validates the current evaluated object
        /// </summary>
        /// <param name="type">Represents the node type being validated</param>
        /// <param name="instance">Specifies the current instance being validated</param>
        /// <returns>Returns true if the current node is valid, else false</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override bool Validate(Type type, object instance)
        {
            bool isvalid = false;

            // The deadline is inclusive: a license whose EndDate equals the current UTC time still
            // passes.
            if (this.EndDate >= DateTime.UtcNow)
            {
                isvalid = true;
            }
            else
            {
                this.License.InvalidReason = "The beta period has expired";
            }

            return isvalid;
        }
    }

    /// <summary>
    /// Represents a LimitSubscription object
    /// </summary>
    public class LimitSubscription : Limit
    {
        bool _active;

        public bool Active
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _active; }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set { _active = value; }
        }

        /// <summary>
        /// Constructs an object
        /// </summary>
        /// <param name="license">Represents the license holding the node</param>
        /// <param name="name">Specifies the node name</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public LimitSubscription(ExtendedLicense license, string name)
            : base(license, name)
        {

        }

        /// <summary>
        /// Loads the object from node
        /// </summary>
        /// <param name="node">Specifies the xml node object</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override void LoadFromXml(XmlNode node)
        {
            // A missing "active" attribute leaves the subscription inactive, so Validate fails.
            if (node.Attributes["active"] != null)
            {
                _active = bool.Parse(node.Attributes["active"].Value);
            }

            base.LoadFromXml(node);
        }

        /// <summary>
        /// Validates the current evaluated object
        /// </summary>
        /// <param name="type">Represents the node type being validated</param>
        /// <param name="instance">Specifies the current instance being validated</param>
        /// <returns>Returns true if the current node is valid, else false</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override bool Validate(Type type, object instance)
        {
            bool isvalid = false;

            // Only the flag loaded from XML or set through Active is consulted; no server call is
            // made here.
            if (this.Active)
            {
                isvalid = true;
            }
            else
            {
                this.License.InvalidReason = "The subscription is not active";
            }

            return isvalid;
        }
    }

    /// <summary>
    /// Represents a LimitTrial object
    /// </summary>
    public class LimitTrial : Limit
    {
        DateTime _startDate;
        DateTime _endDate;

        public DateTime EndDate
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _endDate; }
        }

        public DateTime StartDate
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _startDate; }
        }

        /// <summary>
        /// Constructs an object
        /// </summary>
        /// <param name="license">Represents the license holding the node</param>
        /// <param name="name">Specifies the node name</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public LimitTrial(ExtendedLicense license, string name)
            : base(license, name)
        {

        }

        /// <summary>
        /// Loads the object from node
        /// </summary>
        /// <param name="node">Specifies the xml node object</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override void LoadFromXml(XmlNode node)
        {
            // DateTime.Parse follows the current culture, so a date written in another culture's
            // format can throw or be read differently.
            if (node.Attributes["startDate"] != null)
            {
                _startDate = DateTime.Parse(node.Attributes["startDate"].Value);
            }

            // With no endDate attribute the end stays DateTime.MinValue and Validate always
            // reports expiry.
            if (node.Attributes["endDate"] != null)
            {
                _endDate = DateTime.Parse(node.Attributes["endDate"].Value);
            }

            base.LoadFromXml(node);
        }

        /// <summary>
        /// Validates the current evaluated object
        /// </summary>
        /// <param name="type">Represents the node type being validated</param>
        /// <param name="instance">Specifies the current instance being validated</param>
        /// <returns>Returns true if the current node is valid, else false</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override bool Validate(Type type, object instance)
        {
            bool isvalid = false;

            // The deadline is inclusive: a license whose EndDate equals the current UTC time still
            // passes.
            if (this.EndDate >= DateTime.UtcNow)
            {
                isvalid = true;
            }
            else
            {
                this.License.InvalidReason = "The trial period has expired";
            }

            return isvalid;
        }
    }

    /// <summary>
    /// Represents a MachineProfile object
    /// </summary>
    public class MachineProfile
    {
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private static string GetHardDriveId()
        {
            // The first two characters of the system directory give the system drive, e.g. "C:",
            // which is the WMI key used below.
            string driveLetter = Environment.SystemDirectory.Substring(0, 2);
            ManagementObject disk = new ManagementObject(@"Win32_LogicalDisk.DeviceID=""" + driveLetter + @"""");
            // VolumeSerialNumber belongs to the volume, so reformatting the system drive changes
            // the hardware id.
            string hardDriveId = disk.GetPropertyValue("VolumeSerialNumber").ToString();
            return hardDriveId;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private static string GetMotherboardSerial()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_baseboard");
            ManagementObjectCollection results = searcher.Get();

            // Only the first baseboard returned is used; with none, the serial part of the id is
            // empty.
            foreach (ManagementObject result in results)
            {
                string serial = result.GetPropertyValue("SerialNumber").ToString();
                return serial;
            }
            return string.Empty;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private static string GetMacAddresses()
        {
            string mac = string.Empty;
            foreach (System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                mac += adapter.GetPhysicalAddress().ToString();
            }
            return mac;
        }

        /// <summary>
        /// Gets a string containing the machine hardware id
        /// </summary>
        /// <returns>Returns the hardware id</returns>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static string GetHardwareId()
        {
            // Drive and board serials are joined without a separator before hashing, so any change
            // in either gives a different id.
            string hardwareComposition = GetHardDriveId() + GetMotherboardSerial();
            // The algorithm is resolved by name through CryptoConfig; changing the name changes
            // every computed id, and ids stored at activation would no longer match.
            HashAlgorithm algorithm = HashAlgorithm.Create("System.Security.Cryptography.HashAlgorithm");//Specifies the hash method
            byte[] keyData = Encoding.UTF8.GetBytes(hardwareComposition);
            byte[] key = algorithm.ComputeHash(keyData);
            // Base64 of the digest is the form compared against the hardwareId stored in the
            // license XML.
            return Convert.ToBase64String(key);
        }
    }

    /// <summary>
    /// Represents a license property
    /// </summary>
    public class Property
    {
        /// <summary>
        /// Name and value are set only in the constructor; the class exposes no setters.
        /// </summary>
        string _name = string.Empty;
        string _value = string.Empty;

        public string Value
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _value; }
        }

        public string Name
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get { return _name; }
        }

        /// <summary>
        /// Constructs an object
        /// </summary>
        /// <param name="name">Specifies the property name</param>
        /// <param name="value">Specifies the property value</param>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public Property(string name, string value)
        {
            _name = name;
            _value = value;
        }
    }
}
