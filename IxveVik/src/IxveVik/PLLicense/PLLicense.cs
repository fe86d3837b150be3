/*
 * Validates license text against a public key and password, then exposes the license's parsed
 * criteria. LoadLicenseFile and LoadLicenseText first reset all state, then set Valid, ErrorDetail
 * and the private criteria together. GetKeyValue reads from those criteria only after a successful
 * load. DecodeLicense is separate: it turns either an armored, gzip-compressed Base64 block or a
 * raw <License> document into text that can then be loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using IxveVik.Licensing.Manager.Contracts.Crypto;
using IxveVik.Licensing.Manager.Contracts.Domain;
using IxveVik.Licensing.Manager.Contracts.Validation;
using IxveVik.Licensing.Manager.Domain;
using IxveVik.Licensing.Manager.Exceptions;
using IxveVik.Licensing.Manager.Parsers;
using IxveVik.Licensing.Manager.Validation;

namespace IxveVik.PLLicense
{
    public class PLLicense
    {
        /// <summary>
        /// Null unless the last load succeeded; while it is null, GetKeyValue returns an empty
        /// string for every name.
        /// </summary>
        private LicenseCriteria _criteria;

        public string ErrorDetail { get; set; } = "";

        public bool Valid { get; set; }

        private void Reset()
        {
            ErrorDetail = "";
            Valid = false;
            _criteria = null;
        }

        public bool LoadLicenseFile(string licensePath, string password, string publicKeyString)
        {
            Reset();

            // LoadLicenseText catches its own exceptions, so this catch handles read failures such
            // as a missing file, and reports the path.
            try
            {
                var licenseData = File.ReadAllText(licensePath);

                return LoadLicenseText(licenseData, password, publicKeyString);
            }
            catch
            {
                ErrorDetail = "Failed loading:" + licensePath;
            }

            return false;
        }


        public bool LoadLicenseText(string licenseData, string password, string publicKeyString)
        {
            Reset();

            try
            {
                ICryptoKey key = new PublicCryptoKey {Contents = publicKeyString};

                List<string> errorDetail = new List<string>();

                IClientLicense clientLicense = ClientLicense.Create(licenseData);

                // No extra validation rules are added; the list is passed empty.
                List<ILicenseValidationRule> rules = new List<ILicenseValidationRule>();
                

                try
                {
                    new LicenseValidator().Validate(clientLicense, key, rules, password);
                }
                catch (InvalidLicenseException ex)
                {
                    errorDetail.Add(ex.Message);
                }
                catch (AggregateException e)
                {
                    // Only license violation messages are kept. If no inner exception is a
                    // violation, the aggregate is rethrown and the outer catch reports its message
                    // instead.
                    foreach (Exception ex in e.InnerExceptions)
                    {
                        if (ex is LicenseViolationException)
                        {
                            errorDetail.Add(ex.Message);
                        }
                    }
                    if (!errorDetail.Any()) throw;
                }
                catch (Exception exf)
                {
                    errorDetail.Add("Exception:"+exf.Message);
                }

                // Any collected message makes the load fail. Each message is appended after the
                // header text as " - message" plus a newline, so two violations give the header
                // followed by two such entries.
                if (errorDetail.Any())
                {
                    ErrorDetail = Messages.LicenseViolationsEncountered;
                    foreach (var str in errorDetail)
                    {
                        ErrorDetail += " - " + str + "\n";
                    }
                    Valid = false;
                    _criteria = null;
                }
                else
                {
                    ErrorDetail = "";
                    Valid = true;
                    LicenseCriteriaParser parse = new LicenseCriteriaParser();
                    // Criteria are parsed only after validation passes. A parse exception falls to
                    // the outer catch, which clears Valid again.
                    _criteria = parse.Parse(clientLicense, password);
                }
            }
            catch (Exception err)
            {
                ErrorDetail = "Exception:"+err.Message;
                Valid = false;
                _criteria = null;
            }

            return Valid;
        }

        public object GetKeyValue(string name)
        {
            // Metadata entries take precedence over public properties of the criteria with the
            // same name. The property lookup is case-sensitive, and an unknown name yields an
            // empty string rather than null.
            if (_criteria != null)
            {
                if (_criteria.MetaData != null && _criteria.MetaData.ContainsKey(name))
                {
                    return _criteria.MetaData[name];
                }
                else
                {
                    var type = _criteria.GetType();
                    var prop = type.GetProperty(name);
                    if (prop != null)
                    {
                        var val = prop.GetValue(_criteria, null);
                        // Guid values are returned as strings; other property values keep their
                        // type, and a null value is returned as null.
                        if (val != null && val.GetType() == typeof(System.Guid)) val = val.ToString();
                        return (val);
                    }
                }
            }
            return "";
        }

        public string DecodeLicense(string encoded)
        {
            encoded = encoded.Trim();
            // Plain XML is returned unchanged when it is properly closed; an opening tag without
            // the closing tag yields an empty string and an error message.
            if (encoded.StartsWith("<License>"))
            {
                if (encoded.EndsWith("</License>"))
                {
                    return encoded;
                }
                else
                {
                    ErrorDetail = "Unexpected end:" + encoded;
                }

                return "";
            }

            var decompressed = "";

            try
            {
                // Everything up to and including the first "-BEGIN" is dropped, so an armor line
                // "-----BEGIN LICENSE-----" leaves " LICENSE-----" ahead of the payload.
                var keyStart = "-BEGIN";
                var keyIndex = encoded.IndexOf(keyStart);
                if (keyIndex >= 0)
                {
                    encoded = encoded.Substring(keyIndex + keyStart.Length);
                }

                // Dashes within the first 80 characters count as header: text is cut after each
                // one until the next dash sits at index 80 or later, or none remain. That dash
                // then starts the footer, and everything from it onward is dropped.
                var dash = encoded.IndexOf('-');
                while (dash < 80 && dash >= 0)
                {
                    encoded = encoded.Substring(dash + 1);
                    dash = encoded.IndexOf('-');
                }

                if (dash >= 0)
                {
                    encoded = encoded.Substring(0, dash);
                }

                // Base64 decoding skips the line breaks left around the payload. Invalid Base64 or
                // non-gzip data lands in the catch, which records the message and returns an empty
                // string.
                using (var decompressionStream = new GZipStream(new MemoryStream(Convert.FromBase64String(encoded)),
                    CompressionMode.Decompress))
                {
                    using (var result = new MemoryStream())
                    {
                        decompressionStream.CopyTo(result);
                        decompressed = Encoding.Default.GetString(result.ToArray());
                    }
                }
            }
            catch (Exception err)
            {
                ErrorDetail = err.Message;
            }

            return decompressed;
        }
    }
}
