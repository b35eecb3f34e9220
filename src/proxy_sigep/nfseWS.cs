namespace proxy_sigep
{
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    /// <summary>
    /// SOAP 1.1 client of the SIGEP nfseWS service, in the form of a generated web reference
    /// (document/literal, wrapped). Each operation sends the request XML text and returns the
    /// reply XML text.
    /// </summary>
    [WebServiceBinding(Name = "nfseWSSoapBinding", Namespace = nfseWS.NS)]
    public class nfseWS : SoapHttpClientProtocol
    {
        public const string NS = "http://ws.nfse.sigep/";

        /// <summary>
        /// Wrapped style puts the argument in a child element named xml, inside an element named
        /// after the operation in NS. Unqualified forms leave both that child and the reply's
        /// return element without a namespace.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string gerarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            // Invoke returns an object array whose index 0 holds the return value. The string is
            // serialized as text, so the request XML travels escaped inside the xml element, not
            // as nested markup.
            return (string)Invoke("gerarNfse", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string consultarNfseRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            return (string)Invoke("consultarNfseRps", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string cancelarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            return (string)Invoke("cancelarNfse", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string consultarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            return (string)Invoke("consultarLoteRps", new object[] { xml })[0];
        }
    }
}
