// Stand-in for the commercial NF-e data set COM component (NFeDataSetX.spdNFeDataSetX), which
// can't be had here. It builds NF-e 4.00 XML from the fields SetCampo receives, placing each one
// where the dictionary named by DicionarioXML says.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace NFeDataSetX
{
    public class spdNFeDataSetX
    {
        private const string Namespace = "http://www.portalfiscal.inf.br/nfe";

        private readonly List<string> notasSalvas = new List<string>();
        private readonly Stack<Registro> registrosAbertos = new Stack<Registro>();
        private XmlDocument dicionario;
        private HashSet<string> camposDoDicionario;

        public string DicionarioXML { get; set; }

        /// <summary>
        /// An enviNFe holding every note saved so far.
        /// </summary>
        public string LoteNFe => $"<enviNFe xmlns=\"{Namespace}\" versao=\"4.00\"><idLote>1</idLote><indSinc>0</indSinc>{string.Concat(notasSalvas)}</enviNFe>";

        public void Incluir()
        {
            dicionario = new XmlDocument();
            dicionario.Load(DicionarioXML);
            camposDoDicionario = new HashSet<string>(dicionario.SelectNodes("//text()|//@*").Cast<XmlNode>().Select(n => n.Value.Trim()));
            registrosAbertos.Clear();
            registrosAbertos.Push(new Registro("NFe"));
        }

        public void SetCampo(string campo)
        {
            var separador = campo.IndexOf('=');
            var id = campo.Substring(0, separador);
            if (!camposDoDicionario.Contains(id))
            {
                throw new ArgumentException($"Campo {id} não consta do dicionário {DicionarioXML}.");
            }

            registrosAbertos.Peek().Campos[id] = campo.Substring(separador + 1);
        }

        public void IncluirParte(string parte)
        {
            var registro = new Registro(parte);
            registrosAbertos.Peek().Partes.Add(registro);
            registrosAbertos.Push(registro);
        }

        public void SalvarParte(string parte)
        {
            if (registrosAbertos.Peek().Nome != parte)
            {
                throw new InvalidOperationException($"A parte {parte} não está aberta.");
            }

            registrosAbertos.Pop();
        }

        public void IncluirItem() => IncluirParte("Item");

        public void SalvarItem() => SalvarParte("Item");

        public void IncluirCobranca() => IncluirParte("Cobranca");

        public void SalvarCobranca() => SalvarParte("Cobranca");

        /// <summary>
        /// Builds the note, gives it its access key and adds it to LoteNFe.
        /// </summary>
        public void Salvar()
        {
            var nota = new XmlDocument();
            nota.AppendChild(monta(dicionario.DocumentElement, registrosAbertos.Single(), nota));

            var infNFe = nota.DocumentElement["infNFe", Namespace];
            var ide = infNFe["ide", Namespace];
            var emitente = infNFe["emit", Namespace];
            string valor(XmlElement pai, string nome) => pai[nome, Namespace]?.InnerText ?? "";

            ide["cNF", Namespace].InnerText = valor(ide, "cNF").PadLeft(8, '0');
            var dhEmi = valor(ide, "dhEmi");
            var chave = valor(ide, "cUF") + dhEmi.Substring(2, 2) + dhEmi.Substring(5, 2)
                + (valor(emitente, "CNPJ") + valor(emitente, "CPF")).PadLeft(14, '0') + valor(ide, "mod")
                + valor(ide, "serie").PadLeft(3, '0') + valor(ide, "nNF").PadLeft(9, '0') + valor(ide, "tpEmis") + valor(ide, "cNF");
            var digito = digitoVerificador(chave);
            ide["cDV", Namespace].InnerText = digito.ToString();
            infNFe.SetAttribute("Id", "NFe" + chave + digito);

            notasSalvas.Add(nota.OuterXml);
        }

        /// <summary>
        /// The modulo-11 check digit of the key's 43 digits, weights 2 to 9 from the right.
        /// </summary>
        private static int digitoVerificador(string chave)
        {
            var soma = 0;
            var peso = 2;
            for (var i = chave.Length - 1; i >= 0; i--)
            {
                soma += (chave[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }

            var resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        /// <summary>
        /// Copies the dictionary's element with the record's values in place of the field IDs;
        /// an element left with no value is left out, and a repeated part is written once per
        /// record of it.
        /// </summary>
        private static XmlElement monta(XmlElement modelo, Registro registro, XmlDocument nota)
        {
            var grupo = modelo.GetAttribute("grupo");
            var elemento = nota.CreateElement(grupo == "" ? modelo.LocalName : nomeDoGrupo(grupo, registro), Namespace);

            foreach (XmlAttribute atributo in modelo.Attributes)
            {
                if (registro.Campos.TryGetValue(atributo.Value, out var valorDoAtributo) && valorDoAtributo != "")
                {
                    elemento.SetAttribute(atributo.LocalName, valorDoAtributo);
                }
            }

            foreach (XmlNode filho in modelo.ChildNodes)
            {
                if (filho is XmlText && registro.Campos.TryGetValue(filho.Value.Trim(), out var valor) && valor != "")
                {
                    elemento.InnerText = valor;
                }
                else if (filho is XmlElement modeloFilho && modeloFilho.HasAttribute("parte"))
                {
                    foreach (var parte in registro.Partes.Where(p => p.Nome == modeloFilho.GetAttribute("parte")))
                    {
                        elemento.AppendChild(monta(modeloFilho, parte, nota));
                    }
                }
                else if (filho is XmlElement outroFilho)
                {
                    var montado = monta(outroFilho, registro, nota);
                    if (montado.HasChildNodes || montado.HasAttributes)
                    {
                        elemento.AppendChild(montado);
                    }
                }
            }

            return elemento;
        }

        /// <summary>
        /// The tax group an item's CST or CSOSN calls for, such as ICMS00, ICMSSN102, IPITrib or
        /// PISAliq.
        /// </summary>
        private static string nomeDoGrupo(string grupo, Registro item)
        {
            string campo(string id) => item.Campos.TryGetValue(id, out var valor) ? valor : "";

            switch (grupo)
            {
                case "ICMS":
                    var csosn = campo("CSOSN_N12a");
                    if (csosn != "")
                    {
                        return "ICMSSN" + (csosn == "103" || csosn == "300" || csosn == "400" ? "102" : csosn == "203" ? "202" : csosn);
                    }

                    var cst = campo("CST_N12");
                    return "ICMS" + (cst == "41" || cst == "50" ? "40" : cst);
                case "IPI":
                    return new[] { "00", "49", "50", "99" }.Contains(campo("CST_O09")) ? "IPITrib" : "IPINT";
                default:
                    var cstPisCofins = campo(grupo == "PIS" ? "CST_Q06" : "CST_S06");
                    return grupo + (cstPisCofins == "01" || cstPisCofins == "02" ? "Aliq" : cstPisCofins == "03" ? "Qtde" : string.CompareOrdinal(cstPisCofins, "09") <= 0 ? "NT" : "Outr");
            }
        }

        /// <summary>
        /// The fields of the note or of one repeated part of it, and the parts opened inside it.
        /// </summary>
        private class Registro
        {
            public Registro(string nome)
            {
                Nome = nome;
            }

            public string Nome { get; }
            public Dictionary<string, string> Campos { get; } = new Dictionary<string, string>();
            public List<Registro> Partes { get; } = new List<Registro>();
        }
    }
}
