namespace nfsecomum
{
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Xml;

    public static class AssinadorXml
    {
        /// <summary>
        /// Signs the element named tag (XMLDSig enveloped, RSA-SHA1, SHA1 digest), referencing its
        /// Id attribute when it has one and the whole document otherwise, and places the Signature
        /// beside the element in its parent. Only the case where tagPai and atributoId are null is
        /// written; the plug-in always passes null.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string tagPai, string atributoId, ref XmlDocument doc)
        {
            XmlElement elemento = (XmlElement)doc.GetElementsByTagName(tag, "*")[0];
            string id = elemento.GetAttribute("Id");

            SignedXml assinatura = new SignedXml(doc);
            assinatura.SigningKey = certificado.PrivateKey;
            assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            Reference referencia = new Reference(id == "" ? "" : "#" + id);
            referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinatura.AddReference(referencia);

            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinatura.KeyInfo = keyInfo;
            assinatura.ComputeSignature();

            elemento.ParentNode.InsertAfter(doc.ImportNode(assinatura.GetXml(), true), elemento);
        }
    }
}
