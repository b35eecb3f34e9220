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
        string versao = "";
        plugin.Versao(ref versao);
        Assert.Equal("10", versao);
    }

    [Fact]
    public void RetornaURLs_da_producao_e_nenhuma_homologacao()
    {
        string producao = "", homologacao = "";
        plugin.RetornaURLs(ref producao, ref homologacao);
        Assert.Equal("http://MUNICIPIO.sigep.com.br/integracao/services/nfseWS?wsdl", producao);
        Assert.Equal("não possui", homologacao);
    }

    [Fact]
    public void EnviarLoteRpsSincrono_responde_operacao_nao_implementada()
    {
        string resposta = "";
        plugin.BeltaroEnviarLoteRpsSincrono(null, "http://127.0.0.1:1/", null, 3, 1, ref resposta);
        Assert.Contains("<operacaoResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", resposta);
        Assert.Contains("EnviarLoteRpsSincrono", resposta);
    }

    [Fact]
    public void ConsultarNfse_responde_operacao_nao_implementada()
    {
        string resposta = "";
        plugin.BeltaroConsultarNfse(null, "http://127.0.0.1:1/", null, ref resposta);
        Assert.Contains("<MensagemRetorno><Codigo>", resposta);
        Assert.Contains("ConsultarNfseFaixa", resposta);
    }
}
