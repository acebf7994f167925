using System.Linq;

using DocumentFormat.OpenXml.Wordprocessing;

namespace PriroLix.Extensions
{
    public static class TableExtensions
    {
        /// <summary>
        /// Appends a row with one plain text cell per value.
        /// </summary>
        public static void AppendRow(this Table table, params string[] values)
        {
            table.AppendChild(new TableRow(values.Select(value => new TableCell(new Paragraph(new Run(new Text(value ?? string.Empty)))))));
        }
    }
}
