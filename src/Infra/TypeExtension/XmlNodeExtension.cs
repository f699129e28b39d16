using System;
using System.Xml;

namespace Infra.TypeExtension
{
    public static class XmlNodeExtension
    {
        /// <summary>
        /// The first element among the node's descendants, depth first, whose local name is the
        /// one given in any letter case; null when there is none.
        /// </summary>
        public static XmlNode FindNode(this XmlNode no, string nome)
        {
            foreach (XmlNode filho in no.ChildNodes)
            {
                if (filho.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                if (string.Equals(filho.LocalName, nome, StringComparison.OrdinalIgnoreCase))
                {
                    return filho;
                }

                var encontrado = filho.FindNode(nome);
                if (encontrado != null)
                {
                    return encontrado;
                }
            }

            return null;
        }
    }
}
