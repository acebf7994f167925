/*
 * Turns an .xlsx workbook into Dynamics CRM entity and attribute metadata. ParseSpreadsheet reads
 * each worksheet with the Open XML SDK into a 1-based value grid, then converts each grid into a
 * DataTable whose first row supplies the column names. ParseDataSet treats the first table as one
 * record type per row and the second table as one field per row. It uses the small conversion
 * helpers to turn cell text into SDK types and adds the "new_" prefix to names.
 * MapFlatAttributesToEntities then gives each entity the fields whose OwnerEntity equals its
 * prefixed SchemaName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk;
using System.Data.OleDb;
using System.Data;
using System.ComponentModel;
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using Spreadsheet = DocumentFormat.OpenXml.Spreadsheet;

namespace PriroLix.Parser
{
    /// <summary>
    /// Base for the editable wrappers, holding per-object flags for inclusion in a CRM transaction
    /// and its outcome; Browsable(false) keeps the flags out of property-browsing UI.
    /// </summary>
    public class CRMTransaction
    {
        [Browsable(false)]
        public bool IncludeInTransaction { get; set; }

        [Browsable(false)]
        public bool TransactionSucceeded { get; set; }

        [Browsable(false)]
        public string TransactionErrorMessage { get; set; }
    }


    /// <summary>
    /// Wraps an SDK AttributeMetadata so a property grid shows only the Basic properties; every
    /// getter and setter reads or writes the wrapped object directly, so edits change the metadata
    /// itself.
    /// </summary>
    public class ExtendedAttributeMetadata : CRMTransaction
    {

        [Browsable(false)]
        public AttributeMetadata Attribute { get; set; }
        [Browsable(false)]
        public string OwnerEntity { get; set; }


        /// <summary>
        /// The wrapper needs a non-null attribute, since every Basic property dereferences it; new
        /// wrappers start included in the transaction.
        /// </summary>
        public ExtendedAttributeMetadata(AttributeMetadata attribute)
        {
            this.Attribute = attribute;
            this.IncludeInTransaction = true;
        }
        [Category("Basic"), Browsable(true)]
        public string SchemaName
        {
            get
            {
                return this.Attribute.SchemaName;
            }
            set
            {
                this.Attribute.SchemaName = value;
            }
        }
        [Category("Basic"), Browsable(true)]
        public string Description
        {
            get
            {
                // An empty label list reads as null here and in the other label getters; the
                // setters assume at least one localized label exists.
                return this.Attribute.Description.LocalizedLabels.Select(l => l.Label).FirstOrDefault();
            }
            set
            {
                this.Attribute.Description.LocalizedLabels[0].Label = value;
            }
        }

        [Category("Basic"), Browsable(true), Description("Display name of attribute")]
        public string DisplayName
        {
            get
            {
                return this.Attribute.DisplayName.LocalizedLabels.Select(l => l.Label).FirstOrDefault();
            }
            set
            {
                this.Attribute.DisplayName.LocalizedLabels[0].Label = value;
            }
        }
        [Category("Basic"), Browsable(true)]
        public AttributeRequiredLevel RequiredLevel
        {
            get
            {
                // Throws if the wrapped attribute has no RequiredLevel managed property;
                // ParseDataSet always sets one.
                return this.Attribute.RequiredLevel.Value;
            }
            set
            {
                this.Attribute.RequiredLevel.Value = value;
            }
        }
    }
    /// <summary>
    /// Entity counterpart of ExtendedAttributeMetadata, with no constructor; ParseDataSet fills
    /// Metadata, PrimaryAttribute, Attributes and the flags after creating it.
    /// </summary>
    public class ExtendedEntityMetadata : CRMTransaction
    {

        /// <summary>
        /// A public field rather than a property; the Basic properties read through it, so it must
        /// be assigned before they are used.
        /// </summary>
        [Browsable(false)]
        public EntityMetadata Metadata;
        [Browsable(false)]
        public List<ExtendedAttributeMetadata> Attributes { get; set; }
        [Browsable(false)]
        public bool HasActivities { get; set; }
        [Browsable(false)]
        public bool HasNotes { get; set; }

        /// <summary>
        /// Built separately from the entity metadata: an activity gets the schema name "Subject",
        /// any other entity gets "new_" plus its primary field name.
        /// </summary>
        [Browsable(false)]
        public StringAttributeMetadata PrimaryAttribute { get; set; }

        [Category("Basic"), Browsable(true)]
        public string SchemaName
        {
            get
            {
                return this.Metadata.SchemaName;
            }
            set
            {
                this.Metadata.SchemaName = value;
            }
        }
        [Category("Basic"), Browsable(true)]

        public string Description
        {
            get
            {
                return this.Metadata.Description.LocalizedLabels.Select(l => l.Label).FirstOrDefault();
            }
            set
            {
                this.Metadata.Description.LocalizedLabels[0].Label = value;
            }
        }
        [Category("Basic"), Browsable(true), Description("Display name of attribute")]

        public string DisplayName
        {
            get
            {
                return this.Metadata.DisplayName.LocalizedLabels.Select(l => l.Label).FirstOrDefault();
            }
            set
            {
                this.Metadata.DisplayName.LocalizedLabels[0].Label = value;
            }
        }

        /// <summary>
        /// Carries no Browsable attribute, so property grids show it; ParseDataSet always sets true
        /// or false, never null.
        /// </summary>
        public bool? SendingEmails { get; set; }

    }

    /// <summary>
    /// Container class for usage in UI.
    /// Contains a collection of all attributes as a flat list so they can be mapped to their owning entities
    /// </summary>
    public class EntityContainer
    {
        /// <summary>
        /// Filled by ParseDataSet in first-sheet row order; each entity's Attributes list is built
        /// from FlatAttributes by MapFlatAttributesToEntities.
        /// </summary>
        public List<ExtendedEntityMetadata> Entities { get; set; }
        public List<ExtendedAttributeMetadata> FlatAttributes { get; set; }

    }

    /// <summary>
    /// Stateless set of static helpers; the only outside entry points are ParseSpreadsheet and
    /// MapFlatAttributesToEntities.
    /// </summary>
    public class ExcelParser
    {
        /// <summary>
        /// Reads every worksheet of an .xlsx file, in workbook order, into a dataset and builds the metadata from it.
        /// </summary>
        /// <param name="filePath">Path of the spreadsheet</param>
        /// <param name="entityContainer">All entities with their attributes</param>
        public static void ParseSpreadsheet(string filePath, out EntityContainer entityContainer)
        {
            // Tables are added in workbook sheet order, and ParseDataSet reads Tables[0] as record
            // types and Tables[1] as fields, so the workbook needs at least two sheets in that
            // order.
            DataSet parsedExcelSheet = new DataSet();
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(filePath, false))
            {
                WorkbookPart workbookPart = document.WorkbookPart;
                // Shared-string cells store an index into this table; a workbook without a shared
                // string part gets an empty array, so any shared-string cell would then be out of
                // range.
                Spreadsheet.SharedStringItem[] sharedStrings = workbookPart.SharedStringTablePart == null ? new Spreadsheet.SharedStringItem[0] : workbookPart.SharedStringTablePart.SharedStringTable.Elements<Spreadsheet.SharedStringItem>().ToArray();
                foreach (Spreadsheet.Sheet sheet in workbookPart.Workbook.Sheets.Elements<Spreadsheet.Sheet>())
                {
                    // Sheet.Id is the relationship id that links the workbook entry to its
                    // worksheet part.
                    WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
                    parsedExcelSheet.Tables.Add(ConvertMultiDimensioanlArrayToDataTable(GetWorksheetValues(worksheetPart.Worksheet, sharedStrings)));
                }
            }
            // Called after the using block, so the file is closed before metadata building starts;
            // the DataSet holds copies of the text.
            ParseDataSet(parsedExcelSheet, out entityContainer);
        }

        /// <summary>
        /// Places the text of every cell of a worksheet by its reference in a 1-based 2d array; empty cells stay null
        /// </summary>
        static Array GetWorksheetValues(Spreadsheet.Worksheet worksheet, Spreadsheet.SharedStringItem[] sharedStrings)
        {
            // A reference such as "AB12" splits into digits 12 and letters A,B, and the letters
            // fold as base 26 with A=1: (0*26+1)*26+2 = 28, so the cell lands at row 12, column
            // 28.
            var cells = worksheet.Descendants<Spreadsheet.Cell>().Select(cell => new
            {
                Row = int.Parse(new string(cell.CellReference.Value.Where(char.IsDigit).ToArray())),
                Column = cell.CellReference.Value.Where(char.IsLetter).Aggregate(0, (column, letter) => column * 26 + char.ToUpper(letter) - 'A' + 1),
                Text = GetCellText(cell, sharedStrings)
            }).ToList();

            // Sized to the largest row and column seen, with lower bounds of 1 so references index
            // it directly; a sheet with no cells gives a 0 by 0 array, and cells that never appear
            // stay null.
            Array values = Array.CreateInstance(typeof(object), new int[] { cells.Select(c => c.Row).DefaultIfEmpty(0).Max(), cells.Select(c => c.Column).DefaultIfEmpty(0).Max() }, new int[] { 1, 1 });
            // If two cells share a reference, the later one in document order wins.
            foreach (var cell in cells) values.SetValue(cell.Text, cell.Row, cell.Column);
            return values;
        }

        static string GetCellText(Spreadsheet.Cell cell, Spreadsheet.SharedStringItem[] sharedStrings)
        {
            // Inline strings keep their text in the cell itself rather than in CellValue, so they
            // are checked before the empty-value test.
            if (cell.DataType != null && cell.DataType.Value == Spreadsheet.CellValues.InlineString) return cell.InlineString.InnerText;
            // Cells without a stored value become null, so an untouched cell and an empty one look
            // the same later.
            if (cell.CellValue == null || string.IsNullOrEmpty(cell.CellValue.Text)) return null;
            // For shared strings the stored value is the zero-based index, e.g. "3" returns the
            // fourth item's text.
            if (cell.DataType != null && cell.DataType.Value == Spreadsheet.CellValues.SharedString) return sharedStrings[int.Parse(cell.CellValue.Text)].InnerText;
            // Numbers, dates and formula results come back as the raw stored text, e.g. "0.5" or a
            // serial day number, not as the formatted display.
            return cell.CellValue.Text;
        }


        /// <summary>
        /// Converts a 2d spreadhseet value array with strng the first row to a C# .NET Datatable
        /// This is required becuase spreadsheets that have not been converted to datatable are excruciatngly slow to parse
        /// </summary>
        /// <param name="values">2d value array extracted from spreadsheet</param>
        /// <returns>A datatable equivalent, this data table has to no view to insert into crm</returns>
        static DataTable ConvertMultiDimensioanlArrayToDataTable(Array values)
        {
            // Both lengths count from the 1-based grid, so a 5-row by 3-column sheet gives 3
            // columns and 4 data rows.
            int columns = values.GetLength(1);
            int rows = values.GetLength(0) - 1; //first row is header

            DataTable dataTable = new DataTable();
            //parse header row
            for (int col = 1; col < columns + 1; col++)
            {
                // Header text becomes the column name; DataTable rejects two headers with the same
                // text, so each header in a sheet must be unique.
                dataTable.Columns.Add((string)values.GetValue(1, col));
            }
            //parse value rows
            for (int row = 1; row < rows + 1; row++)
            {
                object[] cells = new object[columns];
                bool hasValue = false;
                for (int col = 0; col < columns; col++)
                {
                    // The grid is 1-based and starts data at row 2, while the cell array is
                    // 0-based, hence the +1 offsets.
                    cells[col] = values.GetValue(row + 1, col + 1);
                    if (cells[col] != null && !string.IsNullOrEmpty(cells[col].ToString())) hasValue = true;

                }
                // Rows whose cells are all null or empty are dropped, so blank rows in the middle
                // or at the end of a sheet add no record type or field.
                if (hasValue) dataTable.Rows.Add(cells);

            }

            return dataTable;
        }

        #region Value conversion functions to meet CRM types for metadata ( e.g. bool? or Label etc)


        static Label GetLabel(object value)
        {
            // Every label is built with the single language code 1033, and the text is used as is,
            // without trimming.
            return new Label(value.ToString(), 1033);
        }
        static bool? GetBoolean(object value)
        {
            // Only "yes" in any case gives true; blank, "no" and any other text give false, and
            // the result is never null, which is why callers read .Value directly.
            return value.ToString().ToLower() == "yes";
        }
        static BooleanManagedProperty GetBooleanManagedProperty(object value)
        {
            // Same yes test as GetBoolean, wrapped as a managed property.
            return new BooleanManagedProperty(value.ToString().ToLower() == "yes");
        }
        static AttributeRequiredLevel GetRequiredLevel(object value)
        {

            string valueStr = value.ToString();
            // Matching is exact and case-sensitive; unknown or blank text falls back to None.
            switch (valueStr)
            {
                case "NoConstraint":
                    return AttributeRequiredLevel.None;
                case "BusinessRecommended":
                    return AttributeRequiredLevel.Recommended;
                case "BusinessRequired":
                    // The sheet's "BusinessRequired" maps to the SDK's ApplicationRequired level.
                    return AttributeRequiredLevel.ApplicationRequired;
            }
            return AttributeRequiredLevel.None;
        }
        static int GetInteger(object value)
        {
            // Blank cells arrive as an empty string, so a blank numeric cell makes int.Parse throw
            // and stops the whole parse.
            return int.Parse(value.ToString());
        }
        static decimal GetDecimal(object value)
        {
            // Spreadsheet cells store numbers with a point, so "0.5" or "1000000000000" parse whatever the culture.
            return decimal.Parse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        static AttributeTypeCode GetAttributeTypeCode(object value)
        {
            // Matching ignores case; unrecognised or blank type text becomes a single line of
            // text.
            switch (value.ToString().ToUpper())
            {
                case "SINGLELINEOFTEXT":
                    return AttributeTypeCode.String;
                case "OPTIONSET":
                    return AttributeTypeCode.Picklist;
                case "TWOOPTIONS":
                    return AttributeTypeCode.Boolean;
                case "WHOLENUMBER":
                    return AttributeTypeCode.Integer;
                case "DECIMALNUMBER":
                    return AttributeTypeCode.Decimal;
                case "CURRENCY":
                    return AttributeTypeCode.Money;
                case "MULTIPLELINEOFTEXT":
                    return AttributeTypeCode.Memo;
                case "DATEANDTIME":
                    return AttributeTypeCode.DateTime;
                case "LOOKUP":
                    return AttributeTypeCode.Lookup;
                default:
                    return AttributeTypeCode.String;
            }
        }

        static StringFormat GetStringFormat(object value)
        {
            // Unknown or blank formats fall back to Text.
            switch (value.ToString().ToUpper())
            {
                case "TEXT":
                    return StringFormat.Text;
                case "EMAIL":
                    return StringFormat.Email;
                case "TEXTAREA":
                    return StringFormat.TextArea;
                case "URL":
                    return StringFormat.Url;
                case "TICKERSYMBOL":
                    return StringFormat.TickerSymbol;
            }
            return StringFormat.Text;
        }
        static ImeMode GetStringIMEMode(object value)
        {
            return ImeMode.Auto;
        }

        /// <summary>
        /// Same mapping as GetRequiredLevel, in the managed-property wrapper that the metadata
        /// setters expect.
        /// </summary>
        static AttributeRequiredLevelManagedProperty GetAttributeRequiredLevel(object value)
        {
            return new AttributeRequiredLevelManagedProperty(GetRequiredLevel(value));
        }
        static OptionSetMetadata GetOptionSetValues(object value)
        {
            // Options are numbered in list order from 0, so "Red,Green,Blue" gives Red=0, Green=1,
            // Blue=2; text is not trimmed, so " Green" keeps its leading space in the label.
            string[] options = value.ToString().Split(',');
            int optionValue = 0;

            OptionMetadataCollection optionCollection = new OptionMetadataCollection();
            foreach (var option in options)
            {
                var metaDataOption = new OptionMetadata(GetLabel(option), optionValue);
                optionCollection.Add(metaDataOption);
                optionValue++;
            }
            return new OptionSetMetadata(optionCollection);
        }
        static BooleanOptionSetMetadata GetBooleanOptionSetValues(object value)
        {
            string[] options = value.ToString().Split(',');

            // The first entry labels the true option (value 1) and the second the false option
            // (value 0), e.g. "Yes,No"; text with no comma has no second entry and throws.
            return new BooleanOptionSetMetadata(new OptionMetadata(GetLabel(options[0]), 1), new OptionMetadata(GetLabel(options[1]), 0));
        }
        static IntegerFormat GetIntegerFormat(object value)
        {
            switch (value.ToString().ToUpper())
            {
                case "NONE":
                    return IntegerFormat.None;
                case "DURATION":
                    return IntegerFormat.Duration;
                case "TIMEZONE":
                    return IntegerFormat.TimeZone;
                case "LANGUAGE":
                    return IntegerFormat.Language;
            }
            return IntegerFormat.None;
        }

        static DateTimeFormat GetDateTimeFormat(object value)
        {
            // Anything other than date-and-time, including blank, gives DateOnly.
            switch (value.ToString().ToUpper())
            {
                case "DATEANDTIME":
                    return DateTimeFormat.DateAndTime;
                case "DATEONLY":
                    return DateTimeFormat.DateOnly;
            }
            return DateTimeFormat.DateOnly;
        }
        #endregion
        /// <summary>
        /// Added to every generated name: entity, field and primary field schema names, lookup
        /// targets and new option set names.
        /// </summary>
        static string _CustomizationPrefix {get { return "new_"; } }

        /// <summary>
        /// Takes a dataset extracted from a spreadsheet and builds entity and attribute Metadata from it.
        /// Returns a container of all metadata objects
        /// </summary>
        /// <param name="parsedExcelSheet"></param>
        /// <param name="entityContainer"></param>
        static void ParseDataSet(DataSet parsedExcelSheet, out  EntityContainer entityContainer)
        {
            // Creates a new container on every call, so results of earlier parses are never merged
            // in.
            entityContainer = new EntityContainer();
            entityContainer.FlatAttributes = new List<ExtendedAttributeMetadata>(); // since all of the attributes are defined in one table we get a flat list out - we need to build up attributes into their own entities in order to build them in CRM
            entityContainer.Entities = new List<ExtendedEntityMetadata>();

            // Each surviving row of the first sheet is one record type; the row indexer throws if
            // a named header such as "SystemName" is absent.
            foreach (DataRow row in parsedExcelSheet.Tables[0].Rows)
            {
                ExtendedEntityMetadata entity = new ExtendedEntityMetadata();
                EntityMetadata entityMetadata = new EntityMetadata();

                // LogicalName is the lower-cased SchemaName. The field-to-entity mapping at the end
                // compares against this prefixed SchemaName.
                entityMetadata.SchemaName = string.Format("{0}{1}", _CustomizationPrefix, row["SystemName"].ToString()); //Custom prefixes start with new_
                entityMetadata.LogicalName = entityMetadata.SchemaName.ToLower();
                entityMetadata.DisplayName = GetLabel(row["DisplayName"]);
                entityMetadata.DisplayCollectionName = GetLabel(row["PluralName"]);
                // Only the exact text "User or Team" makes the entity user-owned; anything else,
                // including blank, makes it organization-owned.
                entityMetadata.OwnershipType = row["Ownership"].ToString() == "User or Team" ? OwnershipTypes.UserOwned : OwnershipTypes.OrganizationOwned;
                entityMetadata.IsActivity = GetBoolean(row["DefineAsActivity"]);
                entityMetadata.Description = GetLabel(row["Description"]);
                // GetBoolean never returns null, so .Value cannot throw here or on the other
                // boolean columns.
                entity.HasNotes = GetBoolean(row["Notes"]).Value;
                entity.HasActivities = GetBoolean(row["Activities"]).Value;
                entityMetadata.IsConnectionsEnabled = GetBooleanManagedProperty(row["Connections"]);
                entity.SendingEmails = GetBoolean(row["SendingEmails"]);
                entityMetadata.IsMailMergeEnabled = GetBooleanManagedProperty(row["MailMerge"]);
                entityMetadata.IsDocumentManagementEnabled = GetBoolean(row["DocumentManagement"]).Value;
                entityMetadata.IsValidForQueue = GetBooleanManagedProperty(row["Queues"]);
                entityMetadata.AutoRouteToOwnerQueue = GetBoolean(row["QueuesAutomaticallyMoveRecords"]).Value;
                entityMetadata.IsDuplicateDetectionEnabled = GetBooleanManagedProperty(row["DuplicateDetection"]);
                entityMetadata.IsAuditEnabled = GetBooleanManagedProperty(row["Auditing"]);
                entityMetadata.IsVisibleInMobile = GetBooleanManagedProperty(row["MobileExpress"]);
                entityMetadata.IsReadingPaneEnabled = GetBoolean(row["ReadingPaneInOutlook"]).Value;
                entityMetadata.IsAvailableOffline = GetBoolean(row["OffilineCapabilityInOutlook"]).Value;

                // The primary field is a single line of text; its maximum length is parsed with
                // int.Parse, so a blank length cell throws.
                entity.PrimaryAttribute = new StringAttributeMetadata()
                {
                    SchemaName = entityMetadata.IsActivity.Value ? "Subject" : _CustomizationPrefix + row["PrimaryFieldName"].ToString(),
                    RequiredLevel = GetAttributeRequiredLevel(row["PrimaryFieldRequirementLevel"]),
                    MaxLength = int.Parse(row["PrimaryFieldMaximumLength"].ToString()),
                    Format = StringFormat.Text,
                    DisplayName = GetLabel(row["PrimaryFieldDisplayName"]),
                    Description =  GetLabel(row["PrimaryFieldDesciption"])
                };

                entity.Metadata = entityMetadata;
                entity.IncludeInTransaction = true;

                entityContainer.Entities.Add(entity);
            }
            // Each surviving row of the second sheet is one field, whatever its order relative to
            // the record types it belongs to.
            foreach (DataRow row in parsedExcelSheet.Tables[1].Rows)
            {
                // GetAttributeTypeCode only returns codes that the switch handles, so this
                // placeholder is always replaced by a typed instance.
                AttributeMetadata attributeMetadata = new AttributeMetadata();

                switch (GetAttributeTypeCode(row["Type"]))
                {
                    case AttributeTypeCode.Boolean:
                        attributeMetadata = new BooleanAttributeMetadata()
                        {
                            DefaultValue = false,
                            OptionSet = GetBooleanOptionSetValues(row["TwoOptionsValues"])
                        };
                        break;
                    case AttributeTypeCode.DateTime:
                        attributeMetadata = new DateTimeAttributeMetadata()
                        {
                            Format = GetDateTimeFormat(row["DateAndTimeFormat"])
                        };
                        break;
                    case AttributeTypeCode.Decimal:
                        attributeMetadata = new DecimalAttributeMetadata()
                        {
                            MinValue = GetDecimal(row["DecimalNumberMinimumValue"]),
                            MaxValue = GetDecimal(row["DecimalNumberMaximumValue"]),
                            Precision = GetInteger(row["DecimalNumberPrecision"])
                        };
                        break;
                    case AttributeTypeCode.Integer:
                        attributeMetadata = new IntegerAttributeMetadata()
                        {
                            Format = GetIntegerFormat(row["WholeNumberFormat"]),
                            MinValue = GetInteger(row["WholeNumberMinumum"]),
                            MaxValue = GetInteger(row["WholeNumberMaximum"]),

                        };
                        break;
                    case AttributeTypeCode.Lookup:
                        // Targets holds two names: the owning entity's prefixed, lower-cased
                        // logical name and the target record type taken exactly as written in the
                        // cell.
                        attributeMetadata = new LookupAttributeMetadata()
                        {
	                        Targets = new string[] { _CustomizationPrefix + row["OwnerEntity"].ToString().ToLower(), row["LookupTargetRecordType"].ToString() }
                        };
                        break;
                    case AttributeTypeCode.Memo:
                        attributeMetadata = new MemoAttributeMetadata()
                        {
                            MaxLength = GetInteger(row["MultipleLinesOfTextMaximum"])
                        };
                        break;
                    case AttributeTypeCode.Money:
                        // Currency limits are parsed as decimal and then cast to double, which the
                        // money metadata uses for its bounds.
                        attributeMetadata = new MoneyAttributeMetadata()
                        {
                            MinValue = (double)GetDecimal(row["CurrencyMinimum"]),
                            MaxValue = (double)GetDecimal(row["CurrencyMaximum"]),
                            Precision = GetInteger(row["CurrencyPrecision"])
                        };
                        break;
                    case AttributeTypeCode.Picklist:
                        PicklistAttributeMetadata picklist = new PicklistAttributeMetadata();

                        picklist.DefaultFormValue = 0;
                        // With an existing option set only its name is sent; otherwise a new
                        // global set is built whose name is "new_" plus SystemName plus "Options"
                        // in lower case, e.g. "Color" gives "new_coloroptions".
                        if (GetBoolean(row["OptionSetUseExistingOptionSet"]).Value)
                        {
                            picklist.OptionSet = new OptionSetMetadata();
                            picklist.OptionSet.Name = row["OptionSetExistingOptionSetName"].ToString();

                        }
                        else
                        {
                            picklist.OptionSet = GetOptionSetValues(row["OptionSetValues"]);
                            //Set required properties if we are building one ourselves
                            picklist.OptionSet.Name = string.Concat(_CustomizationPrefix, row["SystemName"], "Options").ToLower();
                            picklist.OptionSet.DisplayName = GetLabel(row["DisplayName"]);
                            picklist.OptionSet.IsGlobal = true;
                            picklist.OptionSet.OptionSetType = OptionSetType.Picklist;
                        }
                        attributeMetadata = picklist;
                        break;
                    case AttributeTypeCode.String:
                        // A blank maximum length defaults to 100; any other text must parse as an
                        // integer.
                        attributeMetadata = new StringAttributeMetadata()
                        {
                            Format = GetStringFormat(row["SingleLineOfTextFormat"]),
                            MaxLength = string.IsNullOrEmpty(row["SingleLineOfTextMaximumLength"].ToString()) ? 100 : int.Parse(row["SingleLineOfTextMaximumLength"].ToString()),
                            ImeMode = GetStringIMEMode(row["SingleLineOfTextIMEMode"])
                        };
                        break;

                }
                //This should always be here
                attributeMetadata.SchemaName = string.Format("{0}{1}", _CustomizationPrefix , row["SystemName"].ToString()); //Custom prefixes start with new_
                attributeMetadata.DisplayName = GetLabel(row["DisplayName"]);
                // As with record types, LogicalName is the lower-cased SchemaName.
                attributeMetadata.LogicalName = attributeMetadata.SchemaName.ToLower();
                // These shared settings are applied after the switch so every field type gets
                // them, and they override nothing set inside the switch.
                attributeMetadata.RequiredLevel = new AttributeRequiredLevelManagedProperty(GetRequiredLevel(row["RequirementLevel"]));
                attributeMetadata.IsAuditEnabled = GetBooleanManagedProperty(row["Auditing"]);
                attributeMetadata.Description = GetLabel(row["Description"]);


                ExtendedAttributeMetadata extended = new ExtendedAttributeMetadata(attributeMetadata);
                // The owner name is prefixed but its case is kept, and the mapping compares with
                // ==, so "Project" matches the entity "new_Project" while "project" does not.
                extended.OwnerEntity = _CustomizationPrefix + row["OwnerEntity"].ToString();
                entityContainer.FlatAttributes.Add(extended);
            }

            // Runs last, after both sheets are read, so fields can refer to any record type
            // regardless of row order.
            MapFlatAttributesToEntities(entityContainer);

        }

        /// <summary>
        /// Maps a list of loosely defined attributes to their owners - this is used when pre-loading metadata and building entity attributes from a similar collection if attributes
        /// </summary>
        /// <param name="entityContainer"></param>
        public static void MapFlatAttributesToEntities(EntityContainer entityContainer)
        {
            // Each entity gets a new list, so calling this again rebuilds the mapping from
            // FlatAttributes rather than appending to it.
            foreach (var entity in entityContainer.Entities)
            {
                entity.Attributes = new List<ExtendedAttributeMetadata>();
                // Matching is exact and case-sensitive on the prefixed SchemaName. Fields whose
                // owner matches no entity stay only in FlatAttributes, and every entity must have
                // Metadata set.
                entity.Attributes = entityContainer.FlatAttributes.Where(att => att.OwnerEntity == entity.Metadata.SchemaName).ToList<ExtendedAttributeMetadata>();
            }
        } 
    }
}
