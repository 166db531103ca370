/*
 * The tests sign TestData's document with the test certificate in each of the four signature types
 * and verify the result. They then alter the amount inside the signed data and expect verification
 * to complete but report the signature as invalid. Other tests check the error codes SignDocument_
 * gives for each missing input, the certificate name and validity read from the user's store, and
 * the version string.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;
using SignType = eDeklaracjeLibrary.eDeklaracje_Class.SignType;

namespace eDeklaracjeLibrary.Tests
{
    public class SigningTests
    {
        [Theory]
        [InlineData(SignType.XADES_BES)]
        [InlineData(SignType.PKCS7)]
        [InlineData(SignType.XADES_BES_EMCS)]
        [InlineData(SignType.XADES_BES_ZEFIR)]
        public void SignedDocumentVerifiesAndFailsOnceChanged(SignType signType)
        {
            string signed, details;
            int error;
            bool status;
            Assert.True(eDeklaracje_Class.SignDocument_(signType, TestData.Document_B64, TestData.Certificate.Thumbprint, out signed, out error, out details), details);

            Assert.True(eDeklaracje_Class.VerifySignedDocument_(signType, signed, out status, out error, out details), details);
            Assert.True(status);

            // The call itself is still expected to succeed; only status turns false for the
            // altered data.
            Assert.True(eDeklaracje_Class.VerifySignedDocument_(signType, ChangeAmount(signType, signed), out status, out error, out details), details);
            Assert.False(status);
        }

        [Fact]
        public void SignDocumentNamesWhatIsMissing()
        {
            string signed, details;
            int error;
            // Each call leaves exactly one input wrong, so the error code must name that input.
            Assert.False(eDeklaracje_Class.SignDocument_(SignType.XADES_BES, "", TestData.Certificate.Thumbprint, out signed, out error, out details));
            Assert.Equal((int)eDeklaracje_Class.EnumErrorCodes.E04_BrakDokumentu, error);

            Assert.False(eDeklaracje_Class.SignDocument_(SignType.XADES_BES, TestData.Document_B64, "", out signed, out error, out details));
            Assert.Equal((int)eDeklaracje_Class.EnumErrorCodes.E05_BrakCertyfikatu, error);

            Assert.False(eDeklaracje_Class.SignDocument_(SignType.XADES_BES, TestData.Document_B64, "0000000000000000000000000000000000000000", out signed, out error, out details));
            Assert.Equal((int)eDeklaracje_Class.EnumErrorCodes.E02_NieZnalezionoCertyfikatu, error);
            // On failure the signed out value is expected to be an empty string, not null.
            Assert.Equal("", signed);
        }

        [Fact]
        public void CertificateNameAndValidityComeFromTheStore()
        {
            string name, details;
            int error;
            DateTime from, to;
            Assert.True(eDeklaracje_Class.GetCertificateName_(TestData.Certificate.Thumbprint, out name, out error, out details), details);
            // The expected name is the subject's CN value alone, not the whole subject.
            Assert.Equal("Jan Testowy", name);

            // A Subject without a CN comes back whole.
            X509Certificate2 noName = TestData.Certificates.Cast<X509Certificate2>().Single(certificate => !certificate.Subject.Contains("CN="));
            Assert.True(eDeklaracje_Class.GetCertificateName_(noName.Thumbprint, out name, out error, out details), details);
            Assert.Equal(noName.Subject, name);

            Assert.True(eDeklaracje_Class.GetCertificateValidity_(TestData.Certificate.Thumbprint, out from, out to, out error, out details), details);
            Assert.Equal(TestData.Certificate.NotBefore, from);
            Assert.Equal(TestData.Certificate.NotAfter, to);
        }

        [Fact]
        public void VersionIsTheAssemblys()
        {
            Assert.Equal(typeof(eDeklaracje_Class).Assembly.GetName().Version.ToString(), eDeklaracje_Class.GetVersion_());
        }

        /// Changes the amount in the signed content.
        static string ChangeAmount(SignType signType, string signed_B64)
        {
            // Both amounts have three digits, so the altered data keeps its length. In the PKCS#7
            // case the Base64 text then keeps its length too, so the DER length fields still match
            // and the structure still parses up to the digest check.
            string from = ">100<", to = ">999<";
            Encoding encoding = Encoding.UTF8;
            if (signType == SignType.PKCS7)
            {
                // PKCS#7 signs the Base64 text of the document, which the CMS structure carries as it is.
                from = TestData.Document_B64;
                to = TestData.B64(TestData.Document.Replace(">100<", ">999<"));
                // ISO-8859-1 maps each byte from 0 to 255 to one character and back, so the binary
                // CMS bytes survive the string round trip. UTF-8 would replace invalid byte
                // sequences.
                encoding = Encoding.GetEncoding("ISO-8859-1");
            }

            string signed = encoding.GetString(Convert.FromBase64String(signed_B64));
            // If the text were absent, Replace would change nothing, so this guards against
            // testing unaltered data.
            Assert.Contains(from, signed);
            return Convert.ToBase64String(encoding.GetBytes(signed.Replace(from, to)));
        }
    }
}
