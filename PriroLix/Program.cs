/*
 * Command-line entry that parses a spreadsheet of record types and fields, prints them and writes
 * the Word description. When the seven connection and solution arguments are also given, it
 * connects and then creates every record type before any field through the organization service.
 * It prints each outcome via Transact.
 */
using System;
using Microsoft.Xrm.Sdk.Client;
using PriroLix.Parser;
using PriroLix.WebService;
using PriroLix.WordDocuments;

namespace PriroLix
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two arguments write the document only, and the run returns 0 before any
            // connection is tried; exactly nine also push the metadata to the server. Any other
            // count prints the usage line and returns 1.
            if (args.Length != 2 && args.Length != 9)
            {
                Console.WriteLine("Usage: PriroLix.exe <spreadsheet.xlsx> <document.docx> [<server> <port> <organization> <domain> <username> <password> <solution>]");
                return 1;
            }

            EntityContainer entityContainer;
            ExcelParser.ParseSpreadsheet(args[0], out entityContainer);
            foreach (ExtendedEntityMetadata entity in entityContainer.Entities)
            {
                Console.WriteLine("{0} ({1})", entity.SchemaName, entity.DisplayName);
                foreach (ExtendedAttributeMetadata attribute in entity.Attributes)
                {
                    Console.WriteLine("    {0} ({1}), {2}", attribute.SchemaName, attribute.DisplayName, attribute.RequiredLevel);
                }
            }

            DocumentGenerator.GenerateDocument(args[1], entityContainer);
            Console.WriteLine("Document written to {0}", args[1]);
            if (args.Length == 2) return 0;

            OrganizationServiceProxy proxy;
            try
            {
                // Arguments 2 to 7 are server, port, organization, domain, user name and password,
                // in the order the usage line gives.
                proxy = WebServiceConnector.CreateConnection(args[2], args[3], args[4], args[5], args[6], args[7]);
            }
            catch (Exception ex)
            {
                // A failed connection ends the run with exit code 1, after the document has
                // already been written.
                Console.WriteLine("Could not connect to {0}: {1}", args[2], ex.Message);
                return 1;
            }

            using (proxy)
            {
                string solutionName = args[8];
                // Record types first, as lookups may point at one of them.
                foreach (ExtendedEntityMetadata entity in entityContainer.Entities)
                {
                    Transact(entity, entity.SchemaName, () => WebServiceConnector.CreateEntity(entity, proxy, solutionName));
                }
                foreach (ExtendedEntityMetadata entity in entityContainer.Entities)
                {
                    foreach (ExtendedAttributeMetadata attribute in entity.Attributes)
                    {
                        Transact(attribute, attribute.SchemaName, () => WebServiceConnector.CreateAttribute(attribute, proxy, solutionName));
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs one create call and records its outcome on the transaction object instead of
        /// letting the exception escape. A failed record type or field therefore never stops the
        /// loops in Main, and Main still returns 0.
        /// </summary>
        static void Transact(CRMTransaction transaction, string schemaName, Action create)
        {
            try
            {
                create();
                transaction.TransactionSucceeded = true;
                transaction.TransactionErrorMessage = null;
            }
            catch (Exception ex)
            {
                transaction.TransactionSucceeded = false;
                transaction.TransactionErrorMessage = ex.Message;
            }
            // IncludeInTransaction is checked first, so an excluded item prints "skipped" even
            // though create was still invoked. Otherwise a thrown message such as "x" prints as
            // "new_code: failed: x".
            Console.WriteLine("{0}: {1}", schemaName, !transaction.IncludeInTransaction ? "skipped" : transaction.TransactionSucceeded ? "created" : "failed: " + transaction.TransactionErrorMessage);
        }
    }
}
