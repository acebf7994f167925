/*
 * Turns a parsed EntityContainer into a Word document. CreatePackage creates the file and hands
 * the package to CreateParts, which adds the main document part and has
 * GenerateMainDocumentPartContent fill it. Each record type gets a bold heading, then a two-column
 * table of its settings and primary field, then a six-column table with one row per field. An
 * empty paragraph follows each table. CreateTable gives every table the same full-width,
 * single-line bordered style, and AppendRow turns each value into a plain text cell, writing null
 * as empty text.
 */
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PriroLix.Extensions;
using PriroLix.Parser;

namespace GeneratedCode
{
    public partial class GeneratedClass
    {
        // Creates a WordprocessingDocument that describes every record type and its fields.
        public void CreatePackage(EntityContainer entityContainer, string filePath)
        {
            // WordprocessingDocument.Create writes to filePath, and disposing the package at the
            // end of the using block saves the generated part to disk.
            using (WordprocessingDocument package = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document))
            {
                CreateParts(package, entityContainer);
            }
        }

        // Adds child parts and generates content of the specified part.
        private void CreateParts(WordprocessingDocument document, EntityContainer entityContainer)
        {
            MainDocumentPart mainDocumentPart = document.AddMainDocumentPart();
            GenerateMainDocumentPartContent(mainDocumentPart, entityContainer);
        }

        // Generates content of mainDocumentPart.
        private void GenerateMainDocumentPartContent(MainDocumentPart mainDocumentPart, EntityContainer entityContainer)
        {
            Body body = new Body();

            // Record types are written in the order the container holds them, each one fully
            // before the next.
            foreach (ExtendedEntityMetadata entity in entityContainer.Entities)
            {
                var metadata = entity.Metadata;
                var primaryAttribute = entity.PrimaryAttribute;

                // FontSize is in half-points, so "32" gives a 16-point heading; the same display
                // name is repeated as a row of the settings table below.
                body.Append(new Paragraph(new Run(new RunProperties(new Bold(), new FontSize() { Val = "32" }), new Text(GetStringFromLabel(metadata.DisplayName)))));

                Table settingsTable = CreateTable(2);
                settingsTable.AppendRow("Schema name", metadata.SchemaName);
                settingsTable.AppendRow("Display name", GetStringFromLabel(metadata.DisplayName));
                settingsTable.AppendRow("Plural name", GetStringFromLabel(metadata.DisplayCollectionName));
                settingsTable.AppendRow("Description", GetStringFromLabel(metadata.Description));
                settingsTable.AppendRow("Ownership", metadata.OwnershipType.ToString());
                // Several flags are read through .Value, so each of these entries must be set on
                // the metadata before the document is generated.
                settingsTable.AppendRow("Activity", GetStringFromBoolean(metadata.IsActivity.Value));
                settingsTable.AppendRow("Notes", GetStringFromBoolean(entity.HasNotes));
                settingsTable.AppendRow("Activities", GetStringFromBoolean(entity.HasActivities));
                settingsTable.AppendRow("Connections", GetStringFromBoolean(metadata.IsConnectionsEnabled));
                settingsTable.AppendRow("Sending e-mails", GetStringFromBoolean(entity.SendingEmails.Value));
                settingsTable.AppendRow("Mail merge", GetStringFromBoolean(metadata.IsMailMergeEnabled));
                settingsTable.AppendRow("Document management", GetStringFromBoolean(metadata.IsDocumentManagementEnabled.Value));
                settingsTable.AppendRow("Queues", GetStringFromBoolean(metadata.IsValidForQueue));
                settingsTable.AppendRow("Auto-route to owner queue", GetStringFromBoolean(metadata.AutoRouteToOwnerQueue.Value));
                settingsTable.AppendRow("Duplicate detection", GetStringFromBoolean(metadata.IsDuplicateDetectionEnabled));
                settingsTable.AppendRow("Auditing", GetStringFromBoolean(metadata.IsAuditEnabled));
                settingsTable.AppendRow("Mobile", GetStringFromBoolean(metadata.IsVisibleInMobile));
                settingsTable.AppendRow("Reading pane", GetStringFromBoolean(metadata.IsReadingPaneEnabled.Value));
                settingsTable.AppendRow("Offline", GetStringFromBoolean(metadata.IsAvailableOffline.Value));
                settingsTable.AppendRow("Primary field schema name", primaryAttribute.SchemaName);
                settingsTable.AppendRow("Primary field display name", GetStringFromLabel(primaryAttribute.DisplayName));
                settingsTable.AppendRow("Primary field requirement level", GetStringFromRequiredLevel(primaryAttribute.RequiredLevel.Value));
                settingsTable.AppendRow("Primary field maximum length", primaryAttribute.MaxLength.ToString());
                body.Append(settingsTable);
                body.Append(new Paragraph());

                Table fieldsTable = CreateTable(6);
                // This header row's six labels line up with the six values appended for each field
                // below.
                fieldsTable.AppendRow("Schema name", "Display name", "Type", "Requirement level", "Auditing", "Description");
                foreach (ExtendedAttributeMetadata attribute in entity.Attributes)
                {
                    // Display name, type, requirement level, auditing and description come from
                    // the wrapped SDK metadata in attribute.Attribute, while the schema name is
                    // read from the wrapper itself.
                    fieldsTable.AppendRow(attribute.SchemaName,
                        GetStringFromLabel(attribute.Attribute.DisplayName),
                        attribute.Attribute.AttributeType.ToString(),
                        GetStringFromRequiredLevel(attribute.Attribute.RequiredLevel.Value),
                        GetStringFromBoolean(attribute.Attribute.IsAuditEnabled),
                        GetStringFromLabel(attribute.Attribute.Description));
                }
                body.Append(fieldsTable);
                body.Append(new Paragraph());
            }
            // WordprocessingML requires the body's section properties to be its last child, so
            // they are appended only after every record type's content.
            body.Append(new SectionProperties());

            // Assigning the Document sets the part's root element; nothing reaches the file until
            // CreatePackage disposes the package.
            mainDocumentPart.Document = new Document(body);
        }

        /// <summary>
        /// Widths use OOXML units. A Pct width of 5000 is in fiftieths of a percent, so the table
        /// spans the full text width, and a border Size of 4 is in eighths of a point. The grid
        /// splits 9000 twips with integer division: 2 columns get 4500 each, 6 columns get 1500,
        /// and 7 would get 1285.
        /// </summary>
        private Table CreateTable(int columnCount)
        {
            return new Table(new TableProperties(
                new TableWidth() { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new TopBorder() { Val = BorderValues.Single, Size = 4U },
                    new LeftBorder() { Val = BorderValues.Single, Size = 4U },
                    new BottomBorder() { Val = BorderValues.Single, Size = 4U },
                    new RightBorder() { Val = BorderValues.Single, Size = 4U },
                    new InsideHorizontalBorder() { Val = BorderValues.Single, Size = 4U },
                    new InsideVerticalBorder() { Val = BorderValues.Single, Size = 4U })),
                new TableGrid(Enumerable.Range(0, columnCount).Select(column => new GridColumn() { Width = (9000 / columnCount).ToString() })));
        }
    }
}
