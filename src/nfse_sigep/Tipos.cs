/*
 * Building blocks shared by the SIGEP request and reply types: CPF/CNPJ, RPS, prestador and
 * tomador identification, the declared service and its values, addresses and contacts. They follow
 * the nfsetipos shapes in outline, but several codes are strings here (Tipo, Status, CodigoCnae,
 * ExigibilidadeISS), and the address splits TipoLogradouro from Logradouro. Optional numbers use a
 * Specified flag that must be true for the element to be written.
 */
namespace nfse_sigep
{
    using System;
    using System.Xml.Serialization;

    [XmlType(Namespace = Abrasf.NS, IncludeInSchema = false)]
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcCpfCnpj
    {
        /// <summary>
        /// ItemElementName, not the value, decides whether Item is written as &lt;Cpf&gt; or
        /// &lt;Cnpj&gt;. That enum defaults to Cnpj, its first member, so a CPF stored without
        /// setting ItemElementName to Cpf goes out under &lt;Cnpj&gt;.
        /// </summary>
        [XmlElement("Cpf", typeof(string)), XmlElement("Cnpj", typeof(string)), XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public string Tipo;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataType date writes only the yyyy-MM-dd part, and any time of day is dropped.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public string Status;
        public tcIdentificacaoRps RpsSubstituido;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public string ItemListaServico;
        public string CodigoCnae;
        /// <summary>
        /// The Specified pattern applies to this string field too: CodigoCnae is written only when
        /// this flag is true, even if the string is set.
        /// </summary>
        [XmlIgnore] public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string CodigoNbs;
        public string Discriminacao;
        /// <summary>
        /// This is an int with no flag, so it is always written, as 0 when unset.
        /// </summary>
        public int CodigoMunicipio;
        public string ExigibilidadeISS;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// This is the only value in this type that is always written. Every other value needs its
        /// Specified flag set to true; for example, Aliquota = 2 with AliquotaSpecified false
        /// produces no Aliquota element.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore] public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore] public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore] public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal ValorIssRetido;
        [XmlIgnore] public bool ValorIssRetidoSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore] public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public string InscricaoEstadual;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcEndereco
    {
        public string TipoLogradouro;
        public string Logradouro;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// CodigoMunicipio is written only when this is true, unlike
        /// tcDadosServico.CodigoMunicipio, which is always written.
        /// </summary>
        [XmlIgnore] public bool CodigoMunicipioSpecified;
        public string Uf;
        public string Cep;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcContato
    {
        public string TipoTelefone;
        public string Ddd;
        public string Telefone;
        public string Email;
    }
}
