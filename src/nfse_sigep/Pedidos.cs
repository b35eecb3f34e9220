/*
 * XmlSerializer shapes for requests in SIGEP's variant of the ABRASF layout, all qualified in the
 * Abrasf.NS namespace. The XmlRoot types are whole messages and nest the tc types below them. Most
 * put a credenciais block before the payload, but ConsultarNfseFaixaEnvio has none. They mirror
 * nfsetipos types of the same names but differ in places, such as string codes and an extra versao
 * attribute on the lot, and they remain distinct CLR types even where the XML matches.
 */
namespace nfse_sigep
{
    using System;
    using System.Xml.Serialization;

    static class Abrasf
    {
        /// <summary>
        /// Every XmlType and XmlRoot here points at this constant, so changing it moves every
        /// element of these messages into another namespace.
        /// </summary>
        public const string NS = "http://www.abrasf.org.br/nfse.xsd";
    }

    /// <summary>
    /// The access data SIGEP asks for in every request.
    /// </summary>
    [XmlType(Namespace = Abrasf.NS)]
    public class credenciais
    {
        public string usuario;
        public string senha;
        /// <summary>
        /// XmlSerializer leaves null fields out of the XML, so an unset chavePrivada produces no
        /// element rather than an empty one.
        /// </summary>
        public string chavePrivada;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class GerarNfseEnvio
    {
        public credenciais credenciais;
        public tcDeclaracaoPrestacaoServico Rps;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class EnviarLoteRpsSincronoEnvio
    {
        public credenciais credenciais;
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        /// <summary>
        /// Serializes as &lt;ListaRps&gt;&lt;Rps&gt;…&lt;/Rps&gt;…&lt;/ListaRps&gt;. QuantidadeRps
        /// above is an int with no Specified flag, so it is always written, as 0 when unset.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
        [XmlAttribute]
        public string versao;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class ConsultarLoteRpsEnvio
    {
        public credenciais credenciais;
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class ConsultarNfseRpsEnvio
    {
        public credenciais credenciais;
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public tcFaixa Faixa;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcFaixa
    {
        public string NumeroNfseInicial;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class CancelarNfseEnvio
    {
        public credenciais credenciais;
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public string CodigoCancelamento;
        public string DescricaoCancelamento;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }
}
