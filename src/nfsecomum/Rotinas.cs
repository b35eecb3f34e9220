/*
 * Builds a fixed reply with one MensagemRetorno, code E999, under an operacaoResposta root in the
 * ABRASF namespace. It uses the same ListaMensagemRetorno/MensagemRetorno layout as the response
 * types.
 */
namespace nfsecomum
{
    public static class Rotinas
    {
        /// <summary>
        /// The standard reply for an operation the plug-in does not offer.
        /// </summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            // The operation name is inserted as given, so "X" yields "Operação X não implementada
            // para este município".
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                   "<operacaoResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                     "<ListaMensagemRetorno><MensagemRetorno>" +
                       "<Codigo>E999</Codigo>" +
                       "<Mensagem>Operação " + operacao + " não implementada para este município</Mensagem>" +
                       "<Correcao>Utilize uma operação disponível no webservice do município</Correcao>" +
                     "</MensagemRetorno></ListaMensagemRetorno>" +
                   "</operacaoResposta>";
        }
    }
}
