// Stand-in for DocX (not served here): a footer part; Xml is its w:ftr root element.
using System.Xml.Linq;

namespace Novacode;

public class Footer
{
    internal Footer(XDocument document) => Document = document;

    internal XDocument Document { get; }

    public XElement Xml => Document.Root!;
}
