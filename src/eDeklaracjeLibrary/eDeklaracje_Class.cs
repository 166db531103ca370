/*
 * Signs, verifies and submits XML documents for a SOAP gateway, and manages certificates in the
 * current user's personal store. It exposes this as a COM-visible class and also as static
 * wrappers. A typical flow: pick a certificate by thumbprint (often from SelectCertificate), sign
 * a Base64 document with SignDocument in one of four SignType formats, optionally check it with
 * VerifySignedDocument or ValidateXmlWithSchema, post it with sendDocument or a variant, and later
 * fetch the UPO with requestUPO using the returned refId. Every public operation catches its own
 * exceptions, returns true on success and reports failure through out p_Error and p_ErrorDetails.
 * Instance fields carry the state shared between a call and the validation or TLS callbacks it
 * installs.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Mail;

using System.Net.Security;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Security.Cryptography.Pkcs;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using System.Web.Services.Protocols;

namespace eDeklaracjeLibrary
{
    /// <summary>
    /// COM-visible class with a fixed GUID, no generated class interface and events through
    /// eDeklaracje_Events; its public methods implement eDeklaracje_Interface. Error codes follow
    /// one convention: 0 after ClearError, a positive EnumErrorCodes value when a known check
    /// fails, and -1 for any other exception.
    /// </summary>
    [Guid("ABDC33DE-214B-4857-838E-5313A795FBF6")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(eDeklaracje_Events))]
    public class eDeklaracje_Class : eDeklaracje_Interface
    {
        /// <summary>
        /// Values start at 1 so that 0 can mean success. Each is assigned through GetErrorMessage
        /// (or directly, for E08) just before a throw, and PrepareException then keeps that value
        /// instead of replacing it with -1.
        /// </summary>
        public enum EnumErrorCodes
        {
            E01_NieWybranoCertyfikatu = 1,
            E02_NieZnalezionoCertyfikatu,
            E03_BrakKluczaPrywatnego,
            E04_BrakDokumentu,
            E05_BrakCertyfikatu,
            /// <summary>
            /// Set by ValidateXmlWithSchema when at least one schema validation event was raised;
            /// in that case p_ErrorDetails carries the collected messages.
            /// </summary>
            E06_DokumentXMLNiePrzeszedlWalidacji,
            /// <summary>
            /// Recorded only in m_Error by the TLS callback, never in a caller's p_Error.
            /// </summary>
            E07_NiepoprawnyCertyfikatSSL,
            /// <summary>
            /// Set when the schema at p_SchemaUrl cannot be opened or added to the schema set.
            /// </summary>
            E08_NiepoprawnySchemaUrl
        }

        /// <summary>
        /// Selects the signature format. SignDocument and VerifySignedDocument handle all four
        /// members; sendDocument and sendDocumentWithAttachment accept only XADES_BES and PKCS7 and
        /// throw for the other two.
        /// </summary>
        public enum SignType
        {
            /// <summary>
            /// Enveloping XAdES: the signed document sits inside a ds:Object of a ds:Signature root
            /// built by SignDocumentWithXadesBes.
            /// </summary>
            XADES_BES,
            /// <summary>
            /// CMS signed data with the content attached, returned as Base64.
            /// </summary>
            PKCS7,
            /// <summary>
            /// Enveloped XAdES with a SigningTime property, appended to the document's own root
            /// element.
            /// </summary>
            XADES_BES_EMCS,
            /// <summary>
            /// Built by the same steps as XADES_BES_EMCS in the code below.
            /// </summary>
            XADES_BES_ZEFIR
        }

        #region -- Private Fields --

        /// <summary>
        /// Number of validation events raised during the latest ValidateXmlWithSchema run on this
        /// instance. The run resets it, and settings_ValidationEventHandler increments it.
        /// </summary>
        int m_XMLValidatingErrors = 0;
        /// <summary>
        /// Messages from the same run, one per line; copied into p_ErrorDetails when the count is
        /// above zero.
        /// </summary>
        string m_XMLErrors = "";
        /// <summary>
        /// Comma-separated subject parts the server certificate must match in
        /// ValidateServerCertificateCallback. While empty, the callback uses the platform's own
        /// policy result instead.
        /// </summary>
        string m_SSLData = "";
        /// <summary>
        /// Subject of the last server certificate seen by the TLS callback, written on every
        /// handshake whether accepted or not.
        /// </summary>
        string m_LastServerSSLData = "";
        
        /// <summary>
        /// Receives E07 from the TLS callback, which cannot reach the caller's out parameters; each
        /// sending method resets it to 0 first.
        /// </summary>
        int m_Error = 0;

        #endregion

        #region -- Constructor & Destructor --

        /// <summary>
        /// COM activation needs this public parameterless constructor; the fields keep their
        /// declared initial values.
        /// </summary>
        public eDeklaracje_Class() {}

        /// <summary>
        /// Backing field for GetInstance, created on first access and then reused by several static
        /// wrappers.
        /// </summary>
        private static eDeklaracje_Class instance = null;

        #endregion

        #region -- Private Methods --

        /// <summary>
        /// Attached to XmlReaderSettings in ValidateXmlWithSchema. With a handler present, the
        /// reader reports validation problems here instead of throwing, so one pass collects all of
        /// them. Example: two schema errors leave m_XMLValidatingErrors at 2 and two lines in
        /// m_XMLErrors.
        /// </summary>
        void settings_ValidationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs e)
        {
            m_XMLErrors = m_XMLErrors + e.Message + System.Environment.NewLine;
            m_XMLValidatingErrors++;
        }

        /// <summary>
        /// Installed process-wide through ServicePointManager by each sending method. With
        /// m_SSLData empty, a connection is accepted only when the platform reports
        /// SslPolicyErrors.None. Otherwise every comma-separated part of the server subject must
        /// appear, trimmed, among the expected parts, and order is ignored. Example: expected
        /// "CN=a, O=b" with subject "O=b, CN=a" passes, while subject "CN=a, O=b, C=c" fails on
        /// "C=c".
        /// </summary>
        bool ValidateServerCertificateCallback(Object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Recorded before any decision, so it holds the subject even for a rejected handshake.
            m_LastServerSSLData = cert.Subject;
            
            if (m_SSLData.Length == 0)
                return errors == System.Net.Security.SslPolicyErrors.None;

            bool result = true;

            bool found = false;
            // The check runs in one direction only: expected parts that the subject lacks do not
            // fail it. Example: expected "CN=a, O=b, C=c" with subject "CN=a" passes.
            string[] subjectParts = cert.Subject.Split(',');
            for (int j = 0; j < subjectParts.Length; j++)
            {
                // Reset for each subject part. A single unmatched part makes result false, but the
                // loop still runs over the remaining parts.
                found = false;
                string[] expectedParts = m_SSLData.Split(',');
                for (int i = 0; i < expectedParts.Length; i++)
                {
                    // Exact, case-sensitive comparison after trimming spaces, so "cn=a" does not
                    // match "CN=a".
                    if (expectedParts[i].Trim().Equals(subjectParts[j].Trim()))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    result = false;
            }

            // The code goes to m_Error because this runs inside the handshake. A refused handshake
            // makes the web call throw, and the sending method's catch then sets p_Error to -1
            // through PrepareException.
            if (result == false)
            {
                GetErrorMessage(ref m_Error,
                    EnumErrorCodes.E07_NiepoprawnyCertyfikatSSL);
            }
            return result;
        }

        /// <summary>
        /// Every public method calls this first, so a successful call leaves p_Error at 0 and
        /// p_ErrorDetails empty.
        /// </summary>
        void ClearError(out int p_Error, out string p_ErrorDetails)
        {
            p_Error = 0;
            p_ErrorDetails = "";
        }

        /// <summary>
        /// Stores the numeric code in p_Error and returns the enum member's name, which callers use
        /// as the exception message. Example: E05 sets p_Error to 5 and yields the message
        /// "E05_BrakCertyfikatu".
        /// </summary>
        string GetErrorMessage(ref int p_Error, EnumErrorCodes eec)
        {
            p_Error = (int)eec;
            return eec.ToString();
        }

        /// <summary>
        /// A code already set by GetErrorMessage before the throw survives; any other exception
        /// gets -1. p_ErrorDetails is overwritten with the text from GB.GetException.
        /// </summary>
        void PrepareException(ref int p_Error, ref string p_ErrorDetails, Exception ex)
        {
            if (p_Error == 0)
                p_Error = -1;
            p_ErrorDetails = RenleVan.Tools.GB.GetException(ex);
        }

        /// <summary>
        /// Finds a certificate by thumbprint in the current user's personal store; this is the form
        /// the public SelectCertificate returns. A null or empty thumbprint sets E05 and throws,
        /// and no match sets E02 and throws. The store is closed in finally on every path,
        /// including those throws.
        /// </summary>
        X509Certificate2 GetCertificate(ref int p_Error, string p_Certificate)
        {
            X509Store store = null;

            try
            {
                if (p_Certificate == null)
                    throw new Exception(GetErrorMessage(ref p_Error, EnumErrorCodes.E05_BrakCertyfikatu));

                if (p_Certificate.Length == 0)
                    throw new Exception(GetErrorMessage(ref p_Error, EnumErrorCodes.E05_BrakCertyfikatu));

                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // OpenExistingOnly makes Open fail rather than create the store if it does not
                // exist.
                store.Open(OpenFlags.OpenExistingOnly);

                // validOnly is false, so expired or untrusted certificates are still returned.
                X509Certificate2Collection certificateCollection = store.Certificates.Find(X509FindType.FindByThumbprint, p_Certificate, false);
                if (certificateCollection.Count == 0)
                    throw new Exception(GetErrorMessage(ref p_Error, EnumErrorCodes.E02_NieZnalezionoCertyfikatu));

                // When several entries match, only the first is used.
                return certificateCollection[0];
            }
            finally
            {
                if (store != null)
                    store.Close();
            }
        }

        /// <summary>
        /// Formats the current UTC time as an xsd:dateTime string with whole seconds and a trailing
        /// Z. Each field is zero-padded, so minute 7 becomes "07" and the year always has four
        /// digits. The EMCS and ZEFIR signers use it for xades:SigningTime.
        /// </summary>
        static string DateTimeToCanonicalRepresentation()
        {
            // Converted to UTC first because the Z suffix in the output marks UTC.
            System.DateTime dt = System.DateTime.Now.ToUniversalTime();

            //Canonical representation for dates of type XMLSchema.dateTime :  
            //YYYY-MM-DDThh:mm:ssZ
            string dateStr = dt.Year.ToString("0000") +
                "-" + dt.Month.ToString("00") +
                "-" + dt.Day.ToString("00") +
                "T" + dt.Hour.ToString("00") +
                ":" + dt.Minute.ToString("00") +
                ":" + dt.Second.ToString("00") +
                "Z";

            return dateStr;
        }

        /// <summary>
        /// Builds an enveloping XAdES-BES container in a new document. Its root ds:Signature holds
        /// one ds:Object with the qualifying properties and a second ds:Object, Id "Dokument", with
        /// the whole input document. The code signs two references, one to the SignedProperties and
        /// one to "Dokument", then moves the generated SignedInfo, SignatureValue and KeyInfo under
        /// that root. The Id strings must stay in step: "Signature-Id-1" with Target,
        /// "SignedProperties-Id-1" with its reference, and "Dokument" with the second reference.
        /// </summary>
        string SignDocumentWithXadesBes(ref int p_Error, string p_Document, X509Certificate2 p_Certificate)
        {
            // Checked before any XML work, so a certificate without a private key yields E03
            // rather than a later failure inside ComputeSignature.
            if (p_Certificate.PrivateKey == null)
                throw new Exception(GetErrorMessage(ref p_Error, EnumErrorCodes.E03_BrakKluczaPrywatnego));

            string NamespaceXadesEN = "http://uri.etsi.org/01903/v1.3.2#";
            string NamespaceDsig = "http://www.w3.org/2000/09/xmldsig#";

            XmlDocument doc = new XmlDocument();
            // Malformed input makes LoadXml throw XmlException; SignDocument reports it as -1.
            doc.LoadXml(p_Document);

            //XADES - Niestety nie mozna podpisac podpisem xades bool wiec trzeba to sklecic samemu
            //Podpisuje po ludzku przez wyciagniecie struktury XML i SignedXml
            //---------------------------------------------------------
            XmlDocument xmlSigned = new XmlDocument();
            // The declaration becomes the first child, ahead of the ds:Signature root appended
            // next.
            xmlSigned.AppendChild(xmlSigned.CreateXmlDeclaration("1.0", "utf-8", null));

            #region Toworzy ds:Signature Element
            XmlElement signatureElement = xmlSigned.CreateElement("ds", "Signature", NamespaceDsig);
            signatureElement.SetAttribute("Id", "Signature-Id-1");
            xmlSigned.AppendChild(signatureElement);
            #endregion

            #region Certificate Informations
            // This KeyInfoX509Data is never attached to the signature. It only supplies the issuer
            // serial in the form KeyInfoX509Data stores it.
            KeyInfoX509Data certificateInfoX509Data = new KeyInfoX509Data();

            X509IssuerSerial x509IssuerSerial = new X509IssuerSerial();
            x509IssuerSerial.IssuerName = p_Certificate.IssuerName.Name;
            x509IssuerSerial.SerialNumber = p_Certificate.SerialNumber;

            certificateInfoX509Data.AddIssuerSerial(x509IssuerSerial.IssuerName, x509IssuerSerial.SerialNumber);
            // AddIssuerSerial stores the certificate's hexadecimal serial in decimal form, so
            // reading IssuerSerials[0] back gives the decimal text written into
            // ds:X509SerialNumber below.
            x509IssuerSerial = (X509IssuerSerial)certificateInfoX509Data.IssuerSerials[0];
            #endregion

            #region Tworzy xades:QualifyingProperties Element
            XmlElement qualifyingPropertiesElement = xmlSigned.CreateElement("xades", "QualifyingProperties", NamespaceXadesEN);
            // Points at the Id set both on the root element and on signedXml.Signature.Id.
            qualifyingPropertiesElement.SetAttribute("Target", "#Signature-Id-1");

            XmlElement signedPropertiesElement = xmlSigned.CreateElement("xades", "SignedProperties", NamespaceXadesEN);
            // The "#SignedProperties-Id-1" reference resolves to this element, which SignedXml
            // looks up inside xmlSigned; the element must therefore be in that document before
            // ComputeSignature runs.
            signedPropertiesElement.SetAttribute("Id", "SignedProperties-Id-1");
            qualifyingPropertiesElement.AppendChild(signedPropertiesElement);

            XmlElement signedSignaturePropertiesElement = xmlSigned.CreateElement("xades", "SignedSignatureProperties", NamespaceXadesEN);
            signedPropertiesElement.AppendChild(signedSignaturePropertiesElement);

            XmlElement signingCertificateElement = xmlSigned.CreateElement("xades", "SigningCertificate", NamespaceXadesEN);
            signedSignaturePropertiesElement.AppendChild(signingCertificateElement);

            XmlElement certElement = xmlSigned.CreateElement("xades", "Cert", NamespaceXadesEN);
            signingCertificateElement.AppendChild(certElement);

            #region CertDigest Element
            XmlElement certDigestElement = xmlSigned.CreateElement("xades", "CertDigest", NamespaceXadesEN);
            certElement.AppendChild(certDigestElement);

            XmlElement digestMethodElement = xmlSigned.CreateElement("ds", "DigestMethod", NamespaceDsig);
            XmlAttribute algorithmAttribute = xmlSigned.CreateAttribute("Algorithm");
            // The digest below is SHA-1, so this Algorithm value must name SHA-1 for a verifier to
            // recompute it.
            algorithmAttribute.Value = "http://www.w3.org/2000/09/xmldsig#sha1";
            digestMethodElement.Attributes.Append(algorithmAttribute);
            certDigestElement.AppendChild(digestMethodElement);

            XmlElement digestValueElement = xmlSigned.CreateElement("ds", "DigestValue", NamespaceDsig);
            // Base64 of the 20-byte SHA-1 hash over the certificate's encoded form in RawData.
            XmlText digestValueTextNode = xmlSigned.CreateTextNode(System.Convert.ToBase64String(new SHA1CryptoServiceProvider().ComputeHash(p_Certificate.RawData)));
            digestValueElement.AppendChild(digestValueTextNode);
            certDigestElement.AppendChild(digestValueElement);
            #endregion

            #region IssuerSerial Element
            XmlElement issuerSerialElement = xmlSigned.CreateElement("xades", "IssuerSerial", NamespaceXadesEN);
            certElement.AppendChild(issuerSerialElement);

            XmlElement x509IssuerNameElement = xmlSigned.CreateElement("ds", "X509IssuerName", NamespaceDsig);
            // The issuer's distinguished name as returned by IssuerName.Name.
            XmlText x509IssuerNameTextNode = xmlSigned.CreateTextNode(x509IssuerSerial.IssuerName);
            x509IssuerNameElement.AppendChild(x509IssuerNameTextNode);
            issuerSerialElement.AppendChild(x509IssuerNameElement);

            XmlElement x509SerialNumberElement = xmlSigned.CreateElement("ds", "X509SerialNumber", NamespaceDsig);
            XmlText x509SerialNumberTextNode = xmlSigned.CreateTextNode(x509IssuerSerial.SerialNumber);
            x509SerialNumberElement.AppendChild(x509SerialNumberTextNode);
            issuerSerialElement.AppendChild(x509SerialNumberElement);
            #endregion

            #endregion

            //Umieszczanie w ds:Signature
            #region qualifyingPropertiesObject & documentObject

            //qualifyingPropertiesObject
            XmlElement qualifyingPropertiesObject = xmlSigned.CreateElement("ds", "Object", NamespaceDsig);
            // Both ds:Object elements must sit in xmlSigned before ComputeSignature, since the
            // references find them by Id within that document.
            qualifyingPropertiesObject.AppendChild(qualifyingPropertiesElement);
            signatureElement.AppendChild(qualifyingPropertiesObject);

            //Document
            XmlElement xmlData = (XmlElement)xmlSigned.ImportNode(doc.DocumentElement, true);

            XmlElement documentObject = xmlSigned.CreateElement("ds", "Object", NamespaceDsig);
            // Target of the "#Dokument" reference added below.
            documentObject.SetAttribute("Id", "Dokument");
            documentObject.AppendChild(xmlData);

            signatureElement.AppendChild(documentObject);
            #endregion

            KeyInfo keyInfo = new KeyInfo();

            //--------------------------------
            //Bez dodawania tego podpisuje, ale nie potwierdza pozniej, ze byl podpisany usuwajac Certificate element w ds:Signature
            KeyInfoX509Data certificateInfoX509 = new KeyInfoX509Data();
            // Unlike the issuer-serial data above, this clause carries the certificate itself in
            // KeyInfo. CheckSignatureWithCertificateChain needs that certificate to find a key
            // when verifying.
            certificateInfoX509.AddCertificate(p_Certificate);
            keyInfo.AddClause(certificateInfoX509);
            //--------------------------------

            SignedXml signedXml = new SignedXml(xmlSigned);

            // Matches the Id already on the root element, so the generated signature and the
            // container agree.
            signedXml.Signature.Id = "Signature-Id-1";
            signedXml.SigningKey = p_Certificate.PrivateKey;
            // Canonicalization with comments applies to SignedInfo; neither reference has explicit
            // transforms.
            signedXml.SignedInfo.CanonicalizationMethod = System.Security.Cryptography.Xml.SignedXml.XmlDsigC14NWithCommentsTransformUrl;
            signedXml.KeyInfo = keyInfo;

            Reference signedPropertiesReference = new Reference("#SignedProperties-Id-1");
            // The Type string marks this reference as pointing at XAdES signed properties, and it
            // is itself covered by the signed SignedInfo.
            signedPropertiesReference.Type = "http://uri.etsi.org/01903#SignedProperties";
            signedXml.AddReference(signedPropertiesReference);

            Reference documentReference = new Reference("#Dokument");
            signedXml.AddReference(documentReference);

            // Digests both referenced objects as they are now, then signs SignedInfo with the
            // private key. Any later change inside the two objects would break the digests, which
            // is why only their position changes afterwards.
            signedXml.ComputeSignature();

            //Sklejanie dokumentów - Element xmlns:ds="http://www.w3.org/2000/09/xmldsig#"
            #region Przenies Elementy do Elementu root: ds:Signature
            XmlElement signatureElement_ = signedXml.GetXml();

            // The two objects are detached and appended again after the moved nodes. This gives
            // the order SignedInfo, SignatureValue, KeyInfo, Object, Object that the XML Signature
            // schema lays down.
            signatureElement.RemoveChild(qualifyingPropertiesObject);
            signatureElement.RemoveChild(documentObject);

            // The children are copied to a list first because ChildNodes is live; removing nodes
            // while enumerating it directly would skip some.
            List<XmlNode> xmlNodeList = new List<XmlNode>();
            foreach (XmlNode xmlNode in signatureElement_.ChildNodes)
            {
                xmlNodeList.Add(xmlNode);
            }

            foreach (XmlNode xmlNode in xmlNodeList)
            {
                signatureElement_.RemoveChild(xmlNode);
                signatureElement.AppendChild(xmlNode);
            }

            signatureElement.AppendChild(qualifyingPropertiesObject);
            signatureElement.AppendChild(documentObject);
            #endregion

            // The output begins with the XML declaration added earlier; SignDocument passes it
            // through GB.EncodeToB64.
            return xmlSigned.OuterXml;
        }

        /// <summary>
        /// Verifies the container made by SignDocumentWithXadesBes. The document element must
        /// itself be the Signature, since it is handed to LoadXml directly. Malformed XML, or a
        /// root that is not a signature, throws; VerifySignedDocument reports that through p_Error.
        /// </summary>
        bool VerifySignedDocumentWithXadesBes(string p_Document)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(p_Document);

            SignedXml signedXml = new SignedXml();
            signedXml.LoadXml(xml.DocumentElement);

            return CheckSignatureWithCertificateChain(signedXml);
        }

        /// <summary>
        /// Tries each certificate carried in KeyInfo X509 data and returns true on the first that
        /// verifies. With verifySignatureOnly false, CheckSignature also validates the certificate
        /// chain and key usage, so a correct signature from an untrusted certificate still returns
        /// false. Clauses of other kinds are skipped, and a KeyInfo with no certificates yields
        /// false.
        /// </summary>
        static bool CheckSignatureWithCertificateChain(SignedXml signedXml)
        {
            foreach (KeyInfoClause clause in signedXml.KeyInfo)
            {
                KeyInfoX509Data x509Data = clause as KeyInfoX509Data;
                if (x509Data == null || x509Data.Certificates == null)
                    continue;

                foreach (X509Certificate2 certificate in x509Data.Certificates)
                {
                    if (signedXml.CheckSignature(certificate, false))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Wraps the input text, encoded as UTF-8, as attached CMS content and signs it with the
        /// certificate; the result is the Base64 of the encoded SignedCms. SignDocument passes the
        /// document string still in Base64, so the signed content is those Base64 characters
        /// themselves.
        /// </summary>
        string SignDocumentWithPKCS7(ref int p_Error, string p_Document, X509Certificate2 p_Certificate)
        {
            if (p_Certificate.PrivateKey == null)
                throw new Exception(GetErrorMessage(ref p_Error, EnumErrorCodes.E03_BrakKluczaPrywatnego));

            #region Encoding PKCS7
            ContentInfo contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(System.Text.Encoding.UTF8.GetBytes(p_Document));
            SignedCms signedCms = new SignedCms(contentInfo);
            CmsSigner cmsSigner = new CmsSigner(p_Certificate);
            // Uses the certificate's private key; a failure here throws CryptographicException,
            // which SignDocument reports as -1.
            signedCms.ComputeSignature(cmsSigner);
            #endregion

            return Convert.ToBase64String(signedCms.Encode());
        }

        /// <summary>
        /// Decodes the Base64 input and parses the CMS, then checks the signature and the signer
        /// certificates. Only a CryptographicException from that check becomes false. Invalid
        /// Base64 or an undecodable CMS throws before the try, so VerifySignedDocument reports it
        /// with p_Error -1.
        /// </summary>
        bool VerifySignedDocumentWithPKCS7(string p_Document)
        {
            byte[] bytesToDecode = System.Convert.FromBase64String(p_Document);

            SignedCms signedCms = new SignedCms();
            signedCms.Decode(bytesToDecode);

            try
            {
                // false asks for signer certificate validation in addition to the signature check,
                // so an untrusted or expired signer also lands in the catch.
                signedCms.CheckSignature(false);
                return true;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Produces an enveloped signature over the whole input document. A ds:Object with Id
        /// "QualifyingProperties1" carries XAdES properties, including SigningTime and the
        /// certificate digest, and a second reference signs it. The resulting Signature element is
        /// appended as the last child of the document root. Canonicalization is plain C14N without
        /// comments, unlike the XADES_BES format.
        /// </summary>
        string SignDocumentWithXadesBesEMCS(ref int p_Error, string p_Document, X509Certificate2 p_Certificate)
        {
            if (p_Certificate.PrivateKey == null)
                throw new Exception(GetErrorMessage(ref p_Error, EnumErrorCodes.E03_BrakKluczaPrywatnego));

            string NamespaceXadesEN = "http://uri.etsi.org/01903/v1.3.2#";
            string NamespaceDsig = "http://www.w3.org/2000/09/xmldsig#";

            #region Podpisuje zgodnie z zalaczonym przykladem - EMCS/
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(p_Document);
            doc.PreserveWhitespace = true;

            KeyInfo keyInfo = new KeyInfo();

            //--------------------------------
            //Bez dodawania tego podpisuje, ale nie potwierdza pozniej, ze byl podpisany usuwajac Certificate element w ds:Signature
            KeyInfoX509Data certificateInfoX509 = new KeyInfoX509Data();
            certificateInfoX509.AddCertificate(p_Certificate);
            keyInfo.AddClause(certificateInfoX509);
            //--------------------------------

            SignedXml signedXml = new SignedXml(doc);

            signedXml.SigningKey = p_Certificate.PrivateKey;
            // Canonicalization without comments, applied to SignedInfo.
            signedXml.SignedInfo.CanonicalizationMethod = System.Security.Cryptography.Xml.SignedXml.XmlDsigCanonicalizationUrl;
            signedXml.KeyInfo = keyInfo;

            Reference reference = new Reference();
            // An empty Uri selects the whole containing document. The enveloped transform drops
            // the Signature element from that digest, so appending it to the root afterwards keeps
            // the hash valid.
            reference.Uri = "";
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            #endregion

            #region Certyfikat Informacje
            // As in the XADES_BES signer, used only to obtain the decimal serial; it is not added
            // to keyInfo.
            KeyInfoX509Data certifInfo = new KeyInfoX509Data();

            X509IssuerSerial x509IssuerSerial = new X509IssuerSerial();
            x509IssuerSerial.IssuerName = p_Certificate.IssuerName.Name;
            x509IssuerSerial.SerialNumber = p_Certificate.SerialNumber;

            certifInfo.AddIssuerSerial(x509IssuerSerial.IssuerName, x509IssuerSerial.SerialNumber);
            x509IssuerSerial = (X509IssuerSerial)certifInfo.IssuerSerials[0];
            #endregion

            #region Tworzy xades:QualifyingProperties Element
            //XADES - Niestety nie mozna potwierdzic podpisu xades, wiec trzeba to sklecic samemu
            //Podpisuje po ludzku przez wyciagniecie struktury XML i SignedXml

            XmlElement qualifyingPropertiesElement = doc.CreateElement("xades", "QualifyingProperties", NamespaceXadesEN);
            qualifyingPropertiesElement.SetAttribute("Target", "#Signature-Id-1");

            XmlElement signedPropertiesElement = doc.CreateElement("xades", "SignedProperties", NamespaceXadesEN);
            signedPropertiesElement.SetAttribute("Id", "SignedProperties-Id-1");
            qualifyingPropertiesElement.AppendChild(signedPropertiesElement);

            XmlElement signedSignaturePropertiesElement = doc.CreateElement("xades", "SignedSignatureProperties", NamespaceXadesEN);
            signedPropertiesElement.AppendChild(signedSignaturePropertiesElement);

            #region SigningTime
            XmlElement signingtimeElement = doc.CreateElement("xades", "SigningTime", NamespaceXadesEN);
            // Stamped with the current UTC time at signing, so two signatures of the same input
            // differ here and in their signature values.
            XmlText signingtimeNode = doc.CreateTextNode(DateTimeToCanonicalRepresentation());
            signingtimeElement.AppendChild(signingtimeNode);
            signedSignaturePropertiesElement.AppendChild(signingtimeElement);
            #endregion

            #region Certificate
            XmlElement signingCertificateElement = doc.CreateElement("xades", "SigningCertificate", NamespaceXadesEN);
            signedSignaturePropertiesElement.AppendChild(signingCertificateElement);

            XmlElement certElement = doc.CreateElement("xades", "Cert", NamespaceXadesEN);
            signingCertificateElement.AppendChild(certElement);

            #region CertDigest Element
            XmlElement certDigestElement = doc.CreateElement("xades", "CertDigest", NamespaceXadesEN);
            certElement.AppendChild(certDigestElement);

            XmlElement digestMethodElement = doc.CreateElement("ds", "DigestMethod", NamespaceDsig);
            XmlAttribute algorithmAttribute = doc.CreateAttribute("Algorithm");
            algorithmAttribute.Value = "http://www.w3.org/2000/09/xmldsig#sha1";
            digestMethodElement.Attributes.Append(algorithmAttribute);
            certDigestElement.AppendChild(digestMethodElement);

            XmlElement digestValueElement = doc.CreateElement("ds", "DigestValue", NamespaceDsig);
            // SHA-1 over RawData, matching the Algorithm value above.
            XmlText digestValueTextNode = doc.CreateTextNode(System.Convert.ToBase64String(new SHA1CryptoServiceProvider().ComputeHash(p_Certificate.RawData)));
            digestValueElement.AppendChild(digestValueTextNode);
            certDigestElement.AppendChild(digestValueElement);
            #endregion

            #region IssuerSerial Element
            XmlElement issuerSerialElement = doc.CreateElement("xades", "IssuerSerial", NamespaceXadesEN);
            certElement.AppendChild(issuerSerialElement);

            XmlElement x509IssuerNameElement = doc.CreateElement("ds", "X509IssuerName", NamespaceDsig);
            XmlText x509IssuerNameTextNode = doc.CreateTextNode(x509IssuerSerial.IssuerName);
            x509IssuerNameElement.AppendChild(x509IssuerNameTextNode);
            issuerSerialElement.AppendChild(x509IssuerNameElement);

            XmlElement x509SerialNumberElement = doc.CreateElement("ds", "X509SerialNumber", NamespaceDsig);
            XmlText x509SerialNumberTextNode = doc.CreateTextNode(x509IssuerSerial.SerialNumber);
            x509SerialNumberElement.AppendChild(x509SerialNumberTextNode);
            issuerSerialElement.AppendChild(x509SerialNumberElement);
            #endregion

            #endregion
            #endregion

            //qualifyingPropertiesElement JAKO Object Signature

            XmlElement qualifyingPropertiesObject = doc.CreateElement("ds", "Root", NamespaceDsig);
            qualifyingPropertiesObject.AppendChild(qualifyingPropertiesElement);

            DataObject dataObject = new DataObject();
            dataObject.Data = qualifyingPropertiesObject.ChildNodes;
            // The "#QualifyingProperties1" reference below resolves to this Id; SignedXml looks up
            // objects added through AddObject when it computes that reference.
            dataObject.Id = "QualifyingProperties1";

            signedXml.AddObject(dataObject);

            Reference signedPropertiesReference = new Reference();
            signedPropertiesReference.Uri = "#QualifyingProperties1";
            // This second reference is what brings SigningTime and the certificate digest under
            // the signature.
            signedXml.AddReference(signedPropertiesReference);

            #region Sklejanie dokumentów - Element xmlns:ds="http://www.w3.org/2000/09/xmldsig#"

            // Both digests are computed here. The empty-Uri reference is computed over the
            // document as it is before the signature is added.
            signedXml.ComputeSignature();

            XmlElement e = signedXml.GetXml();

            // GetXml yields a Signature element holding SignedInfo, SignatureValue, KeyInfo and
            // the Object. ImportNode copies it into doc, and it is appended as the last child of
            // the root.
            doc.DocumentElement.AppendChild(doc.ImportNode(e, true));
            return doc.OuterXml;
            #endregion
        }

        /// <summary>
        /// Takes the first element whose qualified name is exactly "Signature", the unprefixed form
        /// SignedXml writes, and verifies it against the whole document, so the empty-Uri digest is
        /// recomputed without that signature. With no such element the indexer yields null, LoadXml
        /// throws, and VerifySignedDocument reports the exception.
        /// </summary>
        bool VerifySignedDocumentWithXadesBesEMCS(string p_Document)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(p_Document);

            SignedXml signedXml = new SignedXml(xml);

            signedXml.LoadXml((XmlElement)xml.GetElementsByTagName("Signature")[0]);

            return CheckSignatureWithCertificateChain(signedXml);
        }

        /// <summary>
        /// Follows the same steps as SignDocumentWithXadesBesEMCS: an enveloped signature over the
        /// whole document, a signed ds:Object "QualifyingProperties1" with SigningTime and the
        /// certificate digest, and the Signature appended to the root. Any change to one of these
        /// two signers applies to the other only if it is repeated there.
        /// </summary>
        string SignDocumentWithXadesBesZefir(ref int p_Error, string p_Document, X509Certificate2 p_Certificate)
        {
            if (p_Certificate.PrivateKey == null)
                throw new Exception(GetErrorMessage(ref p_Error, EnumErrorCodes.E03_BrakKluczaPrywatnego));

            string NamespaceXadesEN = "http://uri.etsi.org/01903/v1.3.2#";
            string NamespaceDsig = "http://www.w3.org/2000/09/xmldsig#";

            #region Podpisuje zgodnie z zalaczonym przykladem - EMCS/
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(p_Document);
            doc.PreserveWhitespace = true;

            KeyInfo keyInfo = new KeyInfo();

            //--------------------------------
            //Bez dodawania tego podpisuje, ale nie potwierdza pozniej, ze byl podpisany usuwajac Certificate element w ds:Signature
            KeyInfoX509Data certificateInfoX509 = new KeyInfoX509Data();
            certificateInfoX509.AddCertificate(p_Certificate);
            keyInfo.AddClause(certificateInfoX509);
            //--------------------------------

            SignedXml signedXml = new SignedXml(doc);

            signedXml.SigningKey = p_Certificate.PrivateKey;
            signedXml.SignedInfo.CanonicalizationMethod = System.Security.Cryptography.Xml.SignedXml.XmlDsigCanonicalizationUrl;
            signedXml.KeyInfo = keyInfo;

            Reference reference = new Reference();
            // An empty Uri plus the enveloped transform covers the whole document except the
            // Signature appended later.
            reference.Uri = "";
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            #endregion

            #region Certyfikat Informacje
            KeyInfoX509Data certifInfo = new KeyInfoX509Data();

            X509IssuerSerial x509IssuerSerial = new X509IssuerSerial();
            x509IssuerSerial.IssuerName = p_Certificate.IssuerName.Name;
            x509IssuerSerial.SerialNumber = p_Certificate.SerialNumber;

            certifInfo.AddIssuerSerial(x509IssuerSerial.IssuerName, x509IssuerSerial.SerialNumber);
            // Reading the entry back yields the decimal serial written into ds:X509SerialNumber.
            x509IssuerSerial = (X509IssuerSerial)certifInfo.IssuerSerials[0];
            #endregion

            #region Tworzy xades:QualifyingProperties Element
            //XADES - Niestety nie mozna potwierdzic podpisu xades, wiec trzeba to sklecic samemu
            //Podpisuje po ludzku przez wyciagniecie struktury XML i SignedXml

            XmlElement qualifyingPropertiesElement = doc.CreateElement("xades", "QualifyingProperties", NamespaceXadesEN);
            qualifyingPropertiesElement.SetAttribute("Target", "#Signature-Id-1");

            XmlElement signedPropertiesElement = doc.CreateElement("xades", "SignedProperties", NamespaceXadesEN);
            signedPropertiesElement.SetAttribute("Id", "SignedProperties-Id-1");
            qualifyingPropertiesElement.AppendChild(signedPropertiesElement);

            XmlElement signedSignaturePropertiesElement = doc.CreateElement("xades", "SignedSignatureProperties", NamespaceXadesEN);
            signedPropertiesElement.AppendChild(signedSignaturePropertiesElement);

            #region SigningTime
            XmlElement signingtimeElement = doc.CreateElement("xades", "SigningTime", NamespaceXadesEN);
            // Current UTC time, as for the EMCS format.
            XmlText signingtimeNode = doc.CreateTextNode(DateTimeToCanonicalRepresentation());
            signingtimeElement.AppendChild(signingtimeNode);
            signedSignaturePropertiesElement.AppendChild(signingtimeElement);
            #endregion

            #region Certificate
            XmlElement signingCertificateElement = doc.CreateElement("xades", "SigningCertificate", NamespaceXadesEN);
            signedSignaturePropertiesElement.AppendChild(signingCertificateElement);

            XmlElement certElement = doc.CreateElement("xades", "Cert", NamespaceXadesEN);
            signingCertificateElement.AppendChild(certElement);

            #region CertDigest Element
            XmlElement certDigestElement = doc.CreateElement("xades", "CertDigest", NamespaceXadesEN);
            certElement.AppendChild(certDigestElement);

            XmlElement digestMethodElement = doc.CreateElement("ds", "DigestMethod", NamespaceDsig);
            XmlAttribute algorithmAttribute = doc.CreateAttribute("Algorithm");
            algorithmAttribute.Value = "http://www.w3.org/2000/09/xmldsig#sha1";
            digestMethodElement.Attributes.Append(algorithmAttribute);
            certDigestElement.AppendChild(digestMethodElement);

            XmlElement digestValueElement = doc.CreateElement("ds", "DigestValue", NamespaceDsig);
            XmlText digestValueTextNode = doc.CreateTextNode(Convert.ToBase64String(new SHA1CryptoServiceProvider().ComputeHash(p_Certificate.RawData)));
            digestValueElement.AppendChild(digestValueTextNode);
            certDigestElement.AppendChild(digestValueElement);
            #endregion

            #region IssuerSerial Element
            XmlElement issuerSerialElement = doc.CreateElement("xades", "IssuerSerial", NamespaceXadesEN);
            certElement.AppendChild(issuerSerialElement);

            XmlElement x509IssuerNameElement = doc.CreateElement("ds", "X509IssuerName", NamespaceDsig);
            XmlText x509IssuerNameTextNode = doc.CreateTextNode(x509IssuerSerial.IssuerName);
            x509IssuerNameElement.AppendChild(x509IssuerNameTextNode);
            issuerSerialElement.AppendChild(x509IssuerNameElement);


            XmlElement x509SerialNumberElement = doc.CreateElement("ds", "X509SerialNumber", NamespaceDsig);
            XmlText x509SerialNumberTextNode = doc.CreateTextNode(x509IssuerSerial.SerialNumber);
            x509SerialNumberElement.AppendChild(x509SerialNumberTextNode);
            issuerSerialElement.AppendChild(x509SerialNumberElement);
            #endregion

            #endregion
            #endregion

            //qualifyingPropertiesElement JAKO Object Signature

            XmlElement qualifyingPropertiesObject = doc.CreateElement("ds", "Root", NamespaceDsig);
            qualifyingPropertiesObject.AppendChild(qualifyingPropertiesElement);

            DataObject dataObject = new DataObject();
            dataObject.Data = qualifyingPropertiesObject.ChildNodes;
            dataObject.Id = "QualifyingProperties1";

            signedXml.AddObject(dataObject);

            Reference signedPropertiesReference = new Reference();
            signedPropertiesReference.Uri = "#QualifyingProperties1";
            // A second reference that puts the qualifying properties under the signature.
            signedXml.AddReference(signedPropertiesReference);

            #region Sklejanie dokumentów - Element xmlns:ds="http://www.w3.org/2000/09/xmldsig#"

            signedXml.ComputeSignature();

            XmlElement e = signedXml.GetXml();

            // The signature ends up as the last child of the input's root element.
            doc.DocumentElement.AppendChild(doc.ImportNode(e, true));
            return doc.OuterXml;
            #endregion
        }

        /// <summary>
        /// Uses the same lookup and check as VerifySignedDocumentWithXadesBesEMCS: the first
        /// element named exactly "Signature", verified in the context of the whole document.
        /// </summary>
        bool VerifySignedDocumentWithXadesBesZefir(string p_Document)
        {
            XmlDocument xmlsig = new XmlDocument();
            xmlsig.LoadXml(p_Document);

            SignedXml signedXml = new SignedXml(xmlsig);
            signedXml.LoadXml((XmlElement)xmlsig.GetElementsByTagName("Signature")[0]);

            return CheckSignatureWithCertificateChain(signedXml);
        }

        /// <summary>
        /// Shows the platform certificate picker over the current user's personal store, parented
        /// to hwndParent, and returns the single certificate chosen. Cancelling, or choosing
        /// nothing, leaves an empty collection, which becomes E01. The store is closed in finally
        /// on every path.
        /// </summary>
        X509Certificate2 SelectCertificate(ref int p_Error, IntPtr hwndParent, string p_Title, string p_Message)
        {
            X509Store store = null;

            try
            {
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(store.Certificates, p_Title, p_Message, X509SelectionFlag.SingleSelection, hwndParent);
                if (scollection.Count == 0)
                    throw new Exception(GetErrorMessage(ref p_Error, EnumErrorCodes.E01_NieWybranoCertyfikatu));

                return scollection[0];
            }
            finally
            {
                if (store != null)
                    store.Close();
            }
        }

        /// <summary>
        /// Returns the text after the first "CN" in the subject, up to the next comma, skipping
        /// three characters for "CN=". Example: "CN=Alpha, O=Beta" has "CN" at 0 and the comma at
        /// 8, so Substring(3, 5) gives "Alpha". A subject with no "CN" is returned whole.
        /// </summary>
        string GetCertificateName(X509Certificate2 cert)
        {
            string n = cert.Subject;

            int index = n.IndexOf("CN");
            // The comma search starts at the CN position, so commas earlier in the subject are
            // passed over. Example: "O=Beta, CN=Alpha" finds CN at 8 and no later comma, giving
            // Substring(11, 5), which is "Alpha".
            int index_koniec = index > -1 ? n.IndexOf(",", index) : -1;

            if (index > -1)
                n = n.Substring(index + 3, index_koniec > -1 ? index_koniec - index - 3 : n.Length - index - 3);

            return n;
        }

        #endregion

        #region -- Interface eDeklaracje_Interface --

        /// <summary>
        /// Posts an already signed document to the gateway at p_Url and returns its refId, status
        /// and status text. For both accepted SignTypes the input is only Base64-decoded into the
        /// bytes sent, so the output of SignDocument passes in unchanged. Any failure, including a
        /// refused TLS certificate, returns false with p_Error -1.
        /// </summary>
        public bool sendDocument(SignType p_SignType, string p_Url, int p_TimeOut, string p_SignedDocument_B64, out string p_RefId, out int p_Status, out string p_StatusDescription, out int p_Error, out string p_ErrorDetails)
        {
            #region -- Variables --
            bool result = false;

            ClearError(out p_Error, out p_ErrorDetails);

            p_RefId = "";
            p_Status = 0;
            p_StatusDescription = "";

            // Reset so that a value left on this instance by an earlier TLS callback is not taken
            // for one from this call.
            m_Error = 0;
            #endregion

            #region -- Method Body --
            try
            {
                byte[] data = null;

                switch (p_SignType)
                {
                    // Invalid Base64 throws FormatException here, reported as -1 before any
                    // connection is made.
                    case SignType.XADES_BES: data = System.Convert.FromBase64String(p_SignedDocument_B64); break;
                    case SignType.PKCS7:     data = System.Convert.FromBase64String(p_SignedDocument_B64); break;
                    default:
                        throw new Exception("Unknown SignType algorithm");
                }

                #region ServerCertificateValidation
                // ServerCertificateValidationCallback is a process-wide static. This assignment
                // replaces any callback installed elsewhere, and the callback stays bound to this
                // instance until the next send replaces it.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificateCallback);
                #endregion

                eDeklaracje.GateService serwis = new eDeklaracje.GateService(p_Url);

                // -1 leaves the proxy's default timeout in place; any other value, including 0, is
                // assigned as given.
                if (p_TimeOut != -1)
                    serwis.Timeout = p_TimeOut;

                eDeklaracje.sendDocument sendDocument = new eDeklaracje.sendDocument();
                sendDocument.document = data;
                eDeklaracje.sendDocumentResponse sendDocumentResponse = serwis.sendDocument(sendDocument);

                p_RefId = sendDocumentResponse.refId;
                p_Status = sendDocumentResponse.status;
                p_StatusDescription = sendDocumentResponse.statusOpis;

                // Reached whenever a response arrives, whatever its status; the caller has to
                // inspect p_Status to learn how the gateway judged the document.
                result = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref p_Error, ref p_ErrorDetails, ex);
            }
            finally
            {
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Works like sendDocument and also sends a second Base64 payload as the attachment. Both
        /// payloads are decoded before the connection is made, so a bad attachment string fails
        /// without contacting the server.
        /// </summary>
        public bool sendDocumentWithAttachment(SignType p_SignType, string p_Url, int p_TimeOut, string p_SignedDocument_B64, string p_Attachment_B64, out string p_RefId, out int p_Status, out string p_StatusDescription, out int p_Error, out string p_ErrorDetails)
        {
            #region -- Variables --
            bool result = false;

            ClearError(out p_Error, out p_ErrorDetails);

            p_RefId = "";
            p_Status = 0;
            p_StatusDescription = "";

            m_Error = 0;
            #endregion

            #region -- Method Body --
            try
            { 
                byte[] data = null;

                switch (p_SignType)
                {
                    case SignType.XADES_BES: data = System.Convert.FromBase64String(p_SignedDocument_B64); break;
                    case SignType.PKCS7:     data = System.Convert.FromBase64String(p_SignedDocument_B64); break;
                    default:
                        throw new Exception("Unknown SignType algorithm");
                }

                // A null or non-Base64 attachment throws here and is reported as -1.
                byte[] attachment = System.Convert.FromBase64String(p_Attachment_B64);

                #region ServerCertificateValidation
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificateCallback);
                #endregion

                eDeklaracje.GateService serwis = new eDeklaracje.GateService(p_Url);

                if (p_TimeOut != -1)
                    serwis.Timeout = p_TimeOut;

                eDeklaracje.sendDocumentWithAttachment sendDocumentWithAttachment = new eDeklaracje.sendDocumentWithAttachment();
                sendDocumentWithAttachment.document = data;
                sendDocumentWithAttachment.attachment = attachment;

                eDeklaracje.sendDocumentWithAttachmentResponse sendDocumentWithAttachmentResponse = serwis.sendDocumentWithAttachment(sendDocumentWithAttachment);


                p_RefId = sendDocumentWithAttachmentResponse.refId;
                p_Status = sendDocumentWithAttachmentResponse.status;
                p_StatusDescription = sendDocumentWithAttachmentResponse.statusOpis;

                result = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref p_Error, ref p_ErrorDetails, ex);
            }
            finally
            {
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Sends a document with no SignType check: any Base64 string is decoded and posted as is.
        /// </summary>
        public bool sendUnsignDocument(string p_Url, int p_TimeOut, string p_Document_B64, out string p_RefId, out int p_Status, out string p_StatusDescription, out int p_Error, out string p_ErrorDetails)
        {
            #region -- Variables --
            bool result = false;

            ClearError(out p_Error, out p_ErrorDetails);

            p_RefId = "";
            p_Status = 0;
            p_StatusDescription = "";

            m_Error = 0;
            #endregion

            #region -- Method Body --
            try
            {
                // Invalid Base64 fails here with -1, before the TLS callback is installed.
                byte[] data = System.Convert.FromBase64String(p_Document_B64);

                #region ServerCertificateValidation
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificateCallback);
                #endregion

                eDeklaracje.GateService serwis = new eDeklaracje.GateService(p_Url);

                if (p_TimeOut != -1)
                    serwis.Timeout = p_TimeOut;

                eDeklaracje.sendUnsignDocument sendUnsignDocument = new eDeklaracje.sendUnsignDocument();
                sendUnsignDocument.document = data;
                eDeklaracje.sendUnsignDocumentResponse sendUnsignDocumentResponse = serwis.sendUnsignDocument(sendUnsignDocument);

                p_RefId = sendUnsignDocumentResponse.refId;
                p_Status = sendUnsignDocumentResponse.status;
                p_StatusDescription = sendUnsignDocumentResponse.statusOpis;

                result = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref p_Error, ref p_ErrorDetails, ex);
            }
            finally
            {
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Asks the gateway for the UPO of an earlier submission, identified by the refId a send
        /// method returned. p_Upo receives the response's upo text unchanged. The method returns
        /// true whenever a response arrives; the outcome is in p_Status.
        /// </summary>
        public bool requestUPO(string p_Url, int p_TimeOut, string p_RefId, out int p_Status, out string p_StatusDescription, out string p_Upo, out int p_Error, out string p_ErrorDetails)
        {
            #region -- Variables --
            bool result = false;

            ClearError(out p_Error, out p_ErrorDetails);

            p_Status = 0;
            p_StatusDescription = "";
            p_Upo = "";

            m_Error = 0;
            #endregion

            #region -- Method Body --
            try
            {
                #region ServerCertificateValidation
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificateCallback);
                #endregion

                eDeklaracje.GateService serwis = new eDeklaracje.GateService(p_Url);

                if (p_TimeOut != -1)
                    serwis.Timeout = p_TimeOut;

                eDeklaracje.requestUPO requestUPO = new eDeklaracje.requestUPO();
                requestUPO.refId = p_RefId;
                eDeklaracje.requestUPOResponse requestUPOResponse = serwis.requestUPO(requestUPO);

                p_Status = requestUPOResponse.status;
                p_StatusDescription = requestUPOResponse.statusOpis;
                p_Upo = requestUPOResponse.upo;

                result = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref p_Error, ref p_ErrorDetails, ex);
            }
            finally
            {
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Signs a Base64 document with the certificate whose thumbprint is p_Certificate. For the
        /// three XAdES formats the input goes through GB.DecodeFromB64 before signing and the
        /// signed XML through GB.EncodeToB64 after. PKCS7 receives the Base64 string itself and
        /// already returns Base64. A null document or thumbprint fails at the Length check with -1
        /// rather than E04 or E05.
        /// </summary>
        public bool SignDocument(SignType p_SignType, string p_Document_B64, string p_Certificate, out string p_SignedDocument_B64, out int p_Error, out string p_ErrorDetails)
        {
            #region -- Variables --
            bool result = false;

            p_SignedDocument_B64 = "";

            ClearError(out p_Error, out p_ErrorDetails);
            #endregion

            #region -- Method Body --
            try
            {
                // Empty input gives p_Error 4, and the thumbprint check below is then skipped.
                if (p_Document_B64.Length == 0)
                    throw new Exception(GetErrorMessage(ref p_Error, EnumErrorCodes.E04_BrakDokumentu));

                if (p_Certificate.Length == 0)
                    throw new Exception(GetErrorMessage(ref p_Error, EnumErrorCodes.E05_BrakCertyfikatu));

                // Throws E02 when no certificate in the personal store has this thumbprint, before
                // any format is chosen.
                X509Certificate2 cert = GetCertificate(ref p_Error, p_Certificate);

                switch (p_SignType)
                {
                    case SignType.XADES_BES: 
                            p_SignedDocument_B64 = RenleVan.Tools.GB.EncodeToB64(SignDocumentWithXadesBes(ref p_Error, RenleVan.Tools.GB.DecodeFromB64(p_Document_B64), cert)); 
                        break;

                    case SignType.PKCS7: 
                            p_SignedDocument_B64 = SignDocumentWithPKCS7(ref p_Error, p_Document_B64, cert); 
                        break;

                    case SignType.XADES_BES_EMCS: 
                            p_SignedDocument_B64 = RenleVan.Tools.GB.EncodeToB64(SignDocumentWithXadesBesEMCS(ref p_Error, RenleVan.Tools.GB.DecodeFromB64(p_Document_B64), cert)); 
                        break;

                    case SignType.XADES_BES_ZEFIR:
                            p_SignedDocument_B64 = RenleVan.Tools.GB.EncodeToB64(SignDocumentWithXadesBesZefir(ref p_Error, RenleVan.Tools.GB.DecodeFromB64(p_Document_B64), cert)); 
                        break;

                    default:
                        // Reached only for a value outside the four defined members, such as an
                        // integer cast from a COM caller.
                        throw new Exception("Unknown SignType algorithm");
                }

                result = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref p_Error, ref p_ErrorDetails, ex);
            }
            finally
            {
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Returns the chosen certificate's thumbprint, which GetCertificate accepts later, and its
        /// name as computed by GetCertificateName. A cancelled dialog throws E01 in the private
        /// overload, so p_Error is 1 and the result false.
        /// </summary>
        public bool SelectCertificate(IntPtr p_hwndParent, string p_Title, string p_Message, out string p_Certificate, out string p_CertificateName, out int p_Error, out string p_ErrorDetails)
        {
            #region -- Variables --
            bool result = false;

            p_Certificate = "";
            p_CertificateName = "";

            ClearError(out p_Error, out p_ErrorDetails);
            #endregion

            #region -- Method Body --
            try
            {
                X509Certificate2 cert = SelectCertificate(ref p_Error, p_hwndParent, p_Title, p_Message);

                if (cert != null)
                {
                    // Thumbprint is the key every other certificate method uses to find this
                    // certificate again.
                    p_Certificate = cert.Thumbprint;
                    p_CertificateName = GetCertificateName(cert);
                }

                result = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref p_Error, ref p_ErrorDetails, ex);
            }
            finally
            {
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Resolves the thumbprint through GetCertificate and returns the CN text; an empty
        /// thumbprint gives E05 and an unknown one E02.
        /// </summary>
        public bool GetCertificateName(string p_Certificate, out string p_CertificateName, out int p_Error, out string p_ErrorDetails)
        {
            #region -- Variables --
            bool result = false;

            p_CertificateName = "";

            ClearError(out p_Error, out p_ErrorDetails);
            #endregion

            #region -- Method Body --
            try
            {
                p_CertificateName = GetCertificateName(GetCertificate(ref p_Error, p_Certificate));

                result = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref p_Error, ref p_ErrorDetails, ex);
            }
            finally
            {
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Returns the certificate's NotBefore and NotAfter, which X509Certificate2 reports in
        /// local time. Both outputs start as the current time, and on failure that is what the
        /// caller receives.
        /// </summary>
        public bool GetCertificateValidity(string p_Certificate, out DateTime p_DateFrom, out DateTime p_DateTo, out int p_Error, out string p_ErrorDetails)
        {
            #region -- Variables --
            bool result = false;

            p_DateFrom = DateTime.Now;
            p_DateTo = DateTime.Now;

            ClearError(out p_Error, out p_ErrorDetails);
            #endregion

            #region -- Method Body --
            try
            {
                p_DateFrom = GetCertificate(ref p_Error, p_Certificate).NotBefore;
                p_DateTo = GetCertificate(ref p_Error, p_Certificate).NotAfter;

                result = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref p_Error, ref p_ErrorDetails, ex);
            }
            finally
            {
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Opens the platform's certificate details dialog for the certificate with this
        /// thumbprint, parented to p_hwndParent; an unknown thumbprint gives E02 and no dialog.
        /// </summary>
        public bool ShowCertificateDetails(IntPtr p_hwndParent, string p_Certificate, out int p_Error, out string p_ErrorDetails)
        {
            #region -- Variables --
            bool result = false;

            ClearError(out p_Error, out p_ErrorDetails);
            #endregion

            #region -- Method Body --
            try
            {
                X509Certificate2UI.DisplayCertificate(GetCertificate(ref p_Error, p_Certificate), p_hwndParent);

                result = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref p_Error, ref p_ErrorDetails, ex);
            }
            finally
            {
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Separates two outcomes: the return value says whether the check ran, and p_Status says
        /// whether the signature held. An invalid signature gives true with p_Status false;
        /// malformed input gives false with p_Error set. The XAdES formats go through
        /// GB.DecodeFromB64 first, while PKCS7 does its own Base64 decoding.
        /// </summary>
        public bool VerifySignedDocument(SignType p_SignType, string p_SignedDocument_B64, out bool p_Status, out int p_Error, out string p_ErrorDetails)
        {
            #region -- Variables --
            bool result = false;

            p_Status = false;

            ClearError(out p_Error, out p_ErrorDetails);
            #endregion

            #region -- Method Body --
            try
            {
                switch (p_SignType)
                {
                    case SignType.XADES_BES: 
                            p_Status = VerifySignedDocumentWithXadesBes(RenleVan.Tools.GB.DecodeFromB64(p_SignedDocument_B64)); 
                        break;

                    case SignType.PKCS7: 
                            p_Status = VerifySignedDocumentWithPKCS7(p_SignedDocument_B64);
                        break;

                    case SignType.XADES_BES_EMCS:
                            p_Status = VerifySignedDocumentWithXadesBesEMCS(RenleVan.Tools.GB.DecodeFromB64(p_SignedDocument_B64));
                        break;

                    case SignType.XADES_BES_ZEFIR:
                            p_Status = VerifySignedDocumentWithXadesBesZefir(RenleVan.Tools.GB.DecodeFromB64(p_SignedDocument_B64));
                        break;

                    // An undefined SignType returns false here with p_Error still 0 and
                    // p_ErrorDetails empty.
                    default: return false;
                }

                result = true;
            }
            catch (Exception ex)
            {
                PrepareException(ref p_Error, ref p_ErrorDetails, ex);
            }
            finally
            {
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Validates a Base64-encoded XML document against the schema at p_SchemaUrl, plus any
        /// inline or schemaLocation-referenced schemas. All validation messages are collected
        /// rather than stopping at the first. If any occurred, p_Error is E06 and p_ErrorDetails
        /// holds the messages, one per line. Failure to load the schema gives E08.
        /// </summary>
        public bool ValidateXmlWithSchema(string p_SchemaUrl, string p_Document_B64, out int p_Error, out string p_ErrorDetails)
        {
            #region -- Variables --
            bool result = false;

            ClearError(out p_Error, out p_ErrorDetails);
            #endregion

            #region -- Method Body --
            try
            {
                // Reset on each call because the fields live on the instance and the handler only
                // ever adds to them.
                m_XMLValidatingErrors = 0;
                m_XMLErrors = "";

                XmlReaderSettings settings = null;

                try
                {
                    settings = new XmlReaderSettings();
                    settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(settings_ValidationEventHandler);
                    settings.ValidationType = System.Xml.ValidationType.Schema;
                    settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
                    settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessSchemaLocation;
                    // XmlReader.Create accepts a file path or URL here. The schema is read into
                    // the set inside the using block, before the reader is disposed.
                    using (XmlReader schemaReader = XmlReader.Create(p_SchemaUrl))
                    {
                        // A null target namespace makes the set take the namespace declared by the
                        // schema itself.
                        settings.Schemas.Add(null, schemaReader);
                    }
                }
                catch (Exception ex)
                {
                    // Set directly rather than through GetErrorMessage. The new exception carries
                    // only the message, and the outer catch keeps code 8 because it is non-zero.
                    p_Error = (int)EnumErrorCodes.E08_NiepoprawnySchemaUrl;
                    throw new Exception(ex.Message);
                }

                // The document is read only to drive validation, and nothing is kept. Malformed
                // XML throws XmlException, which the outer catch reports as -1.
                using (XmlReader documentReader = XmlReader.Create(new MemoryStream(System.Convert.FromBase64String(p_Document_B64)), settings))
                {
                    while (documentReader.Read()) ;
                }

                // Checked only after the full read, so every message is already in m_XMLErrors
                // when it is copied.
                if (m_XMLValidatingErrors > 0)
                {
                    p_ErrorDetails = m_XMLErrors;
                    throw new Exception(GetErrorMessage(ref p_Error, EnumErrorCodes.E06_DokumentXMLNiePrzeszedlWalidacji));
                }

                result = true;
            }
            catch (Exception ex)
            {
                // Skipping PrepareException for E06 keeps the collected validation messages in
                // p_ErrorDetails instead of replacing them with the exception text.
                if (p_Error != (int)EnumErrorCodes.E06_DokumentXMLNiePrzeszedlWalidacji)
                    PrepareException(ref p_Error, ref p_ErrorDetails, ex);
            }
            finally
            {
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Version of the assembly containing this class, as four dot-separated numbers.
        /// </summary>
        public string GetVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        #endregion

        #region -- Properties --

        /// <summary>
        /// Created on first access and reused afterwards by the signing, certificate, verification
        /// and version wrappers.
        /// </summary>
        public static eDeklaracje_Class GetInstance
        {
            get 
            {
                if (instance == null)
                {
                    instance = new eDeklaracje_Class();
                }
                return instance;
            }
        }
        #endregion

        #region -- Static Methods --
        /// <summary>
        /// Each call works on a fresh instance, so m_SSLData holds its initial empty value and the
        /// TLS check relies on the platform's policy result. The instance's m_Error and
        /// m_LastServerSSLData cannot be read after the call returns.
        /// </summary>
        public static bool sendDocument_(SignType p_SignType, string p_Url, int p_TimeOut, string p_SignedDocument_B64, out string p_RefId, out int p_Status, out string p_StatusDescription, out int p_Error, out string p_ErrorDetails)
        {
            eDeklaracje_Class CL = new eDeklaracje_Class();
            return CL.sendDocument(p_SignType, p_Url, p_TimeOut, p_SignedDocument_B64, out p_RefId, out p_Status, out p_StatusDescription, out p_Error, out p_ErrorDetails);
        }

        /// <summary>
        /// Fresh instance, as in sendDocument_.
        /// </summary>
        public static bool sendDocumentWithAttachment_(SignType p_SignType, string p_Url, int p_TimeOut, string p_SignedDocument_B64, string p_Attachment_B64, out string p_RefId, out int p_Status, out string p_StatusDescription, out int p_Error, out string p_ErrorDetails)
        {
            eDeklaracje_Class CL = new eDeklaracje_Class();
            return CL.sendDocumentWithAttachment(p_SignType, p_Url, p_TimeOut, p_SignedDocument_B64, p_Attachment_B64, out p_RefId, out p_Status, out p_StatusDescription, out p_Error, out p_ErrorDetails);
        }
        
        /// <summary>
        /// Fresh instance, as in sendDocument_.
        /// </summary>
        public static bool sendUnsignDocument_(string p_Url, int p_TimeOut, string p_Document_B64, out string p_RefId, out int p_Status, out string p_StatusDescription, out int p_Error, out string p_ErrorDetails)
        {
            eDeklaracje_Class CL = new eDeklaracje_Class();
            return CL.sendUnsignDocument(p_Url, p_TimeOut, p_Document_B64, out p_RefId, out p_Status, out p_StatusDescription, out p_Error, out p_ErrorDetails);
        }

        /// <summary>
        /// Fresh instance, as in sendDocument_.
        /// </summary>
        public static bool requestUPO_(string p_Url, int p_TimeOut, string p_RefId, out int p_Status, out string p_StatusDescription, out string p_Upo, out int p_Error, out string p_ErrorDetails)
        {
            eDeklaracje_Class CL = new eDeklaracje_Class();
            return CL.requestUPO(p_Url, p_TimeOut, p_RefId, out p_Status, out p_StatusDescription, out p_Upo, out p_Error, out p_ErrorDetails);
        }

        /// <summary>
        /// Uses the shared instance; SignDocument touches no instance fields, so sharing has no
        /// effect on the result.
        /// </summary>
        public static bool SignDocument_(SignType p_SignType, string p_Document_B64, string p_Certificate, out string p_SignedDocument_B64, out int p_Error, out string p_ErrorDetails)
        {
            return GetInstance.SignDocument(p_SignType, p_Document_B64, p_Certificate, out p_SignedDocument_B64, out p_Error, out p_ErrorDetails);
        }

        /// <summary>
        /// Shared instance; the certificate dialog keeps no state on it.
        /// </summary>
        public static bool SelectCertificate_(IntPtr p_hwndParent, string p_Title, string p_Message, out string p_Certificate, out string p_CertificateName, out int p_Error, out string p_ErrorDetails)
        {
            return GetInstance.SelectCertificate(p_hwndParent, p_Title, p_Message, out p_Certificate, out p_CertificateName, out p_Error, out p_ErrorDetails);
        }

        public static bool GetCertificateName_(string p_Certificate, out string p_CertificateName, out int p_Error, out string p_ErrorDetails)
        {
            return GetInstance.GetCertificateName(p_Certificate, out p_CertificateName, out p_Error, out p_ErrorDetails);
        }

        public static bool ShowCertificateDetails_(IntPtr p_hwndParent, string p_Certificate, out int p_Error, out string p_ErrorDetails)
        {
            return GetInstance.ShowCertificateDetails(p_hwndParent, p_Certificate, out p_Error, out p_ErrorDetails);
        }

        public static bool VerifySignedDocument_(SignType p_SignType, string p_SignedDocument_B64, out bool p_Status, out int p_Error, out string p_ErrorDetails)
        {
            return GetInstance.VerifySignedDocument(p_SignType, p_SignedDocument_B64, out p_Status, out p_Error, out p_ErrorDetails);
        }

        /// <summary>
        /// A fresh instance per call, so separate validations through this wrapper never share
        /// m_XMLErrors or the error count.
        /// </summary>
        public static bool ValidateXmlWithSchema_(string p_SchemaUrl, string p_Document_B64, out int p_Error, out string p_ErrorDetails)
        {
            eDeklaracje_Class CL = new eDeklaracje_Class();
            return CL.ValidateXmlWithSchema(p_SchemaUrl, p_Document_B64, out p_Error, out p_ErrorDetails);
        }

        public static string GetVersion_()
        {
            return GetInstance.GetVersion();
        }

        /// <summary>
        /// Shared instance; the validity lookup reads only the certificate store.
        /// </summary>
        public static bool GetCertificateValidity_(string p_Certificate, out System.DateTime p_DateFrom, out System.DateTime p_DateTo, out int p_Error, out string p_ErrorDetails)
        {
            return GetInstance.GetCertificateValidity(p_Certificate, out p_DateFrom, out p_DateTo, out p_Error, out p_ErrorDetails);
        }
        #endregion
    }
}
