using System;

namespace TeltaTia.BusinessSolutions.LicenseManager.Protector
{
    /// <summary>
    /// Represents a license exception
    /// </summary>
    public class ExtendedLicenseException : Exception
    {
        /// <summary>
        /// Initializes a new instance of ExtendedLicenseException class
        /// </summary>
        /// <param name="message">Exception message</param>
        public ExtendedLicenseException(string message)
            : base(message) { }

        /// <summary>
        /// Initializes a new instance of ExtendedLicenseException class
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">Inner exception</param>
        public ExtendedLicenseException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
