using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using nfsecomum;
using plugins;
using proxy_sigep;
using Xunit;

// The SIGEP stand-in (stubs/sigep_nfseWS) on a free loopback port, shared by the tests below.
public class ServidorSigep
{
    public readonly string Url;

    public ServidorSigep()
    {
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        // Iniciar returns once listening has started, so tests can call the URL at once; requests
        // are served on a background thread.
        new sigep_nfseWS.Servidor(porta).Iniciar();
        Url = "http://127.0.0.1:" + porta + "/nfseWS";
    }
}

// The operations that call the nfseWS service, through IPluginSolucao as the integrator does.
public class OperacoesServidorTests : IClassFixture<ServidorSigep>
{
    const string PRESTADOR = "11222333000181";   // the example prestador of Configurador.xml
    static readonly XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
    /// <summary>
    /// Last RPS number handed out. It is static so it keeps rising across the instances xUnit
    /// creates for each test; the first test gets 101.
    /// </summary>
    static int ultimoRps = 100;

    readonly IPluginSolucao plugin = new plugin_sigep();
    readonly string url;

    public OperacoesServidorTests(ServidorSigep servidor)
    {
        url = servidor.Url;
    }

    /// <summary>
    /// Deserializes XML text into one of the plugin's request types, so requests are written as an
    /// integrator's XML would arrive. The root element and namespace must match the type, or
    /// Deserialize throws.
    /// </summary>
    static T Le<T>(string xml)
    {
        return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
    }

    static string NovoRps()
    {
        return Interlocked.Increment(ref ultimoRps).ToString();
    }

    static X509Certificate2 Certificado()
    {
        // Loads the PKCS#12 file beside the test binaries. It is passed only where a test wants
        // the request signed.
        return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "teste.pfx"), "1234");
    }

    static nfsetipos.BeltaroEnviarLoteRpsEnvio Lote(string rps, string cnpj = PRESTADOR)
    {
        // The Replace calls at the end fill the CNPJ and RPS placeholders. Replace is
        // case-sensitive, so element names containing Rps are left alone. The CNPJ fills the lot,
        // the prestador and ComplementoLote; the RPS fills both the RPS and ComplementoRps, so all
        // copies stay in step.
        return Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(@"<BeltaroEnviarLoteRpsEnvio xmlns='http://www.abrasf.org.br/nfse.xsd'>
  <EnviarLoteRpsEnvio><LoteRps>
    <NumeroLote>7</NumeroLote><CpfCnpj><Cnpj>CNPJ</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal><QuantidadeRps>1</QuantidadeRps>
    <ListaRps><Rps><InfDeclaracaoPrestacaoServico>
      <Rps><IdentificacaoRps><Numero>RPS</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>2026-12-14</DataEmissao><Status>1</Status></Rps>
      <Servico>
        <Valores><ValorServicos>1000</ValorServicos><ValorDeducoes>100</ValorDeducoes><ValorPis>6.5</ValorPis><ValorCofins>30</ValorCofins>
          <ValorInss>0</ValorInss><ValorIr>15</ValorIr><ValorCsll>10</ValorCsll><OutrasRetencoes>0</OutrasRetencoes><ValorIss>45</ValorIss>
          <Aliquota>5</Aliquota><DescontoIncondicionado>0</DescontoIncondicionado><DescontoCondicionado>0</DescontoCondicionado></Valores>
        <IssRetido>2</IssRetido><ItemListaServico>01.07</ItemListaServico><CodigoCnae>6201501</CodigoCnae><CodigoTributacaoMunicipio>0107</CodigoTributacaoMunicipio>
        <Discriminacao>Desenvolvimento de software</Discriminacao><CodigoMunicipio>4106902</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS>
      </Servico>
      <Prestador><CpfCnpj><Cnpj>CNPJ</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal></Prestador>
      <Tomador>
        <IdentificacaoTomador><CpfCnpj><Cpf>12345678909</Cpf></CpfCnpj><InscricaoMunicipal>998877</InscricaoMunicipal></IdentificacaoTomador>
        <RazaoSocial>Cliente de Teste</RazaoSocial>
        <Endereco><Endereco>Rua das Flores</Endereco><Numero>10</Numero><Bairro>Centro</Bairro><CodigoMunicipio>4106902</CodigoMunicipio><Uf>PR</Uf><Cep>80000000</Cep></Endereco>
        <Contato><Telefone>0413333444</Telefone><Email>cliente@teste.com.br</Email></Contato>
      </Tomador>
    </InfDeclaracaoPrestacaoServico></Rps></ListaRps>
  </LoteRps></EnviarLoteRpsEnvio>
  <Credenciais><Usuario>usuario</Usuario><Senha>senha</Senha></Credenciais>
  <ComplementoLote><DadosPrestador>
    <IdentificacaoPrestador><CpfCnpj><Cnpj>CNPJ</Cnpj></CpfCnpj></IdentificacaoPrestador><Endereco><CodigoMunicipio>4106902</CodigoMunicipio></Endereco>
  </DadosPrestador></ComplementoLote>
  <ComplementoRps>
    <IdentificacaoRps><Numero>RPS</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>
    <Complemento><Nome>CodigoNBS</Nome><Valor>115013000</Valor></Complemento>
    <Complemento><Nome>InscricaoEstadualTomador</Nome><Valor>9012345678</Valor></Complemento>
  </ComplementoRps>
</BeltaroEnviarLoteRpsEnvio>".Replace("CNPJ", cnpj).Replace("RPS", rps));
    }

    string Envia(nfsetipos.BeltaroEnviarLoteRpsEnvio lote, X509Certificate2 certificado = null)
    {
        string resposta = "";
        // With a null certificate the lot goes unsigned; the plugin writes its converted reply
        // into resposta.
        plugin.BeltaroEnviarLoteRps(lote, url, certificado, ref resposta);
        return resposta;
    }

    string ConsultaRps(string rps)
    {
        string resposta = "";
        // Looks up an RPS of series A and type 1 for the fixed prestador, unsigned.
        plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(
            "<BeltaroConsultarNfseRpsEnvio xmlns='http://www.abrasf.org.br/nfse.xsd'><ConsultarNfseRpsEnvio>" +
            "<IdentificacaoRps><Numero>" + rps + "</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
            "<Prestador><CpfCnpj><Cnpj>" + PRESTADOR + "</Cnpj></CpfCnpj></Prestador></ConsultarNfseRpsEnvio>" +
            "<Credenciais><Usuario>usuario</Usuario><Senha>senha</Senha></Credenciais></BeltaroConsultarNfseRpsEnvio>"),
            url, null, ref resposta);
        return resposta;
    }

    string ConsultaLote(string protocolo)
    {
        string resposta = "";
        // The protocol is passed exactly as the send reply gave it.
        plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(
            "<BeltaroConsultarLoteRpsEnvio xmlns='http://www.abrasf.org.br/nfse.xsd'><ConsultarLoteRpsEnvio>" +
            "<Prestador><CpfCnpj><Cnpj>" + PRESTADOR + "</Cnpj></CpfCnpj></Prestador><Protocolo>" + protocolo + "</Protocolo>" +
            "</ConsultarLoteRpsEnvio><Credenciais><Usuario>usuario</Usuario><Senha>senha</Senha></Credenciais></BeltaroConsultarLoteRpsEnvio>"),
            url, null, ref resposta);
        return resposta;
    }

    string Cancela(string numero)
    {
        string resposta = "";
        // The only helper that always signs, using the test certificate. numero goes in as given,
        // so callers decide on the NFSE prefix and zero padding.
        plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(
            "<BeltaroCancelarNfseEnvio xmlns='http://www.abrasf.org.br/nfse.xsd'><CancelarNfseEnvio><Pedido><InfPedidoCancelamento><IdentificacaoNfse>" +
            "<Numero>" + numero + "</Numero><CpfCnpj><Cnpj>" + PRESTADOR + "</Cnpj></CpfCnpj><CodigoMunicipio>4106902</CodigoMunicipio>" +
            "</IdentificacaoNfse></InfPedidoCancelamento></Pedido></CancelarNfseEnvio>" +
            "<Credenciais><Usuario>usuario</Usuario><Senha>senha</Senha></Credenciais></BeltaroCancelarNfseEnvio>"),
            url, Certificado(), ref resposta);
        return resposta;
    }

    static string Valor(string xml, string elemento)
    {
        // Returns the value of the first element with that local name in the ABRASF namespace
        // anywhere in the document; First throws if there is none.
        return XDocument.Parse(xml).Descendants(ns + elemento).First().Value;
    }

    static string[] Codigos(string xml)
    {
        // Collects every Codigo under MensagemRetorno in document order, so one assertion can
        // compare the whole list.
        return XDocument.Parse(xml).Descendants(ns + "MensagemRetorno").Select(m => m.Element(ns + "Codigo").Value).ToArray();
    }

    [Fact]
    public void EnviarLoteRps_assinado_emite_a_nota_e_devolve_o_protocolo()
    {
        string rps = NovoRps();
        string resposta = Envia(Lote(rps), Certificado());

        XElement raiz = XDocument.Parse(resposta).Root;
        Assert.Equal(ns + "EnviarLoteRpsResposta", raiz.Name);
        Assert.NotEqual("", raiz.Element(ns + "NumeroLote").Value);
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), raiz.Element(ns + "DataRecebimento").Value);
        // The expected protocol is the RPS number, series and type: RPS 101 gives 101.A.1.
        Assert.Equal(rps + ".A.1", raiz.Element(ns + "Protocolo").Value);
    }

    [Fact]
    public void ConsultarNfseRps_converte_a_nota_emitida()
    {
        string rps = NovoRps();
        string numero = Valor(Envia(Lote(rps)), "NumeroLote");

        XElement inf = XDocument.Parse(ConsultaRps(rps)).Descendants(ns + "InfNfse").Single();
        Assert.Equal(numero, inf.Element(ns + "Numero").Value);
        Assert.Equal(9, inf.Element(ns + "CodigoVerificacao").Value.Length);
        Assert.Equal(900m, (decimal)inf.Element(ns + "ValoresNfse").Element(ns + "BaseCalculo"));
        Assert.Equal(45m, (decimal)inf.Element(ns + "ValoresNfse").Element(ns + "ValorIss"));
        Assert.Equal(938.5m, (decimal)inf.Element(ns + "ValoresNfse").Element(ns + "ValorLiquidoNfse"));
        Assert.Equal("PR", inf.Element(ns + "OrgaoGerador").Element(ns + "Uf").Value);
        XElement valores = inf.Descendants(ns + "Valores").Single();
        Assert.Equal(6.5m, (decimal)valores.Element(ns + "ValorPis"));
        Assert.Equal(15m, (decimal)valores.Element(ns + "ValorIr"));
        Assert.Equal(5m, (decimal)valores.Element(ns + "Aliquota"));
        Assert.Equal("6201501", inf.Descendants(ns + "CodigoCnae").Single().Value);
        Assert.Equal("R1", inf.Descendants(ns + "Serie").Single().Value);   // no Serie is sent on issue
    }

    [Fact]
    public void ConsultarNfseRps_de_nota_com_iss_retido_traz_IssRetido_1()
    {
        string rps = NovoRps();
        nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Lote(rps);
        nfsetipos.tcDadosServico servico = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
        // IssRetido 1 replaces the template's 2, and the converted reply must carry 1 back.
        servico.IssRetido = 1;
        servico.Valores.ValorIss = 250;   // above the sbyte range
        Envia(lote);

        Assert.Equal("1", Valor(ConsultaRps(rps), "IssRetido"));
    }

    [Fact]
    public void ConsultarNfseRps_de_tomador_sem_identificacao_nem_cep()
    {
        string rps = NovoRps();
        nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Lote(rps);
        nfsetipos.tcDadosTomador tomador = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador;
        // Removing the whole identification and the CEP checks that the conversion leaves those
        // elements out instead of failing.
        tomador.IdentificacaoTomador = null;
        tomador.Endereco.Cep = null;
        Envia(lote);

        XElement convertido = XDocument.Parse(ConsultaRps(rps)).Descendants(ns + "Tomador").Single();
        Assert.Equal("Cliente de Teste", convertido.Element(ns + "RazaoSocial").Value);
        Assert.Null(convertido.Element(ns + "IdentificacaoTomador"));
        Assert.Null(convertido.Element(ns + "Endereco").Element(ns + "Cep"));
    }

    [Fact]
    public void ConsultarLoteRps_do_protocolo_enviado_traz_situacao_4_e_a_lista_de_notas()
    {
        string protocolo = Valor(Envia(Lote(NovoRps())), "Protocolo");

        XElement raiz = XDocument.Parse(ConsultaLote(protocolo)).Root;
        Assert.Equal(ns + "ConsultarLoteRpsResposta", raiz.Name);
        // A lot of one RPS that was issued is expected to report Situacao 4 with exactly one
        // CompNfse.
        Assert.Equal("4", raiz.Element(ns + "Situacao").Value);
        Assert.Single(raiz.Element(ns + "ListaNfse").Elements(ns + "CompNfse"));
    }

    [Fact]
    public void CancelarNfse_confirma_o_cancelamento_da_nota()
    {
        string numero = Valor(Envia(Lote(NovoRps())), "NumeroLote");

        XElement ret = XDocument.Parse(Cancela("NFSE" + numero.PadLeft(6, '0'))).Descendants(ns + "RetCancelamento").Single();
        Assert.Equal(numero, ret.Descendants(ns + "IdentificacaoNfse").Single().Element(ns + "Numero").Value);
        Assert.Equal(DateTime.Now.Date, ((DateTime)ret.Descendants(ns + "DataHora").Single()).Date);
    }

    [Fact]
    public void Recusas_do_servico_viram_ListaMensagemRetorno()
    {
        // A prestador without a key in the settings sends an empty chavePrivada.
        string semChave = Envia(Lote(NovoRps(), "99888777000166"));
        // The refusal still arrives under the operation's own response root, with the service's
        // code as the only message.
        Assert.Equal(ns + "EnviarLoteRpsResposta", XDocument.Parse(semChave).Root.Name);
        Assert.Equal(new[] { "E01" }, Codigos(semChave));

        // The same RPS twice: the second is refused.
        string rps = NovoRps();
        Envia(Lote(rps));
        // The second send of the same RPS for the same prestador is refused.
        Assert.Equal(new[] { "E10" }, Codigos(Envia(Lote(rps))));

        // A protocol no lot gave: Situacao 3 ahead of the messages.
        XElement lote = XDocument.Parse(ConsultaLote("999999.A.1")).Root;
        Assert.Equal("3", lote.Element(ns + "Situacao").Value);
        // The root is serialized back to text because Codigos parses a string.
        Assert.Equal(new[] { "E20" }, Codigos(lote.ToString()));

        // Cancelling a number that was never issued, then one already cancelled.
        Assert.Equal(new[] { "E30" }, Codigos(Cancela("NFSE999999")));
        string numero = Valor(Envia(Lote(NovoRps())), "NumeroLote");
        // The first cancellation succeeds and marks the note, so the repeat gets E31.
        Cancela("NFSE" + numero);
        Assert.Equal(new[] { "E31" }, Codigos(Cancela("NFSE" + numero)));
    }

    [Fact]
    public void Complementos_do_configurador_e_do_rps_vao_no_envio()
    {
        string rps = NovoRps();
        Envia(Lote(rps));

        // What the service holds for that RPS, read straight through the nfseWS client.
        string cru = new nfseWS { Url = url }.consultarNfseRps(
            "<ConsultarNfseRpsEnvio xmlns='http://www.abrasf.org.br/nfse.xsd'>" +
            "<credenciais><usuario>usuario</usuario><senha>senha</senha><chavePrivada>chave</chavePrivada></credenciais>" +
            "<IdentificacaoRps><Numero>" + rps + "</Numero></IdentificacaoRps>" +
            "<Prestador><CpfCnpj><Cnpj>" + PRESTADOR + "</Cnpj></CpfCnpj></Prestador></ConsultarNfseRpsEnvio>");

        Assert.Equal("006201501", Valor(cru, "CodigoCnae"));          // QuantidadeZerosEsquerda 2
        // These come from the ComplementoRps entries, named CodigoNBS and InscricaoEstadualTomador
        // in the lot.
        Assert.Equal("115013000", Valor(cru, "CodigoNbs"));
        Assert.Equal("9012345678", Valor(cru, "InscricaoEstadual"));
    }
}
