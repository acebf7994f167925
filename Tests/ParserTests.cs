/*
 * Parses the sample Entities.xlsx and checks the result: record types and their fields in parsed
 * order, the flat list of all fields, the SDK metadata class built for each field kind with its
 * options and limits, and the requirement levels and ownership.
 */
using System.Linq;
using Microsoft.Xrm.Sdk.Metadata;
using PriroLix.Parser;
using Xunit;

namespace PriroLix.Tests
{
    public class ParserTests
    {
        static EntityContainer ParseSample()
        {
            EntityContainer entityContainer;
            ExcelParser.ParseSpreadsheet("Entities.xlsx", out entityContainer);
            return entityContainer;
        }

        [Fact]
        public void ParsesRecordTypesAndMapsFieldsToTheirOwners()
        {
            EntityContainer entityContainer = ParseSample();

            // Schema and logical names of both record types match, in the order they were parsed.
            Assert.Equal(new[] { "new_project", "new_milestone" }, entityContainer.Entities.Select(e => e.SchemaName));
            Assert.Equal(new[] { "new_project", "new_milestone" }, entityContainer.Entities.Select(e => e.Metadata.LogicalName));
            Assert.Equal(new[] { "new_code", "new_stage", "new_budget" }, entityContainer.Entities[0].Attributes.Select(a => a.SchemaName));
            Assert.Equal(new[] { "new_priority", "new_completed", "new_sequence", "new_plannedHours", "new_projectid" }, entityContainer.Entities[1].Attributes.Select(a => a.SchemaName));
            // Logical names are lowercased schema names: new_plannedHours becomes
            // new_plannedhours, while the wrapper keeps the mixed-case schema name.
            Assert.Equal("new_plannedhours", entityContainer.Entities[1].Attributes[3].Attribute.LogicalName);
            // Nine fields: the blank row between two of them gives none; the invoice field has no owner on sheet 1.
            Assert.Equal(9, entityContainer.FlatAttributes.Count);
            Assert.Equal("new_invoice", entityContainer.FlatAttributes.Last().OwnerEntity);
            // new_reference is still in FlatAttributes, because the next test looks it up there,
            // yet it is attached to no record type.
            Assert.DoesNotContain(entityContainer.Entities.SelectMany(e => e.Attributes), a => a.SchemaName == "new_reference");
        }

        [Fact]
        public void BuildsEachFieldKindFromItsType()
        {
            // ToDictionary throws on a repeated schema name, so this also requires the flat fields
            // to have distinct schema names.
            var attributes = ParseSample().FlatAttributes.ToDictionary(a => a.SchemaName, a => a.Attribute);

            var stage = (PicklistAttributeMetadata)attributes["new_stage"];
            Assert.Equal("new_stageoptions", stage.OptionSet.Name);
            Assert.True(stage.OptionSet.IsGlobal);
            // Options keep their listed order, with values numbered from 0.
            Assert.Equal(new[] { "Planned:0", "Active:1", "Closed:2" }, stage.OptionSet.Options.Select(o => o.Label.LocalizedLabels[0].Label + ":" + o.Value));

            var priority = (PicklistAttributeMetadata)attributes["new_priority"];
            Assert.Equal("new_priorityoptions", priority.OptionSet.Name);
            // A named option set with no listed options yields an empty Options collection.
            Assert.Empty(priority.OptionSet.Options);

            var completed = (BooleanAttributeMetadata)attributes["new_completed"];
            Assert.Equal("Done", completed.OptionSet.TrueOption.Label.LocalizedLabels[0].Label);
            Assert.Equal("Open", completed.OptionSet.FalseOption.Label.LocalizedLabels[0].Label);

            var sequence = (IntegerAttributeMetadata)attributes["new_sequence"];
            Assert.Equal(1000, sequence.MaxValue);

            var plannedHours = (DecimalAttributeMetadata)attributes["new_plannedHours"];
            Assert.Equal(0.5m, plannedHours.MinValue);
            Assert.Equal(9999.99m, plannedHours.MaxValue);
            // The money maximum is a double, hence the d literal, unlike the decimal limits
            // checked above it.
            Assert.Equal(1000000000000d, ((MoneyAttributeMetadata)attributes["new_budget"]).MaxValue);

            Assert.Equal(new[] { "new_milestone", "new_project" }, ((LookupAttributeMetadata)attributes["new_projectid"]).Targets);
            Assert.Equal(100, ((StringAttributeMetadata)attributes["new_code"]).MaxLength);
            // new_reference is still built as a string field with its own length, even though it
            // has no parsed owner.
            Assert.Equal(20, ((StringAttributeMetadata)attributes["new_reference"]).MaxLength);
        }

        [Fact]
        public void ReadsRequirementLevelsAndOwnership()
        {
            EntityContainer entityContainer = ParseSample();
            var levels = entityContainer.FlatAttributes.ToDictionary(a => a.SchemaName, a => a.RequiredLevel);

            // Requirement levels and ownership come back as SDK enum values, one per field and one
            // per record type.
            Assert.Equal(AttributeRequiredLevel.Recommended, levels["new_code"]);
            Assert.Equal(AttributeRequiredLevel.ApplicationRequired, levels["new_stage"]);
            Assert.Equal(AttributeRequiredLevel.None, levels["new_priority"]);
            Assert.Equal(OwnershipTypes.UserOwned, entityContainer.Entities[0].Metadata.OwnershipType);
            Assert.Equal(OwnershipTypes.OrganizationOwned, entityContainer.Entities[1].Metadata.OwnershipType);
        }
    }
}
