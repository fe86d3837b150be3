/*
 * Checks a client licence in a fixed order: the RSA key must load, the document must carry an XML
 * signature that verifies against that key, the password must match and the criteria must parse,
 * and the licence must not have expired. Only then is each supplied rule run. Each earlier step
 * stops validation at its first failure. The rules, by contrast, all run, and their
 * LicenseViolationExceptions are gathered into one AggregateException. LicenseCriteriaParser does
 * the password check and reads the criteria from the children of the <License> element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using IxveVik.Licensing.Manager.Contracts.Crypto;
using IxveVik.Licensing.Manager.Contracts.Domain;
using IxveVik.Licensing.Manager.Contracts.Validation;
using IxveVik.Licensing.Manager.Domain;
using IxveVik.Licensing.Manager.Exceptions;

namespace IxveVik.Licensing.Manager.Validation
{
    public static class Messages
    {
        public const string LicenseViolationsEncountered = "Licence violations encountered:\n";
    }

    public class LicenseValidator
    {
        public void Validate(IClientLicense license, ICryptoKey key, IEnumerable<ILicenseValidationRule> rules, string password)
        {
            var rsa = RSA.Create();
            try
            {
                // Any failure to read the key, whether malformed XML or bad key values, surfaces
                // as InvalidLicenseException, and the cause is not kept.
                rsa.FromXmlString(key.Contents);
            }
            catch (Exception)
            {
                throw new InvalidLicenseException("The public key is not valid");
            }

            // Takes the first Signature element in the XML-DSig namespace anywhere in the
            // document; any further signatures are ignored.
            XmlElement signature = license.Content.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
            if (signature == null)
            {
                throw new InvalidLicenseException("The licence is not signed");
            }
            var signedXml = new SignedXml(license.Content);
            signedXml.LoadXml(signature);
            // CheckSignature compares both the signature value and the reference digests, so
            // content changed after signing makes it return false.
            if (!signedXml.CheckSignature(rsa))
            {
                throw new InvalidLicenseException("The licence signature does not match its content");
            }

            // Criteria are read only after the signature has passed, and the parser throws for a
            // wrong password or for missing or badly formatted Id and dates.
            LicenseCriteria criteria = new Parsers.LicenseCriteriaParser().Parse(license, password);
            // Compared against local time: an ExpirationDate with no time part is midnight, so the
            // licence stops passing at the start of that day, while an equal instant still passes.
            if (criteria.ExpirationDate < DateTime.Now)
            {
                throw new InvalidLicenseException("The licence expired on " + criteria.ExpirationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }

            var violations = new List<Exception>();
            // Rules run in enumeration order. An exception other than LicenseViolationException
            // stops the loop and propagates, and the violations collected so far are lost.
            foreach (ILicenseValidationRule rule in rules)
            {
                try
                {
                    rule.Validate(license);
                }
                catch (LicenseViolationException ex)
                {
                    violations.Add(ex);
                }
            }
            if (violations.Any())
            {
                // Thrown only when at least one rule failed, with each violation as one of its
                // inner exceptions.
                throw new AggregateException(violations);
            }
        }
    }
}

namespace IxveVik.Licensing.Manager.Parsers
{
    public class LicenseCriteriaParser
    {
        // password: the licence's pass phrase; a licence holds its SHA-256 (hex) in <Password>, and a licence whose
        // pass phrase is not the password is not valid: it is neither validated nor parsed.
        public LicenseCriteria Parse(IClientLicense license, string password)
        {
            XmlElement root = license.Content.DocumentElement;
            // A null password is hashed as the empty string; the UTF-8 bytes are hashed, and
            // Convert.ToHexString gives 64 upper-case hex characters.
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")));
            // Case is ignored so that lower-case hex in the licence also matches. A licence with
            // no <Password> element yields null, which never equals the hash, so it is rejected.
            if (!string.Equals(root["Password"]?.InnerText, hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidLicenseException("The licence is not for this password");
            }
            // root[...] picks the first child element of that name. Id, IssueDate and
            // ExpirationDate must be present and parseable (dates in the invariant culture). Type
            // and MetaData may be absent and then stay null. Duplicate element names under
            // MetaData make ToDictionary throw ArgumentException.
            return new LicenseCriteria
            {
                Id = Guid.Parse(root["Id"].InnerText),
                IssueDate = DateTime.Parse(root["IssueDate"].InnerText, CultureInfo.InvariantCulture),
                ExpirationDate = DateTime.Parse(root["ExpirationDate"].InnerText, CultureInfo.InvariantCulture),
                Type = root["Type"]?.InnerText,
                MetaData = root["MetaData"]?.ChildNodes.OfType<XmlElement>().ToDictionary(e => e.Name, e => e.InnerText),
            };
        }
    }
}
