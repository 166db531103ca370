using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;
using SignType = eDeklaracjeLibrary.eDeklaracje_Class.SignType;

namespace eDeklaracjeLibrary.Tests
{
    /// The gateway stand-in (stubs/Gateway) on https://localhost:PORT/, with the certificate that
    /// tests/setup-certificates.sh made for that port.
    public class GatewayFixture : IDisposable
    {
        public static readonly string Port = Environment.GetEnvironmentVariable("EDEKLARACJE_TEST_PORT") ?? "48443";
        public readonly string Url = "https://localhost:" + Port + "/";
        readonly Process gateway;

        public GatewayFixture()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Gateway.exe");
            gateway = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Url) { UseShellExecute = false, RedirectStandardOutput = true });
            // The stand-in writes its first line once it listens.
            if (gateway.StandardOutput.ReadLine() == null)
                throw new Exception("The gateway stand-in did not start");
        }

        public void Dispose()
        {
            gateway.Kill();
            gateway.WaitForExit();
        }
    }

    public class GatewayTests : IClassFixture<GatewayFixture>
    {
        readonly string url;
        string refId, statusDescription, upo, details;
        int status, error;

        public GatewayTests(GatewayFixture gateway)
        {
            url = gateway.Url;
        }

        /// <summary>
        /// This computes the digest the same way the receipt does: SHA-1 of the decoded bytes, then
        /// Base64. The test can therefore look for the result as plain text in the UPO.
        /// </summary>
        static string Digest(string data_B64)
        {
            using (SHA1 sha1 = SHA1.Create())
                return Convert.ToBase64String(sha1.ComputeHash(Convert.FromBase64String(data_B64)));
        }

        static string Sign()
        {
            string signed, details;
            int error;
            // If signing fails, the test fails here with the library's details as the message.
            Assert.True(eDeklaracje_Class.SignDocument_(SignType.XADES_BES, TestData.Document_B64, TestData.Certificate.Thumbprint, out signed, out error, out details), details);
            return signed;
        }

        [Fact]
        public void SentDocumentGetsItsUpo()
        {
            string signed = Sign();
            Assert.True(eDeklaracje_Class.sendDocument_(SignType.XADES_BES, url, -1, signed, out refId, out status, out statusDescription, out error, out details), details);
            Assert.Equal(100, status);
            // A refId here is expected to be 32 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{32}$", refId);

            Assert.True(eDeklaracje_Class.requestUPO_(url, 10000, refId, out status, out statusDescription, out upo, out error, out details), details);
            Assert.Equal(200, status);
            Assert.Contains(refId, upo);
            // The receipt holds the digest of the exact signed bytes that were sent.
            Assert.Contains(Digest(signed), upo);
        }

        [Fact]
        public void AttachmentIsInTheUpo()
        {
            string attachment = TestData.B64("Załącznik");
            Assert.True(eDeklaracje_Class.sendDocumentWithAttachment_(SignType.XADES_BES, url, -1, Sign(), attachment, out refId, out status, out statusDescription, out error, out details), details);
            Assert.Equal(100, status);

            Assert.True(eDeklaracje_Class.requestUPO_(url, -1, refId, out status, out statusDescription, out upo, out error, out details), details);
            Assert.Contains(Digest(attachment), upo);
        }

        [Fact]
        public void UnsignedDocumentIsTaken()
        {
            Assert.True(eDeklaracje_Class.sendUnsignDocument_(url, -1, TestData.Document_B64, out refId, out status, out statusDescription, out error, out details), details);
            Assert.Equal(100, status);
            Assert.NotEqual("", refId);
        }

        [Fact]
        public void UpoOfAnUnknownRefIdIsRefused()
        {
            // For an unknown refId the call itself is expected to succeed, and only status 300
            // with an empty UPO shows the refusal. A caller must check both.
            Assert.True(eDeklaracje_Class.requestUPO_(url, -1, "0123456789abcdef0123456789abcdef", out status, out statusDescription, out upo, out error, out details), details);
            Assert.Equal(300, status);
            Assert.Equal("", upo);
        }

        [Fact]
        public void OnlyXadesBesAndPkcs7AreSent()
        {
            // An XADES_BES_EMCS send is expected to be refused with -1 rather than an E-code.
            Assert.False(eDeklaracje_Class.sendDocument_(SignType.XADES_BES_EMCS, url, -1, TestData.Document_B64, out refId, out status, out statusDescription, out error, out details));
            Assert.Equal(-1, error);
        }

        [Fact]
        public void ServerCertificateWithPolicyErrorsIsRefused()
        {
            // The same stand-in, under a name that its certificate does not carry.
            Assert.False(eDeklaracje_Class.sendDocument_(SignType.XADES_BES, "https://127.0.0.1:" + GatewayFixture.Port + "/", -1, Sign(), out refId, out status, out statusDescription, out error, out details));
            Assert.Equal(-1, error);
            Assert.Equal("", refId);
            // TrustFailure names the WebExceptionStatus that .NET reports when the server's TLS
            // certificate is not accepted.
            Assert.Contains("TrustFailure", details);
        }
    }
}
