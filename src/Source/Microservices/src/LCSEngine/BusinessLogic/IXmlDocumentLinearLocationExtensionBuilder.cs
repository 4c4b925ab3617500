/*
 * Builds an XML document describing an arc, to be embedded as a location extension.
 */
using System.Xml;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public interface IXmlDocumentLinearLocationExtensionBuilder
    {
        XmlDocument Build(Asset arc);
    }
}
