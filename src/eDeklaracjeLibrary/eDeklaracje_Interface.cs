using System;
using System.Runtime.InteropServices;

namespace eDeklaracjeLibrary
{
    /// <summary>
    /// This GUID is the COM identity of the interface, so changing it breaks every client already
    /// built or registered against it.
    /// </summary>
    [Guid("0D1E9123-AF71-4836-A9E7-0C98BA13AD1D")]
    public interface eDeklaracje_Interface 
    {
        /// <summary>
        /// Late-bound COM callers invoke members by these DispIds, so a number must never be reused
        /// or renumbered. The 1xx range holds sending, 2xx certificates and signing, 3xx schema
        /// checks and 400 the version.
        /// </summary>
        [DispId(101)]
        bool sendDocument(
            eDeklaracje_Class.SignType p_SignType,              // Typ podpisu
            string p_Url,                                       // Adres usługi
            int p_TimeOut,
            string p_SignedDocument_B64,                        // Podpisany dokument w formacie B64
            out string p_RefId,                                 // Identyfikator przesłanego dokumentu
            out int p_Status,                                   // Status przyjęcia przesłanego dokumentu
            out string p_StatusDescription,                     // Opis statusu
            out int p_Error,                                    // Kod błędu
            out string p_ErrorDetails
        );
        /// <summary>
        /// The attachment travels as its own Base64 string next to the document. Both are sent
        /// together in one call.
        /// </summary>
        [DispId(102)]
        bool sendDocumentWithAttachment(
            eDeklaracje_Class.SignType p_SignType,              // Typ podpisu
            string p_Url,                                       // Adres usługi
            int p_TimeOut,
            string p_SignedDocument_B64,                        // Podpisany dokument w formacie B64
            string p_Attachment_B64,                            // Załącznik do wysłania w formacie B64
            out string p_RefId,                                 // Identyfikator przesłanego dokumentu
            out int p_Status,                                   // Status przyjęcia przesłanego dokumentu
            out string p_StatusDescription,                     // Opis statusu
            out int p_Error,                                    // Kod błędu
            out string p_ErrorDetails
        );
        /// Wyslanie nie podpisanego dokumentu w formacie base64 
        [DispId(103)]
        bool sendUnsignDocument(
            string p_Url,                                       // Adres usługi
            int p_TimeOut,
            string p_Document_B64,                              // Dokument w formacie B64
            out string p_RefId,                                 // Identyfikator przesłanego dokumentu
            out int p_Status,                                   // Status przyjęcia przesłanego dokumentu
            out string p_StatusDescription,                     // Opis statusu
            out int p_Error,                                    // Kod błędu
            out string p_ErrorDetails
        );
        /// <summary>
        /// p_RefId is the identifier that a send call returned through its own p_RefId. The receipt
        /// comes back in p_Upo.
        /// </summary>
        [DispId(104)]
        bool requestUPO(
            string p_Url,                                       // Adres usługi
            int p_TimeOut,
            string p_RefId,                                     // Identyfikator przesłanego dokumentu
            out int p_Status,                                   // Status przyjęcia przesłanego dokumentu
            out string p_StatusDescription,                     // Opis statusu
            out string p_Upo,                                   // Zwrócone UPO
            out int p_Error,                                    // Kod błędu
            out string p_ErrorDetails
        );
        /// <summary>
        /// The document goes in and the signed document comes out as Base64. The certificate is
        /// passed in the same string form that SelectCertificate returns.
        /// </summary>
        [DispId(200)]
        bool SignDocument(
            eDeklaracje_Class.SignType p_SignType,              // Typ podpisu
            string p_Document_B64,                              // Dokument do podpisu przekazany w formacie Base64
            string p_Certificate,                               // Certyfikat do podpisu
            out string p_SignedDocument_B64,                    // Podpisany dokument w formacie Base64
            out int p_Error,                                    // Kod błędu
            out string p_ErrorDetails);                         // Szczegóły błędu
        /// <summary>
        /// p_hwndParent is the owner window for the selection dialog. On success the chosen
        /// certificate and its display name come back through the out parameters.
        /// </summary>
        [DispId(201)]
        bool SelectCertificate(
            IntPtr p_hwndParent,                                // Uchwyt okna parent
            string p_Title,
            string p_Message,
            out string p_Certificate,
            out string p_CertificateName,
            out int p_Error,
            out string p_ErrorDetails
        );
        [DispId(202)]
        bool GetCertificateName(
            string p_Certificate,
            out string p_CertificateName,                       // Nazwa certyfikatu
            out int p_Error,                                    // Kod błędu
            out string p_ErrorDetails);                         // Szczegóły błędu
        /// <summary>
        /// This takes the same certificate string as SignDocument and shows it in a window owned by
        /// p_hwndParent.
        /// </summary>
        [DispId(203)]
        bool ShowCertificateDetails(
            IntPtr p_hwndParent,
            string p_Certificate,
            out int p_Error,
            out string p_ErrorDetails
        );
        /// <summary>
        /// There are two results here: the return value and p_Status. A caller has to check both
        /// rather than treat one as the other.
        /// </summary>
        [DispId(204)]
        bool VerifySignedDocument(
            eDeklaracje_Class.SignType p_SignType,
            string p_SignedDocument_B64,
            out bool p_Status,
            out int p_Error,
            out string p_ErrorDetails
        );
        /// <summary>
        /// The document is passed in Base64 and checked against the schema found at p_SchemaUrl.
        /// </summary>
        [DispId(300)]
        bool ValidateXmlWithSchema(
            string p_SchemaUrl,                                 // Adres schematu
            string p_Document_B64,                              // Dokument przekazany w formacie Base64
            out int p_Error,                                    // Kod błędu
            out string p_ErrorDetails                           // Szczegóły błędu
        );
        /// Numer wersji dll
        [DispId(400)]
        string GetVersion();
    }
}
