/*
 * Request shapes the integrator reads from its input. Each Beltaro root wraps one standard ABRASF
 * request plus integrator data: Credenciais and, for lot sending, a ComplementoLote with the
 * prestador's identification and address, and per-RPS ComplementoRps name/value lists. The inner
 * ABRASF requests carry only XmlType, so here they appear as child elements named after the fields
 * that hold them.
 */
namespace nfsetipos
{
    using System;
    using System.Xml.Serialization;

    static class Abrasf
    {
        public const string NS = "http://www.abrasf.org.br/nfse.xsd";
    }

    #region Envelopes do integrador

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class BeltaroEnviarLoteRpsEnvio
    {
        /// <summary>
        /// The element name comes from this field, so the file needs &lt;EnviarLoteRpsEnvio&gt;
        /// directly under the root, in the ABRASF namespace.
        /// </summary>
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public tcCredenciais Credenciais;
        public tcComplementoLote ComplementoLote;
        /// <summary>
        /// There is no array wrapper: each &lt;ComplementoRps&gt; sits directly under the root. Two
        /// of them give an array of length 2, and none gives null.
        /// </summary>
        [XmlElement("ComplementoRps")]
        public tcComplementoRps[] ComplementoRps;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class BeltaroConsultarLoteRpsEnvio
    {
        /// <summary>
        /// This is an int with no Specified flag, so a missing &lt;Ambiente&gt; reads as 0.
        /// </summary>
        public int Ambiente;
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
        public tcCredenciais Credenciais;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class BeltaroConsultarNfseRpsEnvio
    {
        public int Ambiente;
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
        public tcCredenciais Credenciais;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class BeltaroConsultarNfseEnvio
    {
        /// <summary>
        /// This is the only envelope here without Credenciais.
        /// </summary>
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
        public tcCredenciais Credenciais;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcCredenciais
    {
        public string Usuario;
        public string Senha;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcComplementoRps
    {
        /// <summary>
        /// Names the RPS these Complemento entries apply to, by Numero, Serie and Tipo.
        /// </summary>
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement("Complemento")]
        public tcComplemento[] Complemento;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcComplemento
    {
        public string Nome;
        public string Valor;
    }

    #endregion

    #region Pedidos ABRASF

    [XmlType(Namespace = Abrasf.NS)]
    public class EnviarLoteRpsEnvio
    {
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
        /// Read as &lt;ListaRps&gt;&lt;Rps&gt;…&lt;/Rps&gt;&lt;/ListaRps&gt;. Unlike the nfse_sigep
        /// lot, this type has no versao attribute.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = Abrasf.NS)]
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

    [XmlType(Namespace = Abrasf.NS)]
    public class CancelarNfseEnvio
    {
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
        /// <summary>
        /// This is read as an sbyte, so the value must be an integer from -128 to 127. When the
        /// element is missing, CodigoCancelamentoSpecified stays false and the value stays 0.
        /// </summary>
        public sbyte CodigoCancelamento;
        [XmlIgnore] public bool CodigoCancelamentoSpecified;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// This is always written and reads as 0 when absent, because it has no Specified flag.
        /// </summary>
        public int CodigoMunicipio;
    }

    #endregion
}
