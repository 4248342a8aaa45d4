// Calls the library as a product would: loads the license beside it, prints it and validates it;
// given a license server URL, asks that server whether the subscription is active.
using System;
using TeltaTia.BusinessSolutions.LicenseManager.Protector;

class Program
{
    static void Main(string[] args)
    {
        ExtendedLicense license = ExtendedLicenseManager.GetLicense(typeof(Program), null);

        Console.WriteLine("Serial number: " + license.SerialNumber);
        foreach (Property property in license.Properties)
        {
            Console.WriteLine("Property " + property.Name + ": " + property.Value);
        }
        foreach (Limit limit in license.Limits)
        {
            Console.WriteLine("Limit: " + limit.Name);
        }
        Console.WriteLine(license.Validate() ? "The license is valid" : "The license is refused: " + license.InvalidReason);

        if (args.Length > 0)
        {
            license.ApiUrl = args[0];
            try
            {
                Console.WriteLine("Subscription active: " + license.IsSubscriptionActive);
            }
            catch (ExtendedLicenseException ex)
            {
                Console.WriteLine("The server refuses: " + ex.Message);
            }
        }
    }
}
