/*
 * Generates a document from the sample spreadsheet into a temporary file, reads it back and checks
 * that record type and field text ends up in its body.
 */
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Xrm.Sdk;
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
            // A label with no localized entries, as metadata often has, is written as empty text.
            entityContainer.Entities[0].Attributes[0].Attribute.Description = new Label();
            // The wrapper's own Description gives null after this change, as the assertion
            // requires.
            Assert.Null(entityContainer.Entities[0].Attributes[0].Description);

            DocumentGenerator.GenerateDocument(filePath, entityContainer);

            using (WordprocessingDocument document = WordprocessingDocument.Open(filePath, false))
            {
                // InnerText joins the text of every run in the body, so the checks don't depend on
                // which table or paragraph holds a value.
                string text = document.MainDocumentPart.Document.Body.InnerText;
                Assert.Contains("Milestone", text);
                Assert.Contains("new_projectid", text);
                Assert.Contains("Recommended", text);
            }
            File.Delete(filePath);
        }
    }
}
