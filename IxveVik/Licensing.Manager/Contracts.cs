using System.Xml;

namespace IxveVik.Licensing.Manager.Contracts.Crypto
{
    public interface ICryptoKey
    {
        // The RSA key as XML (RSAKeyValue).
        string Contents { get; set; }
    }
}

namespace IxveVik.Licensing.Manager.Contracts.Domain
{
    public interface IClientLicense
    {
        // The licence XML, root <License>, signed with an enveloped XML signature.
        XmlDocument Content { get; }
    }
}

namespace IxveVik.Licensing.Manager.Contracts.Validation
{
    using IxveVik.Licensing.Manager.Contracts.Domain;

    /// <summary>
    /// A rule reports failure only by throwing LicenseViolationException. The validator gathers
    /// these, so one failing rule does not stop the others from running.
    /// </summary>
    public interface ILicenseValidationRule
    {
        // Throws LicenseViolationException when the licence breaks the rule.
        void Validate(IClientLicense license);
    }
}
