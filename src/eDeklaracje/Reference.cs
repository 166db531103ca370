namespace eDeklaracje {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void requestUPOCompletedEventHandler(object sender, requestUPOCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void sendDocumentCompletedEventHandler(object sender, sendDocumentCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void sendDocumentWithAttachmentCompletedEventHandler(object sender, sendDocumentWithAttachmentCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void sendUnsignDocumentCompletedEventHandler(object sender, sendUnsignDocumentCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="GateServiceSOAP", Namespace="https://bramka.e-deklaracje.mf.gov.pl/")]
    public partial class GateService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public GateService(string url) {
            this.Url = url;
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:sendDocument", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("sendDocumentResponse", Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
        public sendDocumentResponse sendDocument([System.Xml.Serialization.XmlElementAttribute(Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")] sendDocument sendDocument) {
            object[] results = this.Invoke("sendDocument", new object[] {
                        sendDocument});
            return ((sendDocumentResponse)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:sendDocumentWithAttachment", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("sendDocumentWithAttachmentResponse", Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
        public sendDocumentWithAttachmentResponse sendDocumentWithAttachment([System.Xml.Serialization.XmlElementAttribute(Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")] sendDocumentWithAttachment sendDocumentWithAttachment) {
            object[] results = this.Invoke("sendDocumentWithAttachment", new object[] {
                        sendDocumentWithAttachment});
            return ((sendDocumentWithAttachmentResponse)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:sendUnsignDocument", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("sendUnsignDocumentResponse", Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
        public sendUnsignDocumentResponse sendUnsignDocument([System.Xml.Serialization.XmlElementAttribute(Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")] sendUnsignDocument sendUnsignDocument) {
            object[] results = this.Invoke("sendUnsignDocument", new object[] {
                        sendUnsignDocument});
            return ((sendUnsignDocumentResponse)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:requestUPO", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("requestUPOResponse", Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
        public requestUPOResponse requestUPO([System.Xml.Serialization.XmlElementAttribute(Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")] requestUPO requestUPO) {
            object[] results = this.Invoke("requestUPO", new object[] {
                        requestUPO});
            return ((requestUPOResponse)(results[0]));
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendDocument {
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] document;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendDocumentResponse {
        public string refId;
        public int status;
        public string statusOpis;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendDocumentWithAttachment {
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] document;
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] attachment;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendDocumentWithAttachmentResponse {
        public string refId;
        public int status;
        public string statusOpis;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendUnsignDocument {
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] document;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendUnsignDocumentResponse {
        public string refId;
        public int status;
        public string statusOpis;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class requestUPO {
        public string refId;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class requestUPOResponse {
        public string upo;
        public int status;
        public string statusOpis;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public partial class requestUPOCompletedEventArgs : System.EventArgs {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public partial class sendDocumentCompletedEventArgs : System.EventArgs {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public partial class sendDocumentWithAttachmentCompletedEventArgs : System.EventArgs {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public partial class sendUnsignDocumentCompletedEventArgs : System.EventArgs {
    }
}
