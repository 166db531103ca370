using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

// The tests share one certificate store, one process-wide certificate callback and the dialogs' display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eDeklaracjeLibrary.Tests
{
    /// The certificates that tests/setup-certificates.sh puts into the user's personal store, and a document.
    static class TestData
    {
        public const string Document = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Deklaracja><Podmiot>Firma</Podmiot><Kwota>100</Kwota></Deklaracja>";

        public static readonly string Document_B64 = B64(Document);

        public static string B64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static X509Certificate2Collection Certificates
        {
            get
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    return new X509Certificate2Collection(store.Certificates);
                }
                finally
                {
                    store.Close();
                }
            }
        }

        public static X509Certificate2 Certificate
        {
            get { return Certificates.Find(X509FindType.FindBySubjectName, "Jan Testowy", false)[0]; }
        }
    }
}
