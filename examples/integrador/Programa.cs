// Example host: does the integrator's part and no more. It creates plugins.plugin_sigep, calls it
// only through IPluginSolucao, and prints what comes back.
// Use: mono integrador.exe OPERACAO [URL [PEDIDO.xml [CERTIFICADO.pfx SENHA]]]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;

static class Programa
{
    static int Main(string[] args)
    {
        // No operation name means there is nothing to dispatch, so the usage line goes to standard
        // error and the exit code is 1 before any plug-in is created.
        if (args.Length == 0)
        {
            Console.Error.WriteLine("uso: integrador.exe OPERACAO [URL [PEDIDO.xml [CERTIFICADO.pfx SENHA]]]");
            return 1;
        }
        IPluginSolucao plugin = new plugin_sigep();
        string url = args.Length > 1 ? args[1] : null;
        // The certificate is opened only when both the .pfx path (args[3]) and its password
        // (args[4]) are present. With exactly four arguments it stays null, and the operation gets
        // no certificate.
        X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
        string resposta = "";
        switch (args[0])
        {
            case "Versao":
                plugin.Versao(ref resposta);
                break;
            case "RetornaURLs":
                string homologacao = "";
                plugin.RetornaURLs(ref resposta, ref homologacao);
                // The two ref strings are joined into one two-line reply, such as "producao: A"
                // followed by "homologacao: B".
                resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
                break;
            case "BeltaroEnviarLoteRps":
                plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args), url, certificado, ref resposta);
                break;
            case "BeltaroEnviarLoteRpsSincrono":
                // The host fixes tentativas at 1 and intervalo at 0 for this call.
                plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args), url, certificado, 1, 0, ref resposta);
                break;
            case "BeltaroConsultarLoteRps":
                plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args), url, certificado, ref resposta);
                break;
            case "BeltaroConsultarNfseRps":
                plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args), url, certificado, ref resposta);
                break;
            case "BeltaroConsultarNfse":
                plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args), url, certificado, ref resposta);
                break;
            case "BeltaroCancelarNfse":
                plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args), url, certificado, ref resposta);
                break;
            default:
                // Nothing is written to standard output on this path, only the error line, and the
                // exit code is 1.
                Console.Error.WriteLine("operação desconhecida: " + args[0]);
                return 1;
        }
        Console.WriteLine(resposta);
        return 0;
    }

    /// <summary>
    /// The request file, read into the operation's envelope; null when none is given.
    /// </summary>
    static T Le<T>(string[] args) where T : class
    {
        // With fewer than three arguments the operation receives a null envelope. Otherwise the
        // file's root must be T's element in the ABRASF namespace, or Deserialize throws
        // InvalidOperationException. The using block closes the file in either case.
        if (args.Length < 3) return null;
        using (Stream arquivo = File.OpenRead(args[2]))
            return (T)new XmlSerializer(typeof(T)).Deserialize(arquivo);
    }
}
