namespace eDeklaracje {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void requestUPOCompletedEventHandler(object sender, requestUPOCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void sendDocumentCompletedEventHandler(object sender, sendDocumentCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void sendDocumentWithAttachmentCompletedEventHandler(object sender, sendDocumentWithAttachmentCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void sendUnsignDocumentCompletedEventHandler(object sender, sendUnsignDocumentCompletedEventArgs e);
}
