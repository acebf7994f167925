using System.IO;
using DocumentFormat.OpenXml.Packaging;
using PriroLix.Parser;
using PriroLix.WordDocuments;
using Xunit;

namespace PriroLix.Tests
{
    public class DocumentTests
    {
        [Fact]
        public void WritesEveryRecordTypeAndFieldIntoTheDocument()
        {
            EntityContainer entityContainer;
            ExcelParser.ParseSpreadsheet("Entities.xlsx", out entityContainer);
            string filePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".docx");

            DocumentGenerator.GenerateDocument(filePath, entityContainer);

            using (WordprocessingDocument document = WordprocessingDocument.Open(filePath, false))
            {
                string text = document.MainDocumentPart.Document.Body.InnerText;
                Assert.Contains("Milestone", text);
                Assert.Contains("new_projectid", text);
                Assert.Contains("Recommended", text);
            }
            File.Delete(filePath);
        }
    }
}
