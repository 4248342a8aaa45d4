/*
 * Declares the fixed error and status texts that license loading, validation and server calls
 * report, as string constants gathered in one class.
 */
using System.Security.Cryptography;
using System.Management;

namespace LicenseStrings
{
    /// <summary>
    /// Members are const, so each value is copied into calling code at compile time, and assemblies
    /// that use them must be rebuilt to see a changed text.
    /// </summary>
    internal class Messages
    {
        #region Messages

        internal const string ErrorInvalidSignature = "The signature is invalid";
        internal const string ErrorInvalidPublicKey = "The public key is invalid";
        internal const string ErrorTrialExpired = "The trial period has expired";
        internal const string ErrorBetaExpired = "The beta period has expired";
        /// <summary>
        /// LimitActivation.Validate writes this same text as a literal, so editing the constant
        /// alone does not change the reason it reports.
        /// </summary>
        internal const string ErrorInvalidActivation = "The license is not activated";
        internal const string ErrorInvalidHardwareId = "The license was not activated using this machine";
        internal const string ErrorNoLicenseFound = "No license was found";
        internal const string ErrorSubscriptionNotActive = "The subscription is not active";
        internal const string ErrorServerResponseFormat = "The license response has an invalid format";
        internal const string ErrorServerCannotBeReached = "The LicenseSpot server cannot be reach at this time";
        internal const string FileNameCannotBeEmpty = "The parameter fileName cannot be empty";
        internal const string LicenseFileDoesNotExists = "The license file doesn't exists";
        internal const string LicenseFileIsNotValidXml = "The license file is not valid XML file";
        internal const string LicenseFileNotInitialized = "The license file has not been initalized. Please load a license file using the Load method";
        /// <summary>
        /// The {0} placeholder must be filled through string.Format, with the directory path as its
        /// argument.
        /// </summary>
        internal const string DirectoryDoesntExists = "The directory {0} doesn't exists.";

        #endregion
    }
}
