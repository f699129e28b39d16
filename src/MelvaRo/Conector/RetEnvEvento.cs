/*
 * Reads an event-submission response into flat properties in the constructor. It first looks for a
 * root nfeRecepcaoEventoNFResult element in the event-reception namespace and, failing that,
 * follows a fixed positional path, then walks the children of the element found and copies each
 * recognised one by name. A retEvento child fills Evento.InfEvento from the children of its first
 * child. Absent elements leave their properties at 0, null or DateTime.MinValue, and Evento stays
 * null when no retEvento is present.
 */
using System;
using System.Xml;
using Infra.TypeExtension;

namespace MelvaRo.Conector
{
    public class RetEnvEvento
    {
        public int IdLote { get; set; }
        public int TpAmb { get; set; }
        public string VerAplic { get; set; }
        public int COrgao { get; set; }
        public int CStat { get; set; }
        public string XMotivo { get; set; }
        /// <summary>
        /// Null unless the response contains retEvento; if several appear, each replaces the
        /// previous one, so only the last is kept.
        /// </summary>
        public RetEvento Evento { get; set; }

        public class RetEvento
        {
            public InfEvento InfEvento { get; set; }
        }

        public class InfEvento
        {
            public int TpAmb { get; set; }
            public string VerAplic { get; set; }
            public int COrgao { get; set; }
            public int CStat { get; set; }
            public string XMotivo { get; set; }
            public string ChNFe { get; set; }
            public string TpEvento { get; set; }
            public string XEvento { get; set; }
            public int NSeqEvento { get; set; }
            public DateTime DhRegEvento { get; set; }
            /// <summary>
            /// True when XMotivo contains either spelling of Rejeição; the match is case-sensitive.
            /// </summary>
            public bool IsRejeicao
            {
                get { return XMotivo != null && (XMotivo.Contains("Rejeição") || XMotivo.Contains("Rejeicao")); }
            }
            /// <summary>
            /// Also requires the case-sensitive word "Duplicidade" in XMotivo, so it is never true
            /// unless IsRejeicao is.
            /// </summary>
            public bool IsRejeicaoPorDuplicidade
            {
                get
                {
                    return XMotivo != null && (IsRejeicao && XMotivo.Contains("Duplicidade"));
                }
            }
        }

        public RetEnvEvento(string xmlString)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(xmlString);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xml.NameTable);
            // The prefixes exist only for the XPath below; what has to match the response is the
            // namespace URI.
            nsmgr.AddNamespace("a", "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4");
            nsmgr.AddNamespace("b", "http://www.portalfiscal.inf.br/nfe");
            var resultado = xml.SelectSingleNode("/a:nfeRecepcaoEventoNFResult", nsmgr);
            // Without the wrapper, the result is taken as the first child of the first child of
            // the root's second child. ChildNodes counts every node kind, so a comment or other
            // extra node on that path shifts it.
            var ret = resultado == null ? xml.DocumentElement.ChildNodes[1].FirstChild.FirstChild : resultado.FirstChild;
            foreach (XmlNode nod in ret.ChildNodes)
            {
                // nod.Name is the qualified name, so an element written with a namespace prefix
                // matches no case and is skipped, as are unknown elements.
                switch (nod.Name)
                {
                    case "idLote":
                        IdLote = nod.InnerText.ToInt();
                        break;
                    case "tpAmb":
                        TpAmb = nod.InnerText.ToInt();
                        break;
                    case "verAplic":
                        VerAplic = nod.InnerText;
                        break;
                    case "cOrgao":
                        COrgao = nod.InnerText.ToInt();
                        break;
                    case "cStat":
                        CStat = nod.InnerText.ToInt();
                        break;
                    case "xMotivo":
                        XMotivo = nod.InnerText;
                        break;
                    case "retEvento":
                        Evento = new RetEvento
                        {
                            InfEvento =new InfEvento()
                        };
                        // Expects infEvento as the first child of retEvento and reads only its
                        // children.
                        foreach (XmlNode nodInfEvento in nod.FirstChild.ChildNodes)
                        {
                            switch (nodInfEvento.Name)
                            {
                                case "tpAmb":
                                    Evento.InfEvento.TpAmb = nodInfEvento.InnerText.ToInt();
                                    break;
                                case "verAplic":
                                    Evento.InfEvento.VerAplic = nodInfEvento.InnerText;
                                    break;
                                case "cOrgao":
                                    Evento.InfEvento.COrgao = nodInfEvento.InnerText.ToInt();
                                    break;
                                case "cStat":
                                    Evento.InfEvento.CStat = nodInfEvento.InnerText.ToInt();
                                    break;
                                case "xMotivo":
                                    Evento.InfEvento.XMotivo = nodInfEvento.InnerText;
                                    break;
                                case "chNFe":
                                    Evento.InfEvento.ChNFe = nodInfEvento.InnerText;
                                    break;
                                case "tpEvento":
                                    Evento.InfEvento.TpEvento = nodInfEvento.InnerText;
                                    break;
                                case "xEvento":
                                    Evento.InfEvento.XEvento = nodInfEvento.InnerText;
                                    break;
                                case "nSeqEvento":
                                    Evento.InfEvento.NSeqEvento = nodInfEvento.InnerText.ToInt();
                                    break;
                                case "dhRegEvento":
                                    // DhRegEvento needs the yyyy-MM-ddTHH:mm:ss pattern; .Value
                                    // throws if ToDateTime yields null.
                                    Evento.InfEvento.DhRegEvento = nodInfEvento.InnerText.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value;
                                    break;
                            }
                        }
                        break;
                }
            }
        }
    }
}
