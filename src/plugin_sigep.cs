/*
 * Adapts requests and replies between the generic nfsetipos model and the nfse_sigep schema of one
 * NFS-e web service, behind the IPluginSolucao entry points. Each working entry point converts its
 * input with a Converte method, serializes it with XmlSerializer, signs one element when a
 * certificate is given, and calls the nfseWS proxy. The reply is then either reshaped as text, or
 * deserialized, converted back to nfsetipos types and serialized into the ref resposta string. A
 * lot is sent as a single RPS, and the lot query rebuilds that RPS from the protocol. Every
 * network call first sets process-wide ServicePointManager options.
 */
namespace plugins
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using nfsecomum;
    using proxy_sigep;
    using nfse_sigep;
    using Funcoes;

    public class plugin_sigep : IPluginSolucao
    {
        /// <summary>
        /// VERSAONOVA is the value Versao hands back to the caller. VERSAO is only written into the
        /// log line that opens each entry point, so changing it affects nothing but the log.
        /// </summary>
        const string VERSAONOVA = "10";
        const string VERSAO     = "v10 04/02/2026";
        const string NAMESPACE  = "http://www.abrasf.org.br/nfse.xsd";
        const string CABECALHO  = "<cabecalho versao=\"1.00\"><versaoDados>1.00</versaoDados></cabecalho>";

        /// <summary>
        /// Set only by ConverteEnviarLoteRpsResposta when a reply carries a Protocolo item.
        /// BeltaroEnviarLoteRps declares a local variable with the same name, so the protocol it
        /// builds is never stored in this field.
        /// </summary>
        string protocolo;

        #region Implementacao de IPluginSolucao

        /// <summary>
        /// Reports VERSAONOVA through the ref parameter. The longer VERSAO text stays in the logs.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Hands back a production address whose host still holds the literal word MUNICIPIO. For
        /// homologation it hands back a plain text instead of an address, so a caller gets no
        /// second endpoint from here.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://MUNICIPIO.sigep.com.br/integracao/services/nfseWS?wsdl";
            homologacao = "não possui";
        }

        /// <summary>
        /// Installed as the process-wide ServerCertificateValidationCallback before each call
        /// below. It logs the certificate's name and accepts the server only when the TLS stack
        /// reported no policy error, so any reported error, such as a name mismatch or a broken
        /// chain, makes the connection fail. The callback adds logging, not leniency.
        /// </summary>
        static bool ValidaCertificado(object sender,
                                      System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                                      System.Security.Cryptography.X509Certificates.X509Chain chain,
                                      System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends only the first RPS of the lot through the service's gerarNfse operation and turns
        /// the reply into EnviarLoteRpsResposta text. The steps run in this order: convert,
        /// serialize, parse and optionally sign, send, rename the reply root, then read the reply
        /// by element name. Failures in conversion, serialization, signing or the network call
        /// escape to the caller. Only the reply handling inside the try block is turned into an E99
        /// message.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigep BeltaroEnviarLoteRps "+VERSAO);
            // Any further RPS in the lot is neither sent nor reported in the reply built below.
            GerarNfseEnvio envioConv = this.ConverteGerarNfseEnvio(envio.EnviarLoteRpsEnvio, envio);

            //gerar o xml do envio
            Stream stream = new MemoryStream(500 * 1024);
            // The serializer writes into a memory stream, which must be rewound before it is read
            // back. The 500 KB given to MemoryStream is only its starting capacity, and the stream
            // grows past it. The byte array is sized from Length, so the whole document is copied
            // into the string.
            XmlSerializer serial = new XmlSerializer(typeof(GerarNfseEnvio));
            serial.Serialize(stream, envioConv);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string st = System.Text.Encoding.UTF8.GetString(bytes);
            // Only the order of the xsd and xsi declarations on the root changes. The match is on
            // the exact opening tag the serializer produced, so output that differs in any
            // character passes through unchanged and is sent with the serializer's own order.
            st = st.Replace("<GerarNfseEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">",
                            "<GerarNfseEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // OcultaCredenciais masks the senha and chavePrivada values in the logged copy only.
            // st itself keeps the real values for sending.
            Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(st));

            //assinar xml
            XmlDocument doc = new XmlDocument();
            // The text is parsed even without a certificate, so ill-formed XML fails here before
            // any network call. AssinaXML receives the document by ref together with the name of
            // the element to sign, InfDeclaracaoPrestacaoServico. Its two null arguments are
            // passed as they stand.
            doc.LoadXml(st);
            if (certificado!=null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
                AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", null, null, ref doc);
            }
            // st is rebuilt from the document whether or not it was signed. The request sent is
            // therefore XmlDocument's serialization, not the serializer's original text.
            st = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + OcultaCredenciais(st));


            //enviar pela rede
			nfseWS servico = new nfseWS();
            servico.Url = url;
            // These three settings are static and apply to every later HTTP request in the
            // process, not just to this proxy, which is why each entry point sets them again
            // before its own call. Expect100Continue false sends the body without waiting for a
            // 100 response. The protocol mask permits TLS 1.2, 1.1 and 1.0.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            if (url.StartsWith("https")) servico.ClientCertificates.Add(certificado);
            // gerarNfse takes the request as one string and returns the reply as a string. The
            // reply is logged raw, before any renaming.
            string retorno = servico.gerarNfse(st);
            Log.WriteLine("RESPOSTA\r\n" + retorno);

            // The reply root is renamed from EnviarLoteRpsSincronoResposta to
            // EnviarLoteRpsResposta, and its ns2 declaration is dropped, only when the opening tag
            // matches this exact text. The closing tag is replaced on its own. A differently
            // written opening tag is therefore left unrenamed, its closing tag no longer matches,
            // and LoadXml below throws into the E99 branch.
            retorno = retorno.Replace("<EnviarLoteRpsSincronoResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\" xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\">",
                                "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            retorno = retorno.Replace("</EnviarLoteRpsSincronoResposta>",
                                "</EnviarLoteRpsResposta>");


            try
            {
                // doc is reused. LoadXml discards the signed request, and from here on the
                // document holds only the reply.
                doc.LoadXml(retorno);

                //verificar se RESPOSTA
                System.Xml.XmlNodeList listadenroslote = doc.GetElementsByTagName("Numero", "*");
                System.Xml.XmlNodeList listadecomp = doc.GetElementsByTagName("CompNfse", "*");
                System.Xml.XmlNodeList listadedata = doc.GetElementsByTagName("DataEmissao", "*");

                //verificar se RESPOSTA DE MENSAGEM
                System.Xml.XmlNodeList listademsgreturn = doc.GetElementsByTagName("MensagemRetorno", "*");

                // A CompNfse anywhere in the reply counts as success and wins over any
                // MensagemRetorno also present. If the reply has no Numero or no DataEmissao, the
                // [0] lookup yields null, reading its InnerText throws, and the catch block
                // reports E99.
                if (listadecomp != null && listadecomp.Count > 0 )
                {
                    // The protocol is built from the first RPS of the lot only, as
                    // "Numero.Serie.Tipo": Numero 123, Serie "A" and Tipo 1 give "123.A.1".
                    // BeltaroConsultarLoteRps splits it on '.' to look the invoice up again, so
                    // both places must keep the same format.
                    string protocolo = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;

                    // The reply is built as text rather than through a serializer. Element order,
                    // namespace declarations and the UTF-8 declaration are therefore exactly as
                    // written here, and the element values go in as raw InnerText.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                               "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                 "<NumeroLote>" + listadenroslote[0].InnerText + "</NumeroLote>" +
                                 "<DataRecebimento>" + listadedata[0].InnerText + "</DataRecebimento>" +
                                 "<Protocolo>" + protocolo + "</Protocolo>" +
                               "</EnviarLoteRpsResposta>";


                }
                else
                {
                    // Each MensagemRetorno is rebuilt by ConverteListaMensagemRetorno, with
                    // escaped text and defaults for empty fields, and then wrapped. When neither
                    // branch matches, resposta is not assigned and the caller gets back the value
                    // it passed in.
                    if (listademsgreturn != null && listademsgreturn.Count > 0)
                    {
                        string ListaMensagemRetorno = "";
                        ConverteListaMensagemRetorno(listademsgreturn, out ListaMensagemRetorno);
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                    "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                        "<ListaMensagemRetorno>"+ ListaMensagemRetorno + "</ListaMensagemRetorno>" +
                                    "</EnviarLoteRpsResposta>";
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace. The E99 reply puts
                // that message into Correcao as raw text and, unlike the two replies above, has no
                // XML declaration.
                Log.WriteLine("ERRO: " + ex.Message);
                resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<ListaMensagemRetorno><MensagemRetorno>" +
                               "<Codigo>E99</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>"+ ex.Message +"</Correcao>"+
                               "</MensagemRetorno></ListaMensagemRetorno>" +
                               "</EnviarLoteRpsResposta>";

            }


        }

        /// <summary>
        /// Makes no network call. resposta is set to whatever
        /// nfsecomum.Rotinas.OperacaoNaoImplementada returns for the operation name
        /// EnviarLoteRpsSincrono.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_sigep BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }


        #region BeltaroConsultarLoteRps

        /// <summary>
        /// The service is queried per RPS, not per lot. The protocol is turned back into an RPS
        /// identification and BeltaroConsultarNfseRps is called. Its converted reply is then
        /// renamed to a lot-query reply by string replacement.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigep BeltaroConsultarLoteRps " + VERSAO);

            // A generic RPS query is assembled so that BeltaroConsultarNfseRps can run unchanged.
            // Ambiente, the prestador and the credentials are copied from the lot query, and the
            // RPS identification comes from the protocol.
            nfsetipos.BeltaroConsultarNfseRpsEnvio consultarNfse = new nfsetipos.BeltaroConsultarNfseRpsEnvio();
            consultarNfse.Ambiente = envio.Ambiente;
            consultarNfse.ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio();
            consultarNfse.ConsultarNfseRpsEnvio.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();

            // The protocol is the "Numero.Serie.Tipo" string built by BeltaroEnviarLoteRps, so
            // "123.A.1" becomes Numero 123, Serie A and Tipo 1. A protocol without a dot throws on
            // protocolo[1]. A series that itself contains a dot shifts the parts. A non-numeric
            // third part makes SByte.Parse throw.
            string[] protocolo = envio.ConsultarLoteRpsEnvio.Protocolo.Split('.');
            consultarNfse.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = protocolo[0];
            consultarNfse.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = protocolo[1];
            // Tipo is optional in the protocol. "123.A" has two parts and gets Tipo 1, while
            // "123.A.2" gives Tipo 2. Any part beyond the third is ignored.
            if (protocolo.Length > 2)
            {
                consultarNfse.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = SByte.Parse(protocolo[2]);
            }
            else
            {
                consultarNfse.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = 1;
            }


            consultarNfse.ConsultarNfseRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
            consultarNfse.ConsultarNfseRpsEnvio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
            // Both sides are nfsetipos types, so ItemElementName is copied as it is instead of
            // being mapped between two enums, as the nfse_sigep conversions must do.
            consultarNfse.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            consultarNfse.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName;
            consultarNfse.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;

            // The credentials travel on to the RPS query, where ConverteConsultarNfseRpsEnvio
            // looks up the private key by the prestador's CpfCnpj.
            consultarNfse.Credenciais = new nfsetipos.tcCredenciais();
            consultarNfse.Credenciais.Usuario = envio.Credenciais.Usuario;
            consultarNfse.Credenciais.Senha = envio.Credenciais.Senha;
            // The whole RPS query runs inside this call: the network request, the logging and the
            // conversion back to nfsetipos. Nothing here catches its exceptions, so they reach
            // this method's caller unchanged.
            BeltaroConsultarNfseRps(consultarNfse, url, certificado, ref resposta);
            // A plain text replacement renames the root's opening and closing tags, and any other
            // occurrence of the name. "<ConsultarNfseRpsResposta xmlns=...>" becomes
            // "<ConsultarLoteRpsResposta xmlns=...>".
            resposta = resposta.Replace("ConsultarNfseRpsResposta", "ConsultarLoteRpsResposta");
            
            // Success is judged by the text CodigoVerificacao appearing anywhere. On success
            // "<CompNfse>…</CompNfse>" becomes
            // "<Situacao>4</Situacao><ListaNfse><CompNfse>…</CompNfse></ListaNfse>". Otherwise
            // Situacao 3 is inserted before ListaMensagemRetorno, and a reply with neither element
            // gets no Situacao at all. The replacements match only tags written without a prefix
            // or attributes.
            if (resposta.Contains("CodigoVerificacao"))
            {
                resposta = resposta.Replace("<CompNfse>", "<Situacao>4</Situacao><ListaNfse><CompNfse>");
                resposta = resposta.Replace("</CompNfse>", "</CompNfse></ListaNfse>");
            }
            else
            {
                resposta = resposta.Replace("<ListaMensagemRetorno>", "<Situacao>3</Situacao><ListaMensagemRetorno>");
            }
        }
        #endregion

        #region BeltaroConsultarNfseRps

        /// <summary>
        /// Queries one RPS. The request is converted to nfse_sigep form and sent unsigned through
        /// consultarNfseRps. The reply is deserialized into nfse_sigep.ConsultarNfseRpsResposta,
        /// converted to the nfsetipos type and serialized into resposta. BeltaroConsultarLoteRps
        /// also relies on this method and edits its output text afterwards. Nothing is caught, so
        /// serialization, network or deserialization errors reach the caller and resposta keeps its
        /// previous value.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigep BeltaroConsultarNfseRps "+VERSAO);
            ConsultarNfseRpsEnvio envioConv = this.ConverteConsultarNfseRpsEnvio(envio);

            //gerar o xml do envio
            Stream stream = new MemoryStream(500 * 1024);
            XmlSerializer serial = new XmlSerializer(typeof(ConsultarNfseRpsEnvio));
            serial.Serialize(stream, envioConv);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string st = System.Text.Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(st));

            XmlDocument doc = new XmlDocument();
            // Parsing here only checks that the text is well formed. No signature is added, and
            // the string st, not doc, is what gets sent.
            doc.LoadXml(st);            


			nfseWS servico = new nfseWS();
            servico.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            if (url.StartsWith("https")) servico.ClientCertificates.Add(certificado);
            string retorno = servico.consultarNfseRps(st);

            Log.WriteLine("RESPOSTA\r\n" + retorno);

            // The reply is encoded back to UTF-8 bytes and the stream is rewound so that
            // Deserialize reads from the start. A reply whose root or namespace doesn't match
            // ConsultarNfseRpsResposta makes Deserialize throw InvalidOperationException.
            stream = new MemoryStream(500 * 1024);
            bytes = System.Text.Encoding.UTF8.GetBytes(retorno);
            stream.Write(bytes, 0, bytes.Length);
            stream.Seek(0, SeekOrigin.Begin);


            serial = new XmlSerializer(typeof(ConsultarNfseRpsResposta));
            ConsultarNfseRpsResposta objReturn = (ConsultarNfseRpsResposta)serial.Deserialize(stream);

            // A second XmlSerializer, for the nfsetipos type, serializes the converted object.
            // That text, with its own namespaces and declaration, is what resposta receives.
            nfsetipos.ConsultarNfseRpsResposta obj = ConverteConsultarNfseRpsResposta(objReturn);
            stream = new MemoryStream(500 * 1024);
            serial = new XmlSerializer(typeof(nfsetipos.ConsultarNfseRpsResposta));
            serial.Serialize(stream, obj);
            stream.Seek(0, SeekOrigin.Begin);
            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);


        }

        #endregion

        #region BeltaroConsultarNfse

        /// <summary>
        /// Makes no network call. resposta gets the not-implemented text for the operation name
        /// ConsultarNfseFaixa.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigep BeltaroConsultarNfse " + VERSAO);
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa");
        }

        #endregion

        #region BeltaroCancelarNfse

        /// <summary>
        /// Cancels one NFS-e. The request is converted, InfPedidoCancelamento is signed when a
        /// certificate is given, and cancelarNfse is called. The reply is then converted back
        /// through nfse_sigep.CancelarNfseResposta into the nfsetipos form. As in the RPS query, no
        /// exception is caught, and the converted reply is not logged.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sigep BeltaroCancelarNfse " + VERSAO);
            CancelarNfseEnvio envioConv = this.ConverteCancelarNfseEnvio(envio);

            //gerar o xml do envio
            Stream stream = new MemoryStream(500 * 1024);
            XmlSerializer serial = new XmlSerializer(typeof(CancelarNfseEnvio));
            serial.Serialize(stream, envioConv);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string st = System.Text.Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(st));

            XmlDocument doc = new XmlDocument();
            // Parsing first makes ill-formed XML fail before the call. Unlike the lot send, st is
            // replaced by the document's text only when signing took place, so without a
            // certificate the serializer's original text is sent.
            doc.LoadXml(st);


            //assinar xml
            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado,
                                      "InfPedidoCancelamento",
                                       null,
                                       null,
                                       ref doc);
                st = doc.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + OcultaCredenciais(st));


			nfseWS servico = new nfseWS();
            servico.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            if (url.StartsWith("https")) servico.ClientCertificates.Add(certificado);
            // cancelarNfse, like the other proxy operations, takes and returns plain XML text.
            string retorno = servico.cancelarNfse(st);

            Log.WriteLine("RESPOSTA\r\n" + retorno);

            // The reply is written into a fresh stream and rewound before deserializing. Flush has
            // nothing to push on a memory stream.
            stream = new MemoryStream(500 * 1024);
            bytes = System.Text.Encoding.UTF8.GetBytes(retorno);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            stream.Seek(0, SeekOrigin.Begin);


            serial = new XmlSerializer(typeof(CancelarNfseResposta));
            CancelarNfseResposta objReturn = (CancelarNfseResposta)serial.Deserialize(stream);

            // ConverteCancelarNfseResposta fills dest.Item only for a message list or a
            // RetCancelamento. Any other reply item serializes with no Item.
            nfsetipos.CancelarNfseResposta obj = ConverteCancelarNfseResposta(objReturn);
            stream = new MemoryStream(500 * 1024);
            serial = new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));
            serial.Serialize(stream, obj);
            stream.Seek(0, SeekOrigin.Begin);
            bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bytes);

        }
        #endregion
        #endregion

        /**
        * Recupera Situacao do Lote.
        *
        **/
        private string ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            // Asks the service for the situation of a lot by protocol through consultarLoteRps and
            // returns the raw reply text, with no conversion. The request carries only the
            // prestador and the protocol, without credentials, and is neither signed nor masked in
            // the log. Exceptions from serialization or the call reach the caller.
            ConsultarLoteRpsEnvio enviar = new ConsultarLoteRpsEnvio();

            enviar.Prestador = new tcIdentificacaoPrestador();
            enviar.Prestador.CpfCnpj = new tcCpfCnpj();
            // Any nfsetipos value other than Cnpj maps to Cpf. The two enums are distinct types,
            // so the choice is carried over by comparison rather than by a cast.
            enviar.Prestador.CpfCnpj.ItemElementName = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            enviar.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            enviar.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;

            // The protocol is passed on exactly as received. It is not split the way
            // BeltaroConsultarLoteRps splits it.
            enviar.Protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;

            Stream stream = new MemoryStream(500 * 1024);
            XmlSerializer serial = new XmlSerializer(typeof(ConsultarLoteRpsEnvio));
            serial.Serialize(stream, enviar);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string st = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO CONSULTA SITUACAO\r\n" + st);

			nfseWS servico = new nfseWS();
            servico.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            if (url.StartsWith("https")) servico.ClientCertificates.Add(certificado);
            string retorno = servico.consultarLoteRps(st);

            Log.WriteLine("RESPOSTA CONSULTA SITUACAO\r\n" + retorno);
            return retorno;
        }

        /**
        * Converte para GerarNfseEnvio - EnviarLoteRps
        *
        **/
        private GerarNfseEnvio ConverteGerarNfseEnvio(nfsetipos.EnviarLoteRpsEnvio orig, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            // Builds a GerarNfseEnvio from ListaRps[0] only. Credentials come from the envelope,
            // and the private key comes from FunGenericas.BuscaChaveConfigurador, looked up by the
            // prestador's CpfCnpj in ComplementoLote. The RPS, service and prestador objects are
            // created up front so that the local aliases below can write into them. The tomador is
            // created only when the source has one. ListaRps must hold at least one RPS, and
            // ComplementoLote must carry prestador data and an address.
            GerarNfseEnvio dest = new GerarNfseEnvio();
            dest.credenciais = new credenciais();
            dest.credenciais.usuario = envio.Credenciais.Usuario;
            dest.credenciais.senha = envio.Credenciais.Senha;
            dest.credenciais.chavePrivada = FunGenericas.BuscaChaveConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item);
            dest.Rps = new tcDeclaracaoPrestacaoServico();
            dest.Rps.InfDeclaracaoPrestacaoServico = new nfse_sigep.tcInfDeclaracaoPrestacaoServico();
            dest.Rps.InfDeclaracaoPrestacaoServico.Rps = new nfse_sigep.tcInfRps();
            dest.Rps.InfDeclaracaoPrestacaoServico.Servico = new tcDadosServico();
            dest.Rps.InfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador();



            tcInfRps rps = dest.Rps.InfDeclaracaoPrestacaoServico.Rps;
            tcDadosServico servico = dest.Rps.InfDeclaracaoPrestacaoServico.Servico;
            tcIdentificacaoPrestador prestador = dest.Rps.InfDeclaracaoPrestacaoServico.Prestador;

            // ORIGEM
            nfsetipos.tcInfRps infrps = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;
            nfsetipos.tcInfDeclaracaoPrestacaoServico torig = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            nfsetipos.tcDadosServico sorig = torig.Servico;

            #region InfRps
            // The identification always uses Tipo "R1" and Status "CO", whatever the source Tipo
            // is, and only Numero is copied from the source identification. The issue date keeps
            // only its date part, so a time of 14:30 becomes midnight of the same day.
            rps.IdentificacaoRps = new tcIdentificacaoRps();
            rps.IdentificacaoRps.Numero = infrps.IdentificacaoRps.Numero;
            rps.IdentificacaoRps.Tipo = "R1";
            rps.DataEmissao = infrps.DataEmissao.Date;
            rps.Status = "CO";

            // A substituted RPS is passed on with its Numero and the same fixed Tipo "R1".
            if (infrps.RpsSubstituido != null)
            {
                rps.RpsSubstituido = new tcIdentificacaoRps();
                rps.RpsSubstituido.Numero = infrps.RpsSubstituido.Numero;
                rps.RpsSubstituido.Tipo = "R1";
            }
            #endregion

            #region Dados Servico
            servico.Valores = new tcValoresDeclaracaoServico();
            tcValoresDeclaracaoServico v = servico.Valores;
            nfsetipos.tcValoresDeclaracaoServico vorig = sorig.Valores;

            // ExigibilidadeISS is chosen in two steps. It is "01" when the service municipality
            // equals the prestador's and "02" when they differ. Then "03" replaces either value
            // when ValorIss is zero or negative. With prestador 100, service 200 and ValorIss 5
            // the result is "02"; the same codes with ValorIss 0 give "03".
            int CodigoMunicipioPrestador = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
            int CodigoMunicipioServico = torig.Servico.CodigoMunicipio;

            if (CodigoMunicipioServico == CodigoMunicipioPrestador)
                servico.ExigibilidadeISS = "01";
            else if (CodigoMunicipioServico != CodigoMunicipioPrestador)
                servico.ExigibilidadeISS = "02";

            if (vorig.ValorIss <= 0)
                servico.ExigibilidadeISS = "03";

            // Each amount is rounded to two decimals through text. ToString("n2") formats with the
            // current culture, group separators included, and Convert.ToDecimal parses the result
            // back with the same culture. Under en-US, 1234.5678 becomes "1,234.57" and then
            // 1234.57.
            v.ValorServicos = Convert.ToDecimal(vorig.ValorServicos.ToString("n2"));
            servico.Valores.ValorIssRetido = sorig.IssRetido;

            // ValorIssRetido first receives the IssRetido flag, and both branches then replace it.
            // With IssRetido 1 and ValorIss 15.50 the retained amount is 15.50, and any other flag
            // gives 0. In both branches the Specified flag follows ValorIssSpecified.
            if (sorig.IssRetido == 1)
            {
                v.ValorIssRetidoSpecified = vorig.ValorIssSpecified;
                v.ValorIssRetido = vorig.ValorIss;
            }
            else
            {
                v.ValorIssRetidoSpecified = vorig.ValorIssSpecified;
                v.ValorIssRetido = 0;
            }
            // Deductions, taxes, other withholdings and discounts are always flagged as specified,
            // so they are sent even when zero. Aliquota alone keeps the source's Specified flag.
            v.ValorDeducoes = Convert.ToDecimal(vorig.ValorDeducoes.ToString("n2"));
            v.ValorDeducoesSpecified = true;

            v.ValorPis = Convert.ToDecimal(vorig.ValorPis.ToString("n2"));
            v.ValorPisSpecified = true;

            v.ValorCofins = Convert.ToDecimal(vorig.ValorCofins.ToString("n2"));
            v.ValorCofinsSpecified = true;

            v.ValorInss = Convert.ToDecimal(vorig.ValorInss.ToString("n2"));
            v.ValorInssSpecified = true;

            v.ValorIr = Convert.ToDecimal(vorig.ValorIr.ToString("n2"));
            v.ValorIrSpecified = true;

            v.ValorCsll = Convert.ToDecimal(vorig.ValorCsll.ToString("n2"));
            v.ValorCsllSpecified = true;

            v.OutrasRetencoes = Convert.ToDecimal(vorig.OutrasRetencoes.ToString("n2"));
            v.OutrasRetencoesSpecified = true;

            v.Aliquota = Convert.ToDecimal(vorig.Aliquota.ToString("n2"));
            v.AliquotaSpecified = vorig.AliquotaSpecified;

            v.DescontoCondicionado = Convert.ToDecimal(vorig.DescontoCondicionado.ToString("n2"));
            v.DescontoCondicionadoSpecified = true;

            v.DescontoIncondicionado = Convert.ToDecimal(vorig.DescontoIncondicionado.ToString("n2"));
            v.DescontoIncondicionadoSpecified = true;

            servico.ItemListaServico = sorig.ItemListaServico;
            servico.CodigoCnaeSpecified = sorig.CodigoCnaeSpecified;

            // NOVO TRATAMENTO PARA COMPLEMENTOS
            string strComplemento = FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "QuantidadeZerosEsquerda");
            if (strComplemento != "")
            {
                try
                {
                    int iCodZeros = Convert.ToInt16(strComplemento) + sorig.CodigoCnae.ToString().Length;
                    servico.CodigoCnae = sorig.CodigoCnae.ToString().PadLeft(iCodZeros, '0');
                }
                catch (Exception ex)
                {
                    servico.CodigoCnae = sorig.CodigoCnae.ToString();
                    Log.WriteLine("ERRO-QuantidadeZerosEsquerda: " + ex.ToString());
                }
            }
            else
            {
                servico.CodigoCnae = sorig.CodigoCnae.ToString();
            }

            servico.CodigoTributacaoMunicipio = sorig.CodigoTributacaoMunicipio;
            servico.Discriminacao = sorig.Discriminacao;
            servico.CodigoMunicipio = sorig.CodigoMunicipio;

            //Codigo NBS                
            string tagCodigoNbs = BuscaCampoComplementoRps(envio, "CodigoNBS", infrps.IdentificacaoRps.Numero, infrps.IdentificacaoRps.Serie, infrps.IdentificacaoRps.Tipo);
            if (!String.IsNullOrEmpty(tagCodigoNbs))
                servico.CodigoNbs = tagCodigoNbs;
            
            if(!String.IsNullOrEmpty(sorig.CodigoNbs)) servico.CodigoNbs = sorig.CodigoNbs;            

            #endregion

            #region Dados Prestador
            //ORIGEM
            prestador.CpfCnpj = new tcCpfCnpj();
            // The prestador's CPF or CNPJ comes from the lot header, while its InscricaoMunicipal
            // comes from the RPS's own prestador.
            prestador.CpfCnpj.ItemElementName = orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            prestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            prestador.InscricaoMunicipal = torig.Prestador.InscricaoMunicipal;

            #endregion

            #region Dados Tomador
            //NOVO ENVIO DADOS TOMADOR
            if (torig.Tomador != null)
            { 
                //TOMADOR
                dest.Rps.InfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                tcDadosTomador ttom = dest.Rps.InfDeclaracaoPrestacaoServico.Tomador;
                nfsetipos.tcDadosTomador torigt = torig.Tomador;

                if (torigt.IdentificacaoTomador != null)
                {
                    //INFORMAÇÃO IE TOMADOR
                    string InscrEstTomador = BuscaCampoComplementoRps(envio, "InscricaoEstadualTomador", infrps.IdentificacaoRps.Numero, infrps.IdentificacaoRps.Serie, infrps.IdentificacaoRps.Tipo);

                    ttom.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(InscrEstTomador))
                    {
                        ttom.IdentificacaoTomador.InscricaoEstadual = InscrEstTomador;                        
                    }

                    if (torigt.IdentificacaoTomador.CpfCnpj != null)
                    {
                        ttom.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        ttom.IdentificacaoTomador.CpfCnpj.ItemElementName = torigt.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                        ttom.IdentificacaoTomador.CpfCnpj.Item = torigt.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    //INSCRICAO MUNICIPAL
                    if (torigt.Endereco != null)
                        if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == torigt.Endereco.CodigoMunicipio)
                            ttom.IdentificacaoTomador.InscricaoMunicipal = torigt.IdentificacaoTomador.InscricaoMunicipal;

                    
                }

                ttom.RazaoSocial = torigt.RazaoSocial;                
                if (torigt.Endereco != null)
                {
                    ttom.Endereco = new tcEndereco();

                    if (torigt.Endereco.Endereco != null)
                    {
                        // Whenever a street is given, TipoLogradouro is set to the fixed "RUA".
                        // The other address parts are copied only when non-null, while
                        // CodigoMunicipio and its Specified flag are always copied.
                        ttom.Endereco.TipoLogradouro = "RUA";
                        ttom.Endereco.Logradouro = torigt.Endereco.Endereco;
                    }
                    if (torigt.Endereco.Numero != null) ttom.Endereco.Numero = torigt.Endereco.Numero;
                    if (torigt.Endereco.Complemento != null) ttom.Endereco.Complemento = torigt.Endereco.Complemento;
                    if (torigt.Endereco.Bairro != null) ttom.Endereco.Bairro = torigt.Endereco.Bairro;
                    ttom.Endereco.CodigoMunicipioSpecified = torigt.Endereco.CodigoMunicipioSpecified;
                    ttom.Endereco.CodigoMunicipio = torigt.Endereco.CodigoMunicipio;
                    if (torigt.Endereco.Uf != null) ttom.Endereco.Uf = torigt.Endereco.Uf;
                    if (torigt.Endereco.Cep != null) ttom.Endereco.Cep = torigt.Endereco.Cep;
                }

                if (torigt.Contato != null)
                {
                    ttom.Contato = new tcContato();
                    // The first three characters of the phone become Ddd and the rest becomes
                    // Telefone, with TipoTelefone "RE". "0441234567" gives Ddd "044" and Telefone
                    // "1234567". A phone of three characters or fewer is dropped, and the e-mail
                    // is copied either way.
                    if ((torigt.Contato.Telefone != null) && (torigt.Contato.Telefone.Length > 3))
                    { 
                        ttom.Contato.Telefone = torigt.Contato.Telefone.Substring(3);
                        ttom.Contato.Ddd = torigt.Contato.Telefone.Substring(0, 3);
                        ttom.Contato.TipoTelefone = "RE";
                    } 
                    ttom.Contato.Email = torigt.Contato.Email;                    
                }
            }
            #endregion

            return dest;
        }



        /**
        *
        * Converte para EnviarLoteRpsSincronoEnvio - EnviarLoteRpsSincrono
        *
        **/
        private EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            // Maps the whole lot, RPS by RPS, into an EnviarLoteRpsSincronoEnvio, with the same
            // field rules as ConverteGerarNfseEnvio. It differs in that the CNAE is not
            // zero-padded and neither CodigoNBS nor the tomador's InscricaoEstadual is read from
            // ComplementoRps. Credentials and the private key are set the same way.
            EnviarLoteRpsSincronoEnvio dest = new EnviarLoteRpsSincronoEnvio();
            dest.credenciais = new credenciais();
            dest.credenciais.usuario = envio.Credenciais.Usuario;
            dest.credenciais.senha = envio.Credenciais.Senha;
            dest.credenciais.chavePrivada = FunGenericas.BuscaChaveConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item);
            dest.LoteRps = new tcLoteRps();
            // The lot version is fixed at "1.01". NumeroLote, the CPF or CNPJ, InscricaoMunicipal
            // and QuantidadeRps come from the source lot header.
            dest.LoteRps.versao = "1.01";
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new tcCpfCnpj();
            dest.LoteRps.CpfCnpj.ItemElementName = orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            dest.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // The array and the loop are sized by QuantidadeRps, not by the length of the source
            // ListaRps. A QuantidadeRps of 3 with two source RPS throws IndexOutOfRangeException
            // on the third, and a smaller count drops the trailing RPS.
            dest.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();

                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_sigep.tcInfDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps = new nfse_sigep.tcInfRps();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico = new tcDadosServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador();



                tcInfRps rps = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                tcDadosServico servico = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico;
                tcIdentificacaoPrestador prestador = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador;

                // ORIGEM
                nfsetipos.tcInfRps infrps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico torig = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcDadosServico sorig = torig.Servico;

                #region InfRps
                rps.IdentificacaoRps = new tcIdentificacaoRps();
                rps.IdentificacaoRps.Numero = infrps.IdentificacaoRps.Numero;
                rps.IdentificacaoRps.Tipo = "R1";
                rps.DataEmissao = infrps.DataEmissao.Date;
                rps.Status = "CO";

                if (infrps.RpsSubstituido != null)
                {
                    rps.RpsSubstituido = new tcIdentificacaoRps();
                    rps.RpsSubstituido.Numero = infrps.RpsSubstituido.Numero;
                    rps.RpsSubstituido.Tipo = "R1";
                }
                #endregion

                #region Dados Servico
                servico.Valores = new tcValoresDeclaracaoServico();
                tcValoresDeclaracaoServico v = servico.Valores;
                nfsetipos.tcValoresDeclaracaoServico vorig = sorig.Valores;

                int CodigoMunicipioPrestador = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                int CodigoMunicipioServico = torig.Servico.CodigoMunicipio;

                if (CodigoMunicipioServico == CodigoMunicipioPrestador)
                    servico.ExigibilidadeISS = "01";
                else if (CodigoMunicipioServico != CodigoMunicipioPrestador)
                    servico.ExigibilidadeISS = "02";

                if (vorig.ValorIss <= 0)
                    servico.ExigibilidadeISS = "03";

                v.ValorServicos = Convert.ToDecimal(vorig.ValorServicos.ToString("n2"));
                servico.Valores.ValorIssRetido = sorig.IssRetido;

                if (sorig.IssRetido == 1)
                {
                    v.ValorIssRetidoSpecified = vorig.ValorIssSpecified;
                    v.ValorIssRetido = vorig.ValorIss;
                }
                else
                {
                    v.ValorIssRetidoSpecified = vorig.ValorIssSpecified;
                    v.ValorIssRetido = 0;
                }
                v.ValorDeducoes = Convert.ToDecimal(vorig.ValorDeducoes.ToString("n2"));
                v.ValorDeducoesSpecified = true;

                v.ValorPis = Convert.ToDecimal(vorig.ValorPis.ToString("n2"));
                v.ValorPisSpecified = true;

                v.ValorCofins = Convert.ToDecimal(vorig.ValorCofins.ToString("n2"));
                v.ValorCofinsSpecified = true;

                v.ValorInss = Convert.ToDecimal(vorig.ValorInss.ToString("n2"));
                v.ValorInssSpecified = true;

                v.ValorIr = Convert.ToDecimal(vorig.ValorIr.ToString("n2"));
                v.ValorIrSpecified = true;

                v.ValorCsll = Convert.ToDecimal(vorig.ValorCsll.ToString("n2"));
                v.ValorCsllSpecified = true;

                v.OutrasRetencoes = Convert.ToDecimal(vorig.OutrasRetencoes.ToString("n2"));
                v.OutrasRetencoesSpecified = true;

                v.Aliquota = Convert.ToDecimal(vorig.Aliquota.ToString("n2"));
                v.AliquotaSpecified = vorig.AliquotaSpecified;

                v.DescontoCondicionado = Convert.ToDecimal(vorig.DescontoCondicionado.ToString("n2"));
                v.DescontoCondicionadoSpecified = true;

                v.DescontoIncondicionado = Convert.ToDecimal(vorig.DescontoIncondicionado.ToString("n2"));
                v.DescontoIncondicionadoSpecified = true;

                servico.ItemListaServico = sorig.ItemListaServico;
                servico.CodigoCnaeSpecified = sorig.CodigoCnaeSpecified;

                servico.CodigoCnae = sorig.CodigoCnae.ToString();
                servico.CodigoTributacaoMunicipio = sorig.CodigoTributacaoMunicipio;
                servico.Discriminacao = sorig.Discriminacao;

                servico.CodigoMunicipio = sorig.CodigoMunicipio;
                #endregion

                #region Dados Prestador
                //ORIGEM
                prestador.CpfCnpj = new tcCpfCnpj();
                prestador.CpfCnpj.ItemElementName = orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                prestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
                prestador.InscricaoMunicipal = torig.Prestador.InscricaoMunicipal;

                #endregion

                #region Dados Tomador
                if (torig.Tomador != null)
                {
                    //TOMADOR
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                    tcDadosTomador ttom = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador;
                    nfsetipos.tcDadosTomador torigt = torig.Tomador;

                    if (torigt.IdentificacaoTomador != null)
                    {
                        ttom.IdentificacaoTomador = new tcIdentificacaoTomador();

                        if (torigt.IdentificacaoTomador.CpfCnpj != null)
                        {
                            ttom.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                            ttom.IdentificacaoTomador.CpfCnpj.ItemElementName = torigt.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                            ttom.IdentificacaoTomador.CpfCnpj.Item = torigt.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        if (torigt.Endereco != null)
                            if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == torigt.Endereco.CodigoMunicipio)
                                ttom.IdentificacaoTomador.InscricaoMunicipal = torigt.IdentificacaoTomador.InscricaoMunicipal;
                    }

                    ttom.RazaoSocial = torigt.RazaoSocial;
                    if (torigt.Endereco != null)
                    {
                        ttom.Endereco = new tcEndereco();

                        if (torigt.Endereco.Endereco != null)
                        {
                            ttom.Endereco.TipoLogradouro = "RUA";
                            ttom.Endereco.Logradouro = torigt.Endereco.Endereco;
                        }
                        if (torigt.Endereco.Numero != null) ttom.Endereco.Numero = torigt.Endereco.Numero;
                        if (torigt.Endereco.Complemento != null) ttom.Endereco.Complemento = torigt.Endereco.Complemento;
                        if (torigt.Endereco.Bairro != null) ttom.Endereco.Bairro = torigt.Endereco.Bairro;
                        ttom.Endereco.CodigoMunicipioSpecified = torigt.Endereco.CodigoMunicipioSpecified;
                        ttom.Endereco.CodigoMunicipio = torigt.Endereco.CodigoMunicipio;
                        if (torigt.Endereco.Uf != null) ttom.Endereco.Uf = torigt.Endereco.Uf;
                        if (torigt.Endereco.Cep != null) ttom.Endereco.Cep = torigt.Endereco.Cep;
                    }

                    if (torigt.Contato != null)
                    {
                        ttom.Contato = new tcContato();
                        if ((torigt.Contato.Telefone != null) && (torigt.Contato.Telefone.Length > 3))
                        {
                            ttom.Contato.Telefone = torigt.Contato.Telefone.Substring(3);
                            ttom.Contato.Ddd = torigt.Contato.Telefone.Substring(0, 3);
                            ttom.Contato.TipoTelefone = "RE";
                        }
                        ttom.Contato.Email = torigt.Contato.Email;
                    }
                }
                #endregion
            }
            return dest;
        }

        void ConverteListaMensagemRetorno(System.Xml.XmlNodeList listadeerros, out string msgRetorno)
        {
            // Rebuilds each MensagemRetorno node as escaped XML text, reading Codigo, Mensagem and
            // Correcao among its direct children only. Blank fields get defaults, so a message
            // with no Codigo gets "99". SecurityElement.Escape turns <, >, &, quotes and
            // apostrophes into entities, so "A & B" is written as "A &amp; B". An empty node list
            // yields an empty string.
            msgRetorno = "";

            for (int i = 0; i < listadeerros.Count; i++)
            {
                var t = listadeerros[i];
                string codigo = "";
                string mensagem = "";
                string correcao = "";
                foreach (System.Xml.XmlNode n in t.ChildNodes)
                {
                    if (n.LocalName.Equals("Codigo"))
                    {
                        codigo = n.InnerText;
                    }
                    if (n.LocalName.Equals("Mensagem"))
                    {
                        mensagem = n.InnerText;
                    }
                    if (n.LocalName.Equals("Correcao"))
                    {
                        correcao = n.InnerText;
                    }
                }

                if (codigo.Trim().Equals("")) codigo = "99";
                if (mensagem.Trim().Equals("")) mensagem = "Não foi retornada mensagem de retorno!";
                if (correcao.Trim().Equals("")) correcao = "Verficar erro encontrado!";
                msgRetorno = msgRetorno + "<MensagemRetorno>\n<Codigo>" + System.Security.SecurityElement.Escape(codigo) + "</Codigo>\n<Mensagem>" + System.Security.SecurityElement.Escape(mensagem) + "</Mensagem>\n<Correcao>" + System.Security.SecurityElement.Escape(correcao) + "</Correcao>\n</MensagemRetorno>\n";
            }
        }

        /**
        * Converte para EnviarLoteRpsResposta - EnviarLoteRps
        *
        *
        * 
        **/
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(EnviarLoteRpsResposta orig)
        {
            // Copies the choice items index by index, so dest keeps the source's order and length.
            // NumeroLote, DataRecebimento and Protocolo are copied as they are, and a
            // ListaMensagemRetorno is converted. An item with any other element name leaves null
            // at its index, and the name array keeps its default value there. A null orig.Items
            // throws.
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
            dest.Items = new object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }

                if (orig.ItemsElementName[i] == ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                if (orig.ItemsElementName[i] == ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];
                    // The Protocolo branch is the only one that writes to the instance. The
                    // protocolo field keeps the last protocol seen, even across calls.
                    this.protocolo = orig.Items[i].ToString();
                }

                if (orig.ItemsElementName[i] == ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    this.ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)dest.Items[i]);

                }

            }
            return dest;
        }


        /**
        * Converte para ConsultarLoteRpsEnvio - ConsultarLoteRps
        *
        ***/
        public ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            // Builds the lot query with credentials and a private key looked up by the prestador's
            // CpfCnpj. Only the CpfCnpj Item is copied, not its ItemElementName, so that field
            // keeps the enum's default value.
            ConsultarLoteRpsEnvio dest = new ConsultarLoteRpsEnvio();
            dest.Prestador = new tcIdentificacaoPrestador();
            dest.credenciais = new credenciais();
            dest.credenciais.usuario = orig.Credenciais.Usuario;
            dest.credenciais.senha = orig.Credenciais.Senha;
            dest.credenciais.chavePrivada = FunGenericas.BuscaChaveConfigurador(orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return dest;
        }



        /**
        * Converte para ConsultarLoteRpsResposta - ConsultarLoteRps
        *
        ***/
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(ConsultarLoteRpsResposta orig, string psXml)
        {
            // Situacao starts as the service's value. For a tcMensagemRetorno[] item, the messages
            // are read again from the raw reply psXml. There a Codigo of E178 sets Situacao to 2,
            // and a value still at 0 becomes 3: 0 with E178 gives 2, 0 without it gives 3, and 1
            // without it stays 1. A ListaMensagemRetornoLote is converted, and a ListaNfse is
            // reduced to its first CompNfse, marked versao "2.00".
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            dest.Situacao = orig.Situacao;

            sbyte piSituacao = orig.Situacao;
            if (orig.Item.GetType() == typeof(tcMensagemRetorno[]))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(psXml, (nfsetipos.ListaMensagemRetorno)dest.Item, ref piSituacao);
                dest.Situacao = piSituacao;
                if (dest.Situacao == 0)
                    dest.Situacao = 3;
            }
            if (orig.Item.GetType() == typeof(ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            else
            {
                if (orig.Item.GetType() == typeof(ConsultarLoteRpsRespostaListaNfse))
                {
                    dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                    var compNfseArray = new nfsetipos.tcCompNfse[1];
                    compNfseArray[0] = new nfsetipos.tcCompNfse();

                    ConsultarLoteRpsRespostaListaNfse origlote = (ConsultarLoteRpsRespostaListaNfse)orig.Item;
                    compNfseArray[0].Nfse = new nfsetipos.tcNfse();
                    compNfseArray[0].Nfse.versao = "2.00";
                    compNfseArray[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                    tcInfNfse origInfNfse = origlote.CompNfse[0].Nfse.InfNfse;
                    nfsetipos.tcInfNfse destInfNfse = compNfseArray[0].Nfse.InfNfse;

                    this.ConverteNfse(origInfNfse, destInfNfse);

                    ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = compNfseArray;
                }
            }
            return dest;
        }


        /**
        * Converte para ConsultarNfseEnvio - ConsultarNfse
        **/

        public nfse_sigep.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio envio)
        {
            // Numero and Serie are copied unchanged, and the numeric Tipo is written as decimal
            // text, so 1 becomes "1". The private key is looked up by the prestador's CpfCnpj, and
            // Cnpj versus Cpf is mapped between the two enums.
            nfse_sigep.ConsultarNfseRpsEnvio dest = new nfse_sigep.ConsultarNfseRpsEnvio();
            dest.credenciais = new credenciais();
            dest.credenciais.usuario = envio.Credenciais.Usuario;
            dest.credenciais.senha = envio.Credenciais.Senha;
            dest.credenciais.chavePrivada = FunGenericas.BuscaChaveConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
            dest.Prestador = new tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = envio.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo.ToString();
            return dest;
        }

        /**
        * Converte para ConsultarNfseRpsResposta - ConsultarNfseRps
        *
        **/
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(ConsultarNfseRpsResposta orig)
        {
            // Chooses by the runtime type of orig.Item. A ListaMensagemRetorno is converted
            // message by message, and a single tcCompNfse is rebuilt through ConverteNfse. Any
            // other type leaves dest.Item unset, and a null orig.Item throws at GetType.
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
            if (orig.Item.GetType() == typeof(ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                this.ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(tcCompNfse))
            {
                nfsetipos.tcCompNfse compNfse = new nfsetipos.tcCompNfse();
                compNfse.Nfse = new nfsetipos.tcNfse();
                compNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                tcInfNfse origInfNfse = ((nfse_sigep.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse destInfNfse = compNfse.Nfse.InfNfse;
                ConverteNfse(origInfNfse, destInfNfse);
                dest.Item = compNfse;
            }
            return dest;
        }


        /**
        * Converte para ConsultarNfseFaixaEnvio - ConsultarNfseFaixa
        **/

        public nfse_sigep.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            // Copies only the prestador identification and the range's NumeroNfseInicial.
            // Prestador and Faixa are written into without being created here, so they must
            // already exist on a new ConsultarNfseFaixaEnvio.
            nfse_sigep.ConsultarNfseFaixaEnvio dest = new nfse_sigep.ConsultarNfseFaixaEnvio();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;

            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            dest.Faixa.NumeroNfseInicial = orig.Faixa.NumeroNfseInicial;

            return dest;
        }


        /**
        * Converte para ConsultarNfseFaixaResposta - ConsultarNfseFaixa
        **/
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(ConsultarNfseFaixaResposta orig)
        {
            // Works like the lot reply conversion. A message list is converted, and a ListaNfse
            // keeps only its first CompNfse, converted by ConverteNfse and marked versao "2.00".
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();
            if (orig.Item.GetType() == typeof(ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                this.ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                var compNfseArray = new nfsetipos.tcCompNfse[1];
                compNfseArray[0] = new nfsetipos.tcCompNfse();

                ConsultarNfseFaixaRespostaListaNfse origlote = (ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                compNfseArray[0].Nfse = new nfsetipos.tcNfse();
                compNfseArray[0].Nfse.versao = "2.00";
                compNfseArray[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                tcInfNfse origInfNfse = origlote.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse destInfNfse = compNfseArray[0].Nfse.InfNfse;

                this.ConverteNfse(origInfNfse, destInfNfse);

                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = compNfseArray;
            }
            return dest;
        }

        /**
         * 
         * Cancelamento
         * 
         */
        public nfse_sigep.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            // Credentials come from the envelope. The private key is looked up by the CpfCnpj of
            // the NFS-e being cancelled, and only that CpfCnpj's Item is copied.
            nfse_sigep.CancelarNfseEnvio dest = new nfse_sigep.CancelarNfseEnvio();
            dest.credenciais = new credenciais();
            dest.credenciais.usuario = envio.Credenciais.Usuario;
            dest.credenciais.senha = envio.Credenciais.Senha;
            dest.credenciais.chavePrivada = FunGenericas.BuscaChaveConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
            dest.Pedido = new tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            // The first four characters of Numero are dropped and the rest is parsed as an
            // integer, which also strips leading zeros: "0001000123" gives "000123" and then
            // "123". A Numero shorter than four characters throws ArgumentOutOfRangeException, and
            // non-digits in the remainder throw FormatException.
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = int.Parse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Substring(4)).ToString();

            // The cancellation code and text depend only on CodigoMunicipio. This one value
            // selects "ED" with its text, and every other municipality gets "EE".
            if (envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio == 5218003)
            {
                dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = "ED";
                dest.Pedido.InfPedidoCancelamento.DescricaoCancelamento = "NOTA FOI PREENCHIDA ERRADA";
            }
            else
            {
                dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = "EE";
                dest.Pedido.InfPedidoCancelamento.DescricaoCancelamento = "Erro no preenchimento da nota.";
            }

            return dest;
        }

        /**
         * 
         * RespostaCancelamento
         * 
         */
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_sigep.CancelarNfseResposta orig)
        {
            // A RetCancelamento is reduced to its first NfseCancelamento. The confirmation keeps
            // the NFS-e identification and DataHora from the service, but CodigoCancelamento is
            // set to the fixed 2, whatever code was sent, and versao to "2.00".
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            if (orig.Item.GetType() == typeof(ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                this.ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(RetCancelamento))
            {
                nfsetipos.RetCancelamento objReturn = new nfsetipos.RetCancelamento();
                objReturn.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                objReturn.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                objReturn.NfseCancelamento[0].versao = "2.00";
                nfsetipos.tcConfirmacaoCancelamento confirmacao = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_sigep.tcConfirmacaoCancelamento origConf = ((RetCancelamento)orig.Item).NfseCancelamento[0].Confirmacao;

                confirmacao.Pedido = new nfsetipos.tcPedidoCancelamento();
                confirmacao.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2;
                confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                confirmacao.DataHora = origConf.DataHora;
                objReturn.NfseCancelamento[0].Confirmacao = confirmacao;
                dest.Item = objReturn;
            }
            return dest;
        }

        private void ConverteListaMensagemRetorno(nfse_sigep.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            // A null or empty list returns early and leaves dest.MensagemRetorno untouched.
            // Otherwise Codigo, Mensagem and Correcao are copied one for one, with no defaults for
            // blank fields.
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        private void ConverteListaMensagemRetornoLote(nfse_sigep.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            // Works like the plain list, but each message also carries an RPS identification. Only
            // its Numero is copied, Tipo is set to 1, and no Correcao is carried over.
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = 1;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }


        /// <summary>
        /// Reads the messages from the raw reply text rather than from the deserialized object, so
        /// the array is sized by every MensagemRetorno element at any depth. A Codigo of exactly
        /// E178 sets piSituacao to 2, and other codes leave it as the caller passed it. Blank
        /// Codigo or Mensagem values get defaults after each message.
        /// </summary>
        private void ConverteListaMensagemRetorno(string psXmlResp, nfsetipos.ListaMensagemRetorno dest, ref sbyte piSituacao)
        {
            XmlDocument docm = new XmlDocument();
            docm.LoadXml(psXmlResp);
            System.Xml.XmlNodeList listadeerros = docm.GetElementsByTagName("MensagemRetorno", "*");

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[listadeerros.Count];

            if (psXmlResp != null)
            {
                for (int i = 0; i < listadeerros.Count; i++)
                {
                    System.Xml.XmlNode t = listadeerros[i];
                    string codigo = "";
                    dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                    foreach (System.Xml.XmlNode n in t.ChildNodes)
                    {
                        if (n.LocalName.Equals("Codigo"))
                        {
                            dest.MensagemRetorno[i].Codigo = n.InnerText;
                            codigo = n.InnerText;
                            if (codigo == "E178")
                            {
                                piSituacao = 2;
                            }
                        }

                        if (n.LocalName.Equals("Mensagem"))
                        {
                            dest.MensagemRetorno[i].Mensagem = n.InnerText;
                        }
                        if (n.LocalName.Equals("Correcao"))
                        {
                            // Correcao becomes "." unless its text is longer than one character,
                            // so both "-" and "" give ".". The Correcao default below therefore
                            // applies only when the element is missing.
                            dest.MensagemRetorno[i].Correcao = ".";
                            if (n.InnerText.Length > 1)
                            {
                                dest.MensagemRetorno[i].Correcao = n.InnerText;
                            }
                        }
                    }
                    if (String.IsNullOrWhiteSpace(dest.MensagemRetorno[i].Codigo)) dest.MensagemRetorno[i].Codigo = "99";
                    if (String.IsNullOrWhiteSpace(dest.MensagemRetorno[i].Mensagem)) dest.MensagemRetorno[i].Mensagem = "Não foi retornada Mensagem de retorno!";
                    if (String.IsNullOrWhiteSpace(dest.MensagemRetorno[i].Correcao)) dest.MensagemRetorno[i].Correcao = "Verficar mensagem de retorno!";
                }
            }
        }

        /*
        * Converte para ConsultarNfseRpsResposta/tcNfse - ConsultarNfseRps
        *
        * 
        **/
        private void ConverteNfse(nfse_sigep.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            // Copies an NFS-e from the nfse_sigep form into nfsetipos. The header and totals are
            // copied first, and the method stops there when there is no
            // DeclaracaoPrestacaoServico. Otherwise the RPS Status is set to 1, Intermediario and
            // ConstrucaoCivil to null, and OptanteSimplesNacional and IncentivoFiscal to 2,
            // whatever the service returned.
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            if (nfseOrig.ValoresNfse != null)
            {
                // The totals are copied with their Specified flags. ValorLiquidoNfse is copied on
                // its own, without a flag.
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }
            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;
            // The prestador's address is copied only when the declaration, its service and the
            // address all exist. Logradouro goes into the generic Endereco field, and an empty
            // Complemento is left unset.
            if (nfseOrig.DeclaracaoPrestacaoServico != null && nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico != null && nfseOrig.EnderecoPrestadorServico != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.EnderecoPrestadorServico.Logradouro;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.EnderecoPrestadorServico.Numero;
                if (!string.IsNullOrEmpty(nfseOrig.EnderecoPrestadorServico.Complemento)) nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.EnderecoPrestadorServico.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.EnderecoPrestadorServico.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.EnderecoPrestadorServico.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.EnderecoPrestadorServico.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.EnderecoPrestadorServico.Uf;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.EnderecoPrestadorServico.Cep;
            }

            if (nfseOrig.DeclaracaoPrestacaoServico != null && nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio;
                // The UF comes from the first two digits of the service's municipality code:
                // 1234567 gives "12", and RetornaUF(12) supplies the state. A code with fewer than
                // two digits makes Substring throw.
                nfseDest.OrgaoGerador.Uf = Funcoes.FunGenericas.RetornaUF(Int32.Parse(nfseDest.OrgaoGerador.CodigoMunicipio.ToString().Substring(0, 2)));
            }
            //=====DeclaracaoPrestacaoServico===========
            if (nfseOrig.DeclaracaoPrestacaoServico == null) return;
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico infDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            nfse_sigep.tcInfDeclaracaoPrestacaoServico infOrig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            //======InfRps
            infDest.Rps = new nfsetipos.tcInfRps();

            infDest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            infDest.Rps.IdentificacaoRps.Numero = infOrig.Rps.IdentificacaoRps.Numero;
            infDest.Rps.IdentificacaoRps.Serie = infOrig.Rps.IdentificacaoRps.Serie;
            // An empty or null Serie is filled with the service's Tipo text, so Serie "" with Tipo
            // "R1" gives Serie "R1".
            if (infOrig.Rps.IdentificacaoRps.Serie == "" || infOrig.Rps.IdentificacaoRps.Serie == null)
            {
                 infDest.Rps.IdentificacaoRps.Serie = infOrig.Rps.IdentificacaoRps.Tipo;
            }
            
            try
            {
               // Tipo takes the digit in the second position of the service's text, so "R1" gives
               // 1. A text that is too short, such as "1", or that has a non-digit there, such as
               // "RX", throws, and the catch sets 1.
               infDest.Rps.IdentificacaoRps.Tipo = SByte.Parse(infOrig.Rps.IdentificacaoRps.Tipo.Substring(1, 1));
            }
            catch
            {
                infDest.Rps.IdentificacaoRps.Tipo = 1;
            }

            infDest.Rps.DataEmissao = infOrig.Rps.DataEmissao;
            infDest.Rps.Status = 1;
            infDest.Rps.RpsSubstituido = null;

            //====Servico==============
            if (infOrig.Servico != null)
            {
                infDest.Servico = new nfsetipos.tcDadosServico();
                tcDadosServico servicoOrig = infOrig.Servico;
                nfsetipos.tcDadosServico servicoDest = infDest.Servico;
                //==Valores==
                if (servicoOrig.Valores != null)
                {
                    infDest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                    tcValoresDeclaracaoServico valoresOrig = servicoOrig.Valores;
                    nfsetipos.tcValoresDeclaracaoServico valoresDest = servicoDest.Valores;
                    valoresDest.ValorServicos = valoresOrig.ValorServicos;
                    valoresDest.ValorDeducoesSpecified = valoresOrig.ValorDeducoesSpecified;
                    valoresDest.ValorDeducoes = valoresOrig.ValorDeducoes;
                    valoresDest.ValorPisSpecified = valoresOrig.ValorPisSpecified;
                    valoresDest.ValorPis = valoresOrig.ValorPis;
                    valoresDest.ValorCofinsSpecified = valoresOrig.ValorCofinsSpecified;
                    valoresDest.ValorCofins = valoresOrig.ValorCofins;
                    valoresDest.ValorInssSpecified = valoresOrig.ValorInssSpecified;
                    valoresDest.ValorInss = valoresOrig.ValorInss;
                    valoresDest.ValorIrSpecified = valoresOrig.ValorIrSpecified;
                    valoresDest.ValorIr = valoresOrig.ValorIr;
                    valoresDest.ValorCsllSpecified = valoresOrig.ValorCsllSpecified;
                    valoresDest.ValorCsll = valoresOrig.ValorCsll;
                    valoresDest.OutrasRetencoesSpecified = valoresOrig.OutrasRetencoesSpecified;
                    valoresDest.OutrasRetencoes = valoresOrig.OutrasRetencoes;
                    valoresDest.ValorIssSpecified = valoresOrig.ValorIssSpecified;
                    valoresDest.ValorIss = valoresOrig.ValorIss;

                    valoresDest.AliquotaSpecified = valoresOrig.AliquotaSpecified;
                    valoresDest.Aliquota = valoresOrig.Aliquota;
                    valoresDest.DescontoIncondicionadoSpecified = valoresOrig.DescontoIncondicionadoSpecified;
                    valoresDest.DescontoIncondicionado = valoresOrig.DescontoIncondicionado;
                    valoresDest.DescontoCondicionadoSpecified = valoresOrig.DescontoCondicionadoSpecified;
                    valoresDest.DescontoCondicionado = valoresOrig.DescontoCondicionado;

                }
                // A non-zero ValorIssRetido (the retained amount) becomes 1, and 0 becomes 2.
                servicoDest.IssRetido = Convert.ToSByte(servicoOrig.Valores.ValorIssRetido != 0);
                if (servicoDest.IssRetido == 0)
                {
                    servicoDest.IssRetido = 2;
                }

                servicoDest.ItemListaServico = servicoOrig.ItemListaServico;
                servicoDest.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
                // The CNAE string is turned back into Int32, which drops leading zeros: "006201"
                // gives 6201.
                servicoDest.CodigoCnae = Convert.ToInt32(servicoOrig.CodigoCnae);
                servicoDest.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
                servicoDest.Discriminacao = servicoOrig.Discriminacao;
                servicoDest.CodigoMunicipio = servicoOrig.CodigoMunicipio;
                // The ExigibilidadeISS text is parsed as a number, so "03" becomes 3, and a
                // non-numeric value throws FormatException.
                servicoDest.ExigibilidadeISS = Convert.ToSByte(servicoOrig.ExigibilidadeISS);

            }
            if (infOrig.Prestador != null)
            {
                infDest.Prestador = new nfsetipos.tcIdentificacaoPrestador();

                infDest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The prestador is always marked as Cnpj, whatever kind of identifier the service
                // returned.
                infDest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                infDest.Prestador.CpfCnpj.Item = infOrig.Prestador.CpfCnpj.Item;
                infDest.Prestador.InscricaoMunicipal = infOrig.Prestador.InscricaoMunicipal;
            }

            if (infOrig.Tomador != null)
            {
                infDest.Tomador = new nfsetipos.tcDadosTomador();
                // The tomador's identification is copied only when it has a CpfCnpj whose Item is
                // not the empty string. RazaoSocial, the address and the contact are copied
                // independently of it.
                if (infOrig.Tomador.IdentificacaoTomador != null && infOrig.Tomador.IdentificacaoTomador.CpfCnpj != null && infOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item != "")
                {
                    infDest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                    infDest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    infDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = infOrig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                    infDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = infOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    infDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = infOrig.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                }

                infDest.Tomador.RazaoSocial = infOrig.Tomador.RazaoSocial;
                if (infOrig.Tomador.Endereco != null)
                {
                    infDest.Tomador.Endereco = new nfsetipos.tcEndereco();
                    infDest.Tomador.Endereco.Endereco = infOrig.Tomador.Endereco.Logradouro;
                    infDest.Tomador.Endereco.Numero = infOrig.Tomador.Endereco.Numero;
                    infDest.Tomador.Endereco.Complemento = infOrig.Tomador.Endereco.Complemento;
                    infDest.Tomador.Endereco.Bairro = infOrig.Tomador.Endereco.Bairro;
                    infDest.Tomador.Endereco.CodigoMunicipioSpecified = infOrig.Tomador.Endereco.CodigoMunicipioSpecified;
                    infDest.Tomador.Endereco.CodigoMunicipio = infOrig.Tomador.Endereco.CodigoMunicipio;
                    infDest.Tomador.Endereco.Uf = infOrig.Tomador.Endereco.Uf;
                    infDest.Tomador.Endereco.Cep = infOrig.Tomador.Endereco.Cep;

                }
                if (infOrig.Tomador.Contato != null)
                {
                    infDest.Tomador.Contato = new nfsetipos.tcContato();
                    // An empty e-mail is left unset, while Telefone is copied whatever its value.
                    if (!string.IsNullOrEmpty(infOrig.Tomador.Contato.Email)) infDest.Tomador.Contato.Email = infOrig.Tomador.Contato.Email;
                    infDest.Tomador.Contato.Telefone = infOrig.Tomador.Contato.Telefone;
                }
            }
            infDest.Intermediario = null;
            infDest.ConstrucaoCivil = null;
            infDest.OptanteSimplesNacional = 2;
            infDest.IncentivoFiscal = 2;
        }


        private static string BuscaCampoComplementoRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string campo, string numeroRps, string serieRps, sbyte tipo)
        {
            // Scans ComplementoRps for the entry whose Numero, Serie and Tipo all equal the given
            // ones, comparing strings case-sensitively. It returns the Valor of that entry's first
            // Complemento whose Nome matches campo, ignoring case. No match returns an empty
            // string. A matching entry that lacks the field lets the scan go on to later entries,
            // but a matching entry with a null Complemento list stops it with a logged error and
            // an empty result.
            string retorno = "";
            for (int i = 0; i < envio.ComplementoRps.Length; i++)//Complemento RPS
            {
                if (envio.ComplementoRps[i].IdentificacaoRps.Numero.Equals(numeroRps)
                    && envio.ComplementoRps[i].IdentificacaoRps.Serie.Equals(serieRps)
                    && envio.ComplementoRps[i].IdentificacaoRps.Tipo.Equals(tipo)
                )
                {
                    if (envio.ComplementoRps[i].Complemento == null)
                    {
                        Log.WriteLine("ERRO: Complemento do ComplementoRps não encontrado: " + campo);
                        return "";
                    }
                    for (int j = 0; j < envio.ComplementoRps[i].Complemento.Length; j++)
                    {
                        if (envio.ComplementoRps[i].Complemento[j].Nome.ToLower() == campo.ToLower())
                        {
                            retorno = envio.ComplementoRps[i].Complemento[j].Valor;
                            Log.WriteLine("Complemento Rps: " + campo + " = " + retorno);
                            return retorno;
                        }
                    }
                }
            }
            return retorno;
        }

        static string OcultaCredenciais(string xml)
        {
            // Masks the text of senha and chavePrivada elements, with or without a namespace
            // prefix and in any letter case, and keeps the tags: "<senha>abc</senha>" becomes
            // "<senha>***</senha>". An element with attributes is not matched, and null or empty
            // input is returned unchanged.
            if (String.IsNullOrEmpty(xml)) return xml;
            return System.Text.RegularExpressions.Regex.Replace(xml,
                "(<(?:\\w+:)?(?:senha|chavePrivada)>)[^<]*(</)",
                "$1***$2",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }
}
