using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using TeltaTia.BusinessSolutions.LicenseManager.Protector;
using Xunit;

// Jobs 7 to 12 against the stand-in licence server of stubs/, listening in this process on a free
// loopback port.
public class ServerTests
{
    /// <summary>
    /// Initialised once, on first use of the class; the listener is never stopped, and its
    /// background thread ends with the process.
    /// </summary>
    static readonly string Url = StartStub();

    static string StartStub()
    {
        // HttpListener prefixes must end in "/", so the stub listens on the URL plus a slash,
        // while clients get it without one.
        string url = "http://127.0.0.1:" + FreePort() + "/Api/api.ashx";
        HttpListener listener = LicenseServerStub.Program.Listen(url + "/");
        new Thread(() => LicenseServerStub.Program.Serve(listener)) { IsBackground = true }.Start();
        return url;
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read and released at once.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Checks that the answer is a failure and returns its err msg attribute.
    /// </summary>
    static string Refusal(string response)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(response);
        Assert.Equal("fail", doc.DocumentElement.GetAttribute("stat"));
        return doc.DocumentElement["err"].GetAttribute("msg");
    }

    [Fact]
    public void SubscriptionChecksAreRefusedWithTheServersMessage()
    {
        ExtendedLicense license = new ExtendedLicense { ApiUrl = Url };
        license.FromXmlString("<License><SerialNumber>SN-10</SerialNumber><Limits/></License>");

        string message = Assert.Throws<ExtendedLicenseException>(() => license.IsSubscriptionActive).Message;
        // Contains is used because the method name arrives with a prefix before ".license."; the
        // same message is also kept in InvalidReason.
        Assert.Contains(".license.issubscriptionactive is refused by the stand-in server: SerialNumber=\"SN-10\"", message);
        Assert.Equal(message, license.InvalidReason);

        // IsSubscriptionActiveSerial sends the serial it is given instead of the license's own.
        message = Assert.Throws<ExtendedLicenseException>(() => license.IsSubscriptionActiveSerial("SN-OTHER")).Message;
        Assert.Contains("SerialNumber=\"SN-OTHER\"", message);
        Assert.Equal(message, license.InvalidReason);
    }

    // A web app, where the library takes an empty hardware id: an ASP.NET host in its own domain.
    public class WebApp : MarshalByRefObject
    {
        /// <summary>
        /// Runs inside the ASP.NET application domain, with HttpContext.Current set from a
        /// SimpleWorkerRequest so that the library sees a web request.
        /// </summary>
        public string[] Run(string url)
        {
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("/", "", new StringWriter()));
            ExtendedLicense license = new ExtendedLicense { ApiUrl = url };
            license.FromXmlString("<License><SerialNumber>SN-WEB</SerialNumber>"
                + "<Limits><Limit type=\"Activation\" hardwareId=\"HW-STORED\"/></Limits></License>");
            return new[]
            {
                MessageOf(() => license.Activate("SN-GIVEN")),
                MessageOf(() => license.Activate()),
                MessageOf(() => license.Deactivate()),
                MessageOf(() => license.IsGenuine()),
            };
        }

        /// <summary>
        /// Returns the exception message, or "answered" plus the result, so an unexpected success
        /// still shows in the asserts.
        /// </summary>
        static string MessageOf(Func<object> call)
        {
            try
            {
                return "answered " + call();
            }
            catch (ExtendedLicenseException ex)
            {
                return ex.Message;
            }
        }
    }

    [Fact]
    public void ActivateDeactivateAndGenuineCheckAreRefusedInAWebApp()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        // CreateApplicationHost loads WebApp from the bin folder of the host's directory, so both
        // the test assembly and the library are copied there.
        foreach (string assembly in new[] { typeof(WebApp).Assembly.Location, typeof(ExtendedLicense).Assembly.Location })
        {
            File.Copy(assembly, Path.Combine(folder, "bin", Path.GetFileName(assembly)));
        }
        WebApp app = (WebApp)ApplicationHost.CreateApplicationHost(typeof(WebApp), "/", folder);

        string[] refusals = app.Run(Url);

        // In the web app, activation and the genuine check send an empty HardwareId even though
        // one is stored, while deactivation sends the stored HW-STORED.
        Assert.Contains(".license.activate is refused by the stand-in server: SerialNumber=\"SN-GIVEN\" HardwareId=\"\"", refusals[0]);
        Assert.Contains(".license.activate is refused by the stand-in server: SerialNumber=\"SN-WEB\" HardwareId=\"\"", refusals[1]);
        Assert.Contains(".license.deactivate is refused by the stand-in server: SerialNumber=\"SN-WEB\" HardwareId=\"HW-STORED\"", refusals[2]);
        Assert.Contains(".license.isgenuine is refused by the stand-in server: SerialNumber=\"SN-WEB\" HardwareId=\"\"", refusals[3]);
    }

    [Fact]
    public void ApiClientCallsSendTheirParametersAndKey()
    {
        LicenseSpotServer api = new LicenseSpotServer(Url, null, "KEY-11");

        // Properties go out as two "|"-joined lists, names and values in matching order, followed
        // by the key given to the constructor.
        string message = Refusal(api.LicenseAdd("C-1", "T-1", new Dictionary<string, string> { { "Seats", "5" }, { "Tier", "Pro" } }));
        Assert.EndsWith(".license.add is refused by the stand-in server: CustomerId=\"C-1\" LicenseTemplateId=\"T-1\" "
            + "PropertyNames=\"Seats|Tier\" PropertyValues=\"5|Pro\" apikey=\"KEY-11\"", message);

        // The & and < in the name reach the server unchanged, so the client escapes them in both
        // the XML and the URL.
        message = Refusal(api.CustomerAdd("Ann & Bo <Ltd>", "Co", "1", "a@b.c", "S1", "S2", "City", "ST", "Country", "12345"));
        Assert.Contains(".customer.add is refused by the stand-in server: Name=\"Ann & Bo <Ltd>\" Company=\"Co\"", message);
        Assert.Contains("PostalCode=\"12345\" apikey=\"KEY-11\"", message);

        Assert.Contains(".customer.get is refused by the stand-in server: Email=\"a@b.c\"", Refusal(api.CustomerGetByEmail("a@b.c")));
        Guid id = Guid.NewGuid();
        Assert.Contains(".customer.get is refused by the stand-in server: CustomerId=\"" + id + "\"", Refusal(api.CustomerGetById(id)));
    }

    [Fact]
    public void RawPostRequestReachesTheServer()
    {
        string data = HttpUtility.UrlEncode("<parameters><SerialNumber>SN-12</SerialNumber></parameters>");

        // The query is sent exactly as given, already URL-encoded, and the method name arrives
        // without the prefix that the wrapper methods add.
        string response = new LicenseServer(Url, null).SendApiRequest2("?method=test.post&data=" + data + "&apikey=K");

        Assert.Equal("test.post is refused by the stand-in server: SerialNumber=\"SN-12\" apikey=\"K\"", Refusal(response));
    }

    [Fact]
    public void AClosedPortCannotBeReached()
    {
        // Nothing listens on the released port, so the call fails with a "cannot be reach"
        // ExtendedLicenseException instead of an answer.
        LicenseSpotServer api = new LicenseSpotServer("http://127.0.0.1:" + FreePort() + "/", null, "");

        Assert.Contains("cannot be reach at this time", Assert.Throws<ExtendedLicenseException>(() => api.CustomerGetByEmail("a@b.c")).Message);
    }
}
