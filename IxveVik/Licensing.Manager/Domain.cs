/*
 * Defines the concrete licence types: a public RSA key kept as XML text, a licence document built
 * from a string, the criteria read out of a licence, and two exceptions. InvalidLicenseException
 * marks a licence that cannot be used at all, while LicenseViolationException marks one rule that
 * the licence breaks.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using IxveVik.Licensing.Manager.Contracts.Crypto;
using IxveVik.Licensing.Manager.Contracts.Domain;
using IxveVik.Licensing.Manager.Exceptions;

namespace IxveVik.Licensing.Manager.Domain
{
    public class PublicCryptoKey : ICryptoKey
    {
        public string Contents { get; set; }
    }

    public class ClientLicense : IClientLicense
    {
        public XmlDocument Content { get; private set; }

        public static IClientLicense Create(string licenseData)
        {
            // Whitespace has to survive loading, because it is part of the signed content; a
            // document with whitespace dropped would no longer match its enveloped signature.
            var content = new XmlDocument { PreserveWhitespace = true };
            content.LoadXml(licenseData);
            // Name includes any prefix, so a root written as x:License is rejected as well.
            if (content.DocumentElement.Name != "License")
            {
                throw new InvalidLicenseException("The licence has no <License> root");
            }
            return new ClientLicense { Content = content };
        }
    }

    public class LicenseCriteria
    {
        public Guid Id { get; set; }
        public DateTime IssueDate { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string Type { get; set; }
        public Dictionary<string, string> MetaData { get; set; }
    }
}

namespace IxveVik.Licensing.Manager.Exceptions
{
    public class InvalidLicenseException : Exception
    {
        public InvalidLicenseException(string message) : base(message) { }
    }

    public class LicenseViolationException : Exception
    {
        public LicenseViolationException(string message) : base(message) { }
    }
}
