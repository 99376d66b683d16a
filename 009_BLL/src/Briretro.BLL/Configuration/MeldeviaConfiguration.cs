using System.Xml.Linq;

namespace Briretro.BLL.Configuration
{
    // The Meldevia configuration document; callers that want its root element get it by conversion.
    public class MeldeviaConfiguration : XDocument
    {
        /// <summary>
        /// The base constructor copies the given document, so later changes to either one do not
        /// reach the other.
        /// </summary>
        public MeldeviaConfiguration(XDocument document)
            : base(document)
        {
        }

        /// <summary>
        /// Yields null for a document without a root element.
        /// </summary>
        public static implicit operator XElement(MeldeviaConfiguration configuration)
        {
            return configuration.Root;
        }
    }
}
