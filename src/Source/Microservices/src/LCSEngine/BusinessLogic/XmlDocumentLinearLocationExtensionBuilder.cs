/*
 * Wraps an arc's id, external id and name as attributes of an arc element under a
 * linearLocationExtension root. The root is in the DATEX namespace, and the resulting document is
 * returned for the publication builder to embed.
 */
using System.Xml;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    /// <summary>
    /// Builds the DATEX linear location extension that names the arc of a situation record.
    /// </summary>
    public class XmlDocumentLinearLocationExtensionBuilder : IXmlDocumentLinearLocationExtensionBuilder
    {
        private const string DatexNamespace = "http://datex2.eu/schema/2/2_0";

        public XmlDocument Build(Asset arc)
        {
            var document = new XmlDocument();
            // Both elements are created with the namespace but no prefix, so they serialize with
            // it as the default namespace.
            var extension = document.CreateElement("linearLocationExtension", DatexNamespace);
            var arcElement = document.CreateElement("arc", DatexNamespace);
            arcElement.SetAttribute("id", arc.Id);
            arcElement.SetAttribute("externalId", arc.ExternalId);
            arcElement.SetAttribute("name", arc.Name);
            extension.AppendChild(arcElement);
            document.AppendChild(extension);
            return document;
        }
    }
}
