/*
 * Exercises the argument handling of Program.Main and the WebServiceConnector calls that need no
 * live server.
 */
using System;
using System.IO;
using Microsoft.Xrm.Sdk.Metadata;
using PriroLix.Parser;
using PriroLix.WebService;
using Xunit;

namespace PriroLix.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartWritesTheDocumentOrPrintsUsage()
        {
            string filePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".docx");

            // Two arguments write the document and return 0; one argument fails the count check
            // and returns 1.
            Assert.Equal(0, Program.Main(new[] { "Entities.xlsx", filePath }));
            Assert.True(File.Exists(filePath));
            File.Delete(filePath);
            Assert.Equal(1, Program.Main(new[] { "Entities.xlsx" }));
        }

        [Fact]
        public void ConnectsToTheOrganizationServiceAddress()
        {
            // Nothing listens on port 1, so fetching the service's metadata fails and names the address.
            Exception exception = Assert.ThrowsAny<Exception>(() => WebServiceConnector.CreateConnection("127.0.0.1", "1", "org", "domain", "user", "password"));
            Assert.Contains("http://127.0.0.1:1/org/XRMServices/2011/Organization.svc", exception.Message);
        }

        [Fact]
        public void ExcludedRecordTypesAndFieldsAreSkippedWithoutTheConnection()
        {
            // Passing null as the proxy shows that an excluded record type or field is handled
            // without touching the service; the test passes as long as neither call throws.
            WebServiceConnector.CreateEntity(new ExtendedEntityMetadata() { IncludeInTransaction = false }, null, "solution");
            WebServiceConnector.CreateAttribute(new ExtendedAttributeMetadata(new StringAttributeMetadata()) { IncludeInTransaction = false }, null, "solution");
        }
    }
}
