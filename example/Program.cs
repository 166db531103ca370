// A caller's part, as an accounting program does it: pick a certificate (or take its thumbprint), sign the
// document (XAdES-BES), verify the signature, send it to the gateway and ask for the UPO.
// Usage: mono Example.exe <gateway address> <XML document> [certificate thumbprint]
using System;
using System.IO;
using eDeklaracjeLibrary;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: Example <gateway address> <XML document> [certificate thumbprint]");
            return 2;
        }
        string url = args[0];
        string certificate = args.Length > 2 ? args[2] : null;
        string name, signed, refId, statusDescription, upo, details;
        int error, status;
        bool valid;

        if (certificate == null)
        {
            if (!eDeklaracje_Class.SelectCertificate_(IntPtr.Zero, "Wybór certyfikatu", "Wybierz certyfikat do podpisu deklaracji", out certificate, out name, out error, out details))
                return Failed("SelectCertificate", error, details);
            Console.WriteLine("Certificate: " + name + " (" + certificate + ")");
        }

        string document_B64 = Convert.ToBase64String(File.ReadAllBytes(args[1]));
        if (!eDeklaracje_Class.SignDocument_(eDeklaracje_Class.SignType.XADES_BES, document_B64, certificate, out signed, out error, out details))
            return Failed("SignDocument", error, details);
        Console.WriteLine("Signed: " + signed.Length + " Base64 characters");

        if (!eDeklaracje_Class.VerifySignedDocument_(eDeklaracje_Class.SignType.XADES_BES, signed, out valid, out error, out details))
            return Failed("VerifySignedDocument", error, details);
        Console.WriteLine("Signature valid: " + valid);
        // The call ran, and p_Status tells whether the signature holds: a caller checks both.
        if (!valid)
            return 1;

        if (!eDeklaracje_Class.sendDocument_(eDeklaracje_Class.SignType.XADES_BES, url, -1, signed, out refId, out status, out statusDescription, out error, out details))
            return Failed("sendDocument", error, details);
        Console.WriteLine("Sent: refId " + refId + ", status " + status + " " + statusDescription);

        if (!eDeklaracje_Class.requestUPO_(url, -1, refId, out status, out statusDescription, out upo, out error, out details))
            return Failed("requestUPO", error, details);
        Console.WriteLine("UPO: status " + status + " " + statusDescription);
        Console.WriteLine(upo);
        return 0;
    }

    static int Failed(string step, int error, string details)
    {
        Console.WriteLine(step + " failed: error " + error + ": " + details);
        return 1;
    }
}
