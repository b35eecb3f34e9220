/*
 * Types that XmlSerializer fills from SIGEP replies. Each root reply holds either its result or a
 * list of messages in one object field, chosen by which element appears, so a reader tests the
 * runtime type of Item before casting. EnviarLoteRpsResposta instead keeps a list of items tagged
 * by element name. Optional numbers follow the Specified pattern: a false flag means the element
 * was absent, not that the value is zero.
 */
namespace nfse_sigep
{
    using System;
    using System.Xml.Serialization;

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Items and ItemsElementName are parallel arrays. For
        /// &lt;NumeroLote&gt;5&lt;/NumeroLote&gt;&lt;Protocolo&gt;P&lt;/Protocolo&gt; they hold
        /// ["5", "P"] and [NumeroLote, Protocolo]. Only the name array tells the two strings apart.
        /// </summary>
        [XmlElement("NumeroLote", typeof(string)), XmlElement("DataRecebimento", typeof(DateTime)),
         XmlElement("Protocolo", typeof(string)), XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno)),
         XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    /// <summary>
    /// The member names must match the element names in the XmlElement list above, because
    /// XmlSerializer maps between them by name.
    /// </summary>
    [XmlType(Namespace = Abrasf.NS, IncludeInSchema = false)]
    public enum ItemsChoiceType3 { NumeroLote, DataRecebimento, Protocolo, ListaMensagemRetorno }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// This is read into an sbyte, so a Situacao outside -128..127 makes deserialization fail.
        /// </summary>
        public sbyte Situacao;
        /// <summary>
        /// Holds a ConsultarLoteRpsRespostaListaNfse or a ListaMensagemRetornoLote, depending on
        /// which element appears, and null if neither does. A plain ListaMensagemRetorno has no
        /// mapping here.
        /// </summary>
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse)),
         XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class ListaMensagemRetornoLote
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcMensagemRetornoLote
    {
        /// <summary>
        /// Ties each lot message to the RPS it concerns, which tcMensagemRetorno below does not do.
        /// </summary>
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class ConsultarNfseRpsResposta
    {
        [XmlElement("CompNfse", typeof(tcCompNfse)), XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class ConsultarNfseFaixaResposta
    {
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse)), XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = Abrasf.NS), XmlRoot(Namespace = Abrasf.NS)]
    public class CancelarNfseResposta
    {
        [XmlElement("RetCancelamento", typeof(RetCancelamento)), XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class RetCancelamento
    {
        [XmlElement("NfseCancelamento")]
        public tcCancelamentoNfse[] NfseCancelamento;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        public DateTime DataHora;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcInfNfse
    {
        public string Numero;
        public string CodigoVerificacao;
        /// <summary>
        /// No DataType is given, so this is read as an xs:dateTime value with a time part.
        /// </summary>
        public DateTime DataEmissao;
        public tcValoresNfse ValoresNfse;
        public decimal ValorCredito;
        /// <summary>
        /// False when the reply has no ValorCredito element, in which case ValorCredito stays 0.
        /// </summary>
        [XmlIgnore] public bool ValorCreditoSpecified;
        public tcEndereco EnderecoPrestadorServico;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcValoresNfse
    {
        public decimal BaseCalculo;
        [XmlIgnore] public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        /// <summary>
        /// Unlike the three values above, this has no Specified flag, so it is always written and
        /// reads as 0 when missing.
        /// </summary>
        public decimal ValorLiquidoNfse;
    }
}
