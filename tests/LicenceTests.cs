/*
 * Tests the licence side of the bridge. Module1.PLCLR_Init must run first, because it loads the
 * carried assemblies and creates the PLLicense object that later calls reach through
 * PLCLRInstanceData. The load tests show that a licence no supplied key signed is refused: the
 * reason goes into ErrorDetail, validity stays 0 and lookups come back empty. DecodeLicense and
 * the base-directory helpers are checked on their own.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public unsafe class LicenceTests
{
    const string Licence = "<License><Id>0f8fad5b-d9cb-469f-a165-70867728950e</Id><ExpirationDate>2036-01-01</ExpirationDate><Type>Standard</Type></License>";

    // A signature that no key made: the licence's content does not match it.
    const string Tampered = "<License><Id>0f8fad5b-d9cb-469f-a165-70867728950e</Id><ExpirationDate>2036-01-01</ExpirationDate><Signature xmlns='http://www.w3.org/2000/09/xmldsig#'><SignedInfo><CanonicalizationMethod Algorithm='http://www.w3.org/TR/2001/REC-xml-c14n-20010315'/><SignatureMethod Algorithm='http://www.w3.org/2001/04/xmldsig-more#rsa-sha256'/><Reference URI=''><Transforms><Transform Algorithm='http://www.w3.org/2000/09/xmldsig#enveloped-signature'/></Transforms><DigestMethod Algorithm='http://www.w3.org/2001/04/xmlenc#sha256'/><DigestValue>AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=</DigestValue></Reference></SignedInfo><SignatureValue>AAECAwQ=</SignatureValue></Signature></License>";

    /// <summary>
    /// Copies the text into unmanaged ANSI memory, the form the exported PLCLR_ calls take.
    /// </summary>
    static sbyte* Native(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);

    [Fact]
    public void InitLoadsTheCarriedAssembliesAndCreatesThePLLicense()
    {
        Assert.Equal(0, Module1.PLCLR_Init());
        Assert.Equal("IxveVik.PLLicense.PLLicense", PLCLRInstanceData.pllicense.GetType().FullName);
        Assert.Contains(PLCLRInstanceData.assemblies, a => a.GetName().Name == "IxveVik.Licensing.Manager");
        Assert.Contains(PLCLRInstanceData.assemblies, a => a.GetName().Name == "System.Security.Cryptography.Xml");
    }

    [Theory]
    [InlineData(0, Licence, "The licence is not signed")]
    [InlineData(0, Tampered, "The licence signature does not match its content")]
    [InlineData(1, "no-such-licence.xml", "Failed loading:no-such-licence.xml")]
    [InlineData(0, "<License><Id>", "Exception:")]
    public void UserKeyLoadRefusesWhatNoKeySignedAndLookupGivesNothing(int fromFile, string licence, string why)
    {
        Module1.PLCLR_Init();
        // A freshly created key pair has signed nothing, so every case here must fail
        // verification; passing false exports only the public part.
        string publicKey = RSA.Create().ToXmlString(false);
        // fromFile 1 makes the string a path, so the missing file gives Failed loading:. fromFile
        // 0 makes the string the licence text itself. A result of 1 marks the refusal.
        Assert.Equal(1, Module1.PLCLR_UserKeyLoad(Native(licence), Native("secret"), Native(publicKey), fromFile));
        Assert.Contains(why, (string)Module1.GetObjectProperty(PLCLRInstanceData.pllicense, "ErrorDetail"));
        Assert.Equal(0, Module1.PLCLR_UserKeyValid());

        PLDLLParam value = new PLDLLParam { type = -1 };
        // Lookup still returns 0 after a failed load, but it gives an empty value of type 2, the
        // text kind.
        Assert.Equal(0, Module1.PLCLR_UserKeyLookup(Native("Type"), &value));
        Assert.Equal(2, value.type);
        Assert.Equal("", new string(value.text));
    }

    [Fact]
    public void DecodeLicenseTakesArmouredGzipAndPlainTextAndRefusesTextCutShort()
    {
        var memory = new MemoryStream();
        // The GZipStream is disposed before memory.ToArray so that all compressed bytes are
        // flushed; read any earlier, the base64 would hold a cut-off stream.
        using (var gzip = new GZipStream(memory, CompressionMode.Compress))
        {
            gzip.Write(Encoding.UTF8.GetBytes(Licence));
        }
        string armoured = "-----BEGIN LICENSE-----\n" + Convert.ToBase64String(memory.ToArray()) + "\n-----END LICENSE-----\n";
        var license = new IxveVik.PLLicense.PLLicense();

        Assert.Equal(Licence, license.DecodeLicense(armoured));
        // Whitespace around plain text is dropped.
        Assert.Equal(Licence, license.DecodeLicense("  " + Licence + "\n"));
        // The first 40 characters end inside the Id element, so the XML is incomplete and the
        // result is empty.
        Assert.Equal("", license.DecodeLicense(Licence.Substring(0, 40)));
        Assert.StartsWith("Unexpected end:", license.ErrorDetail);
    }

    [Fact]
    public void ResolveBaseDirectoryIsBesideTheLibrary()
    {
        string library = Path.GetDirectoryName(typeof(IxveVik.PLLicense.PLLicense).Assembly.Location);
        Assert.Equal(library, PathExtensions.GetBaseDirectory());
        // The relative path is taken from the library's directory, and sub/.. cancels out.
        Assert.Equal(Path.Combine(library, "keys", "user.lic"), "sub/../keys/user.lic".ResolveBaseDirectory());
    }
}
