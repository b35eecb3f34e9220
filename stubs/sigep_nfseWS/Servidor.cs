// STAND-IN: a small working replacement of the municipality's SIGEP nfseWS SOAP service, which
// can't be had here. It listens on 127.0.0.1 only, answers the SOAP 1.1 calls that
// proxy_sigep.nfseWS sends for gerarNfse, consultarNfseRps and cancelarNfse, and keeps the
// invoices it issues in memory while it runs. Start: mono sigep_nfseWS.exe PORT
namespace sigep_nfseWS
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    public class Servidor
    {
        static readonly XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
        static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";

        class Nota
        {
            public string CpfCnpj, NumeroRps, Numero;
            public XElement CompNfse;
            public bool Cancelada;
        }

        readonly HttpListener ouvinte = new HttpListener();
        readonly List<Nota> notas = new List<Nota>();

        public static void Main(string[] args)
        {
            new Servidor(int.Parse(args[0])).Iniciar();
            Console.WriteLine("nfseWS (stand-in) em http://127.0.0.1:" + args[0] + "/nfseWS");
            Thread.Sleep(Timeout.Infinite);
        }

        public Servidor(int porta)
        {
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        }

        public void Iniciar()
        {
            ouvinte.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        void Atender()
        {
            while (true)
            {
                HttpListenerContext contexto = ouvinte.GetContext();
                XElement corpo;
                try
                {
                    string envelope = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    XElement operacao = XDocument.Parse(envelope).Descendants(soap + "Body").Single().Elements().Single();
                    string resposta;
                    lock (notas) resposta = Responder(operacao.Name.LocalName, operacao.Elements().Single().Value);
                    corpo = new XElement(operacao.Name + "Response", new XElement("return", resposta));
                }
                catch (Exception ex)
                {
                    contexto.Response.StatusCode = 500;
                    corpo = new XElement(soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message));
                }
                byte[] bytes = Encoding.UTF8.GetBytes(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
                                                                   new XElement(soap + "Body", corpo)).ToString(SaveOptions.DisableFormatting));
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        string Responder(string operacao, string xml)
        {
            XElement pedido = XDocument.Parse(xml).Root;
            string raiz;
            switch (operacao)
            {
                case "gerarNfse": raiz = "GerarNfseResposta"; break;
                case "consultarNfseRps": raiz = "ConsultarNfseRpsResposta"; break;
                case "cancelarNfse": raiz = "CancelarNfseResposta"; break;
                default: throw new NotSupportedException("Operação não oferecida: " + operacao);
            }

            XElement credenciais = pedido.Element(ns + "credenciais");
            if (credenciais == null || new[] { "usuario", "senha", "chavePrivada" }.Any(c => String.IsNullOrWhiteSpace((string)credenciais.Element(ns + c))))
                return Erro(raiz, "E01", "Credenciais de acesso incompletas", "Informe usuario, senha e chavePrivada do prestador");
            if (!AssinaturaValida(xml))
                return Erro(raiz, "E02", "Assinatura digital inválida", "Assine o XML com o certificado do prestador");

            if (operacao == "gerarNfse") return Gerar(pedido);
            if (operacao == "consultarNfseRps")
            {
                string cpfCnpj = CpfCnpj(pedido.Element(ns + "Prestador"));
                string numeroRps = (string)pedido.Element(ns + "IdentificacaoRps").Element(ns + "Numero");
                Nota nota = notas.FirstOrDefault(n => n.CpfCnpj == cpfCnpj && n.NumeroRps == numeroRps);
                if (nota == null)
                    return Erro(raiz, "E20", "Não existe NFS-e para o RPS " + numeroRps, "Confira o número do RPS e o prestador");
                return Resposta(raiz, nota.CompNfse);
            }
            return Cancelar(pedido);
        }

        string Gerar(XElement pedido)
        {
            const string raiz = "GerarNfseResposta";
            XElement inf = pedido.Descendants(ns + "InfDeclaracaoPrestacaoServico").Single();
            XElement servico = inf.Element(ns + "Servico");
            string cpfCnpj = CpfCnpj(inf.Element(ns + "Prestador"));
            string numeroRps = (string)inf.Element(ns + "Rps").Element(ns + "IdentificacaoRps").Element(ns + "Numero");
            if (notas.Any(n => n.CpfCnpj == cpfCnpj && n.NumeroRps == numeroRps))
                return Erro(raiz, "E10", "RPS " + numeroRps + " já informado para este prestador", "Envie um RPS com outro número");
            if (String.IsNullOrWhiteSpace((string)servico.Element(ns + "Discriminacao")))
                return Erro(raiz, "E11", "Discriminação do serviço não informada", "Informe a Discriminacao do serviço");

            XElement valores = servico.Element(ns + "Valores");
            Func<string, decimal> valor = nome => (decimal?)valores.Element(ns + nome) ?? 0;
            decimal baseCalculo = valor("ValorServicos") - valor("ValorDeducoes") - valor("DescontoIncondicionado");
            decimal valorIss = Math.Round(baseCalculo * valor("Aliquota") / 100, 2);
            decimal liquido = valor("ValorServicos") - new[] { "ValorPis", "ValorCofins", "ValorInss", "ValorIr", "ValorCsll", "OutrasRetencoes",
                                                               "ValorIssRetido", "DescontoIncondicionado", "DescontoCondicionado" }.Sum(valor);

            Nota nota = new Nota { CpfCnpj = cpfCnpj, NumeroRps = numeroRps, Numero = (notas.Count + 1).ToString() };
            nota.CompNfse = new XElement(ns + "CompNfse",
                new XElement(ns + "Nfse",
                    new XElement(ns + "InfNfse",
                        new XElement(ns + "Numero", nota.Numero),
                        new XElement(ns + "CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper()),
                        new XElement(ns + "DataEmissao", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")),
                        new XElement(ns + "ValoresNfse",
                            new XElement(ns + "BaseCalculo", baseCalculo),
                            new XElement(ns + "Aliquota", valor("Aliquota")),
                            new XElement(ns + "ValorIss", valorIss),
                            new XElement(ns + "ValorLiquidoNfse", liquido)),
                        new XElement(ns + "DeclaracaoPrestacaoServico", inf))));
            notas.Add(nota);
            return Resposta(raiz, new XElement(ns + "ListaNfse", nota.CompNfse));
        }

        string Cancelar(XElement pedido)
        {
            const string raiz = "CancelarNfseResposta";
            XElement infPedido = pedido.Descendants(ns + "InfPedidoCancelamento").Single();
            XElement identificacao = infPedido.Element(ns + "IdentificacaoNfse");
            string cpfCnpj = CpfCnpj(identificacao);
            string numero = (string)identificacao.Element(ns + "Numero");
            Nota nota = notas.FirstOrDefault(n => n.CpfCnpj == cpfCnpj && n.Numero == numero);
            if (nota == null)
                return Erro(raiz, "E30", "NFS-e " + numero + " não encontrada para este prestador", "Confira o número da NFS-e");
            if (nota.Cancelada)
                return Erro(raiz, "E31", "NFS-e " + numero + " já está cancelada", "Nenhuma");
            nota.Cancelada = true;
            return Resposta(raiz, new XElement(ns + "RetCancelamento",
                new XElement(ns + "NfseCancelamento",
                    new XElement(ns + "Confirmacao",
                        new XElement(ns + "Pedido", infPedido),
                        new XElement(ns + "DataHora", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"))))));
        }

        static string CpfCnpj(XElement dono)
        {
            return dono.Element(ns + "CpfCnpj").Elements().Single().Value;
        }

        /// <summary>
        /// An unsigned request is taken; a signed one only when its signature checks.
        /// </summary>
        static bool AssinaturaValida(string xml)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinaturas.Count == 0) return true;
            SignedXml assinatura = new SignedXml(doc);
            assinatura.LoadXml((XmlElement)assinaturas[0]);
            return assinatura.CheckSignature();
        }

        static string Erro(string raiz, string codigo, string mensagem, string correcao)
        {
            return Resposta(raiz, new XElement(ns + "ListaMensagemRetorno",
                new XElement(ns + "MensagemRetorno",
                    new XElement(ns + "Codigo", codigo),
                    new XElement(ns + "Mensagem", mensagem),
                    new XElement(ns + "Correcao", correcao))));
        }

        static string Resposta(string raiz, XElement conteudo)
        {
            return new XElement(ns + raiz, conteudo).ToString(SaveOptions.DisableFormatting);
        }
    }
}
