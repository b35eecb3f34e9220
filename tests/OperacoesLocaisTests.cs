/*
 * Tests plugin_sigep's operations that answer without calling the nfseWS service: the version and
 * URL reports and the two operations it does not offer, all through the interface. One test
 * instead calls the reply conversion for lot queries directly on the class.
 */
using System.Linq;
using nfsecomum;
using plugins;
using Xunit;

// The operations that need no server, called through IPluginSolucao as the integrator does.
public class OperacoesLocaisTests
{
    readonly IPluginSolucao plugin = new plugin_sigep();

    [Fact]
    public void Versao_informa_10()
    {
        // Versao and RetornaURLs fill ref strings, so each test starts them empty and checks what
        // the plugin wrote.
        string versao = "";
        plugin.Versao(ref versao);
        Assert.Equal("10", versao);
    }

    [Fact]
    public void RetornaURLs_da_producao_e_nenhuma_homologacao()
    {
        string producao = "", homologacao = "";
        plugin.RetornaURLs(ref producao, ref homologacao);
        // The production address is compared with MUNICIPIO in its host, exactly as the plugin
        // returns it; homologation is reported by the text não possui instead of a URL.
        Assert.Equal("http://MUNICIPIO.sigep.com.br/integracao/services/nfseWS?wsdl", producao);
        Assert.Equal("não possui", homologacao);
    }

    [Fact]
    public void EnviarLoteRpsSincrono_responde_operacao_nao_implementada()
    {
        string resposta = "";
        // The lot and certificate are null and the URL points at loopback port 1. Only the reply's
        // shape is checked: an operacaoResposta in the ABRASF namespace that names the operation.
        plugin.BeltaroEnviarLoteRpsSincrono(null, "http://127.0.0.1:1/", null, 3, 1, ref resposta);
        Assert.Contains("<operacaoResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", resposta);
        Assert.Contains("EnviarLoteRpsSincrono", resposta);
    }

    [Fact]
    public void ConsultarNfse_responde_operacao_nao_implementada()
    {
        string resposta = "";
        plugin.BeltaroConsultarNfse(null, "http://127.0.0.1:1/", null, ref resposta);
        // The refusal for ConsultarNfse is a MensagemRetorno that names ConsultarNfseFaixa.
        Assert.Contains("<MensagemRetorno><Codigo>", resposta);
        Assert.Contains("ConsultarNfseFaixa", resposta);
    }

    [Fact]
    public void ConverteConsultarLoteRpsResposta_le_as_mensagens_do_xml_em_qualquer_ordem()
    {
        // The parsed object carries an empty message array, so the codes and texts asserted below
        // can only come from the xml text.
        nfse_sigep.ConsultarLoteRpsResposta orig = new nfse_sigep.ConsultarLoteRpsResposta { Item = new nfse_sigep.tcMensagemRetorno[0] };
        // The first message has Mensagem before Codigo; the second has no Mensagem at all.
        string xml = "<ConsultarLoteRpsResposta xmlns='http://www.abrasf.org.br/nfse.xsd'><ListaMensagemRetorno>" +
                     "<MensagemRetorno><Mensagem>Lote em processamento</Mensagem><Codigo>E178</Codigo></MensagemRetorno>" +
                     "<MensagemRetorno><Codigo>E20</Codigo></MensagemRetorno>" +
                     "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";

        nfsetipos.ConsultarLoteRpsResposta resposta = new plugin_sigep().ConverteConsultarLoteRpsResposta(orig, xml);

        // Expected results: Situacao 2, both codes in document order, a default text for the
        // message lacking Mensagem, and a fixed Correcao text.
        Assert.Equal(2, resposta.Situacao);
        nfsetipos.tcMensagemRetorno[] mensagens = ((nfsetipos.ListaMensagemRetorno)resposta.Item).MensagemRetorno;
        Assert.Equal(new[] { "E178", "E20" }, mensagens.Select(m => m.Codigo));
        Assert.Equal(new[] { "Lote em processamento", "Não foi retornada Mensagem de retorno!" }, mensagens.Select(m => m.Mensagem));
        Assert.Equal("Verficar mensagem de retorno!", mensagens[0].Correcao);
    }
}
