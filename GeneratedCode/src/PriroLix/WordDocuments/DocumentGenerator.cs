/*
 * Offers a static entry point that passes an entity container and file path to a new
 * GeneratedClass's CreatePackage method.
 */
using PriroLix.Parser;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PriroLix.WordDocuments
{
    public class DocumentGenerator
    {
        public static void GenerateDocument(string filePath, EntityContainer entityContainer)
        {
            var codeGenerator = new GeneratedCode.GeneratedClass();
            // CreatePackage takes the container first and the path second, the reverse of this
            // method's parameter order.
            codeGenerator.CreatePackage( entityContainer, filePath);
        }
    }
}
