namespace Funcoes
{
    using System;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Lookups in the integrator's settings, Configurador.xml beside the running program, which
    /// lists the prestadores by CpfCnpj with their ChavePrivada and named Complemento values.
    /// </summary>
    public static class FunGenericas
    {
        static XmlElement BuscaPrestador(string cpfCnpj)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configurador.xml"));
            foreach (XmlElement prestador in doc.GetElementsByTagName("Prestador"))
            {
                if (prestador.GetAttribute("CpfCnpj") == cpfCnpj) return prestador;
            }
            return null;
        }

        /// <summary>
        /// The prestador's private key, "" when the prestador has none.
        /// </summary>
        public static string BuscaChaveConfigurador(string cpfCnpj)
        {
            XmlElement prestador = BuscaPrestador(cpfCnpj);
            XmlNode chave = prestador == null ? null : prestador.SelectSingleNode("ChavePrivada");
            return chave == null ? "" : chave.InnerText.Trim();
        }

        /// <summary>
        /// The prestador's complement with that name, "" when absent.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cpfCnpj, string nome)
        {
            XmlElement prestador = BuscaPrestador(cpfCnpj);
            if (prestador == null) return "";
            foreach (XmlElement complemento in prestador.GetElementsByTagName("Complemento"))
            {
                if (complemento.GetAttribute("Nome") == nome) return complemento.InnerText.Trim();
            }
            return "";
        }

        /// <summary>
        /// The state abbreviation for the IBGE state code, "" for an unknown code.
        /// </summary>
        public static string RetornaUF(int codigo)
        {
            switch (codigo)
            {
                case 11: return "RO";
                case 12: return "AC";
                case 13: return "AM";
                case 14: return "RR";
                case 15: return "PA";
                case 16: return "AP";
                case 17: return "TO";
                case 21: return "MA";
                case 22: return "PI";
                case 23: return "CE";
                case 24: return "RN";
                case 25: return "PB";
                case 26: return "PE";
                case 27: return "AL";
                case 28: return "SE";
                case 29: return "BA";
                case 31: return "MG";
                case 32: return "ES";
                case 33: return "RJ";
                case 35: return "SP";
                case 41: return "PR";
                case 42: return "SC";
                case 43: return "RS";
                case 50: return "MS";
                case 51: return "MT";
                case 52: return "GO";
                case 53: return "DF";
                default: return "";
            }
        }
    }
}
