/*
 * Xunit tests that build license XML by hand, load it into ExtendedLicense or LicenseFile, and
 * check what the library reads, which reason each failed check leaves in InvalidReason, how
 * license files are loaded and saved, and where ExtendedLicenseManager finds and writes them. The
 * helpers Xml, Load, TempFile and Day produce the inputs, so every test controls its serial
 * number, creation date and limits directly. Two tests write .lic files into the folder beside the
 * library, so each of them sets that folder up itself before reading from it.
 */
using System;
using System.IO;
using System.Linq;
using TeltaTia.BusinessSolutions.LicenseManager.Protector;
using Xunit;

public class LicenseTests
{
    // The runner shadow-copies assemblies: this is where the library looks for its .lic files.
    static readonly string LibraryDir = Path.GetDirectoryName(typeof(ExtendedLicense).Assembly.Location);

    // The public key only, kept as this assembly's runtime.lic resource; nothing here signs.
    static readonly string PublicKey = new StreamReader(
        typeof(LicenseTests).Assembly.GetManifestResourceStream("Protector.Tests.runtime.lic")).ReadToEnd();

    /// <summary>
    /// Builds a license with a fixed Edition of Pro, the limits markup placed inside Limits, and
    /// the signature markup appended last inside the root; with the default empty signature the
    /// license is unsigned. CreatedDate uses the sortable "s" format, for example
    /// 2026-03-04T05:06:07.
    /// </summary>
    static string Xml(string serialNumber, string limits, DateTime created, string signature = "")
    {
        return "<License><SerialNumber>" + serialNumber + "</SerialNumber><CreatedDate>" + created.ToString("s")
            + "</CreatedDate><Edition>Pro</Edition><Limits>" + limits + "</Limits>" + signature + "</License>";
    }

    static string Xml(string limits) => Xml("SN-100", limits, DateTime.Now);

    /// <summary>
    /// Parses the string into a fresh license without a LicenseFile behind it, so no search path is
    /// involved.
    /// </summary>
    static ExtendedLicense Load(string xml)
    {
        ExtendedLicense license = new ExtendedLicense();
        license.FromXmlString(xml);
        return license;
    }

    /// <summary>
    /// Each call makes a new temporary file, which is left in place afterwards.
    /// </summary>
    static string TempFile(string content)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Day(30) is thirty days from now, written in the "s" format with no time zone marker.
    /// </summary>
    static string Day(int days) => DateTime.UtcNow.AddDays(days).ToString("s");

    [Fact]
    public void GetLicenseReadsTheLicenseBesideTheLibraryAndRefusesAnUnsignedOne()
    {
        // With every other .lic removed, product.lic is the only license the manager can find in
        // this folder.
        foreach (string file in Directory.GetFiles(LibraryDir, "*.lic")) File.Delete(file);
        File.WriteAllText(Path.Combine(LibraryDir, "product.lic"), Xml("<Limit type=\"Trial\" endDate=\"" + Day(30) + "\"/>"));

        ExtendedLicense license = ExtendedLicenseManager.GetLicense(typeof(LicenseTests), this);

        Assert.Equal("SN-100", license.SerialNumber);
        Assert.Equal(PublicKey, license.PublicKey);
        // The trial runs 30 more days, so the refusal can only come from the missing signature.
        Assert.False(license.Validate());
        Assert.Equal("The signature is invalid", license.InvalidReason);
    }

    [Fact]
    public void GetLicenseTakesAGivenFileOrTheFirstInTheSearchPaths()
    {
        // A file passed in LicenseValidationInfo is used as it is, without any search.
        LicenseFile given = new LicenseFile(TempFile(Xml("SN-GIVEN", "", DateTime.Now)));
        ExtendedLicense license = ExtendedLicenseManager.GetLicense(typeof(LicenseTests), null, new LicenseValidationInfo { LicenseFile = given });
        Assert.Same(given, license.LicenseFile);
        Assert.Equal("SN-GIVEN", license.SerialNumber);

        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        // The .txt file is skipped, so only the .lic file is taken from the search path.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a license");
        File.WriteAllText(Path.Combine(folder, "found.lic"), Xml("SN-FOUND", "", DateTime.Now));
        license = ExtendedLicenseManager.GetLicense(typeof(LicenseTests), null, new LicenseValidationInfo { SearchPaths = new[] { folder } });
        Assert.Equal(Path.Combine(folder, "found.lic"), license.LicenseFile.Location);
        Assert.Equal("SN-FOUND", license.SerialNumber);
    }

    [Fact]
    public void ReadsSerialDatePropertiesAndLimits()
    {
        // No fractional seconds, so the "s" format round-trips to an equal DateTime.
        DateTime created = new DateTime(2026, 3, 4, 5, 6, 7);
        ExtendedLicense license = Load(Xml("SN-7", "<Limit type=\"Trial\" startDate=\"2026-01-01\" endDate=\"2026-02-01\"/>"
            + "<Limit type=\"Activation\" hardwareId=\"HW-1\"/><Limit type=\"Subscription\" active=\"true\"/>", created));

        Assert.Equal("SN-7", license.SerialNumber);
        Assert.Equal(created, license.CreatedDate);
        // Asking for "EDITION" finds the Edition element, so property names match without regard
        // to case; an absent name gives null.
        Assert.Equal("Pro", license.GetProperty("EDITION"));
        Assert.Null(license.GetProperty("Seats"));
        Assert.Equal(3, license.Limits.Count);
        // An Activation limit with a stored hardwareId is enough for IsActivated.
        Assert.True(license.IsTrial && license.IsActivation && license.IsSubscription && license.IsActivated);
        Assert.False(license.IsBeta || license.IsEmpty);
        Assert.Equal(new DateTime(2026, 1, 1), license.GetTrialLimit().StartDate);
        Assert.Equal(new DateTime(2026, 2, 1), license.GetTrialLimit().EndDate);
    }

    [Fact]
    public void ValidateRefusesAnEmptyLicenseAMissingKeyAndAMissingOrWrongSignature()
    {
        ExtendedLicense empty = new ExtendedLicense();
        Assert.False(empty.Validate());
        Assert.Equal("No license was found", empty.InvalidReason);

        // A loaded license without a PublicKey fails on the key before the signature is checked.
        ExtendedLicense noKey = Load(Xml(""));
        Assert.False(noKey.Validate());
        Assert.Equal("The public key is invalid", noKey.InvalidReason);

        const string ds = "http://www.w3.org/2000/09/xmldsig#";
        // A complete enveloped XML signature, RSA-SHA1 over the whole document, whose digest and
        // value were not made with the key; it is refused with the same reason as no signature at
        // all.
        string wrongSignature = "<Signature xmlns=\"" + ds + "\"><SignedInfo>"
            + "<CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\"/>"
            + "<SignatureMethod Algorithm=\"" + ds + "rsa-sha1\"/><Reference URI=\"\"><Transforms>"
            + "<Transform Algorithm=\"" + ds + "enveloped-signature\"/></Transforms><DigestMethod Algorithm=\"" + ds + "sha1\"/>"
            + "<DigestValue>" + Convert.ToBase64String(new byte[20]) + "</DigestValue></Reference></SignedInfo>"
            + "<SignatureValue>" + Convert.ToBase64String(new byte[128]) + "</SignatureValue></Signature>";
        foreach (string signature in new[] { "", wrongSignature })
        {
            ExtendedLicense license = Load(Xml("SN-100", "", DateTime.Now, signature));
            license.PublicKey = PublicKey;
            Assert.False(license.Validate());
            Assert.Equal("The signature is invalid", license.InvalidReason);
        }
    }

    [Theory]
    [InlineData("Trial", "The trial period has expired")]
    [InlineData("Beta", "The beta period has expired")]
    public void DatedLimitsPassUntilTheirEndDate(string type, string reason)
    {
        // Limit.Validate is called on its own with null arguments; a passing limit leaves
        // InvalidReason null, while a failing one writes its reason to the license that owns it.
        ExtendedLicense license = Load(Xml("<Limit type=\"" + type + "\" endDate=\"" + Day(1) + "\"/>"));
        Assert.True(license.Limits[0].Validate(null, null));
        Assert.Null(license.InvalidReason);

        license = Load(Xml("<Limit type=\"" + type + "\" endDate=\"" + Day(-1) + "\"/>"));
        Assert.False(license.Limits[0].Validate(null, null));
        Assert.Equal(reason, license.InvalidReason);
    }

    [Fact]
    public void ActivationPassesInItsGracePeriodOrWithAStoredIdWhenNotHardwareLocked()
    {
        // Inside the grace period the hardware lock is not consulted.
        ExtendedLicense license = Load(Xml("<Limit type=\"Activation\" gracePeriod=\"30\" useHardwareLock=\"true\"/>"));
        Assert.True(license.Limits[0].Validate(null, null));

        // Sixty days back puts the creation date past the 30-day grace period.
        DateTime longAgo = DateTime.Now.AddDays(-60);
        // Without useHardwareLock, a stored hardwareId passes once the grace period is over.
        license = Load(Xml("SN-100", "<Limit type=\"Activation\" gracePeriod=\"30\" hardwareId=\"HW-1\"/>", longAgo));
        Assert.True(license.Limits[0].Validate(null, null));

        license = Load(Xml("SN-100", "<Limit type=\"Activation\" gracePeriod=\"30\"/>", longAgo));
        Assert.False(license.Limits[0].Validate(null, null));
        Assert.Equal("The license is not activated", license.InvalidReason);
    }

    [Fact]
    public void SubscriptionPassesOnlyWhenActive()
    {
        Assert.True(Load(Xml("<Limit type=\"Subscription\" active=\"true\"/>")).Limits[0].Validate(null, null));

        ExtendedLicense license = Load(Xml("<Limit type=\"Subscription\" active=\"false\"/>"));
        Assert.False(license.Limits[0].Validate(null, null));
        Assert.Equal("The subscription is not active", license.InvalidReason);
    }

    [Fact]
    public void LicenseFileLoadsAndSavesAndReportsItsErrors()
    {
        // An empty path throws ArgumentException, while the other failures throw
        // ExtendedLicenseException, whose messages are compared exactly as the library words them.
        Assert.Throws<ArgumentException>(() => new LicenseFile().Load(""));
        Assert.Equal("The license file doesn't exists",
            Assert.Throws<ExtendedLicenseException>(() => new LicenseFile(Path.Combine(LibraryDir, "missing.lic"))).Message);
        Assert.Equal("The license file is not valid XML file",
            Assert.Throws<ExtendedLicenseException>(() => new LicenseFile(TempFile("not xml"))).Message);
        Assert.StartsWith("The license file has not been initalized",
            Assert.Throws<ExtendedLicenseException>(() => new LicenseFile().Save()).Message);

        string xml = Xml("");
        LicenseFile file = new LicenseFile(TempFile(xml));
        string copy = Path.GetTempFileName();
        // Saving to a new path moves Location there, and the saved XML reads back as the same
        // string.
        file.Save(copy);
        Assert.Equal(copy, file.Location);
        Assert.Equal(xml, new LicenseFile(copy).ToXmlString());
    }

    [Fact]
    public void SaveNewFileReplacesTheLicensesBesideTheLibrary()
    {
        // After SaveNewFile only license.lic remains, so the earlier .lic files are removed and
        // the new license is the one GetLicense then finds.
        File.WriteAllText(Path.Combine(LibraryDir, "old.lic"), Xml("SN-OLD", "", DateTime.Now));

        ExtendedLicenseManager.SaveNewFile(Xml("SN-NEW", "", DateTime.Now));

        Assert.Equal(new[] { "license.lic" }, Directory.GetFiles(LibraryDir, "*.lic").Select(Path.GetFileName));
        Assert.Equal("SN-NEW", ExtendedLicenseManager.GetLicense(typeof(LicenseTests), null).SerialNumber);
    }
}
