/*
 * The rules under the jobs that need no migration: SQL literal text and table names.
 */
using System;
using System.Globalization;
using VistaDBStructure;
using Xunit;

namespace DataMigrationWizard.Tests
{
    /// <summary>
    /// Checks the helpers that turn values into SQL literal text and that build table names, with
    /// one xUnit fact for each; neither fact needs a database.
    /// </summary>
    public class StructureTests
    {
        [Fact]
        public void SqlExpressionsWriteLiterals()
        {
            Assert.Equal("'O''Hara'", SqlExpressions.ValidateNCharValue("O'Hara"));
            // Control characters leave the quotes and become NChar with their code, joined by plus
            // signs.
            Assert.Equal("'a'+NChar(10)+'b'", SqlExpressions.ValidateNCharValue("a\nb"));
            // A leading or trailing control character adds no empty quoted piece beside it.
            Assert.Equal("NChar(9)+'x'", SqlExpressions.ValidateNCharValue("\tx"));
            Assert.Equal("'x'+NChar(9)", SqlExpressions.ValidateNCharValue("x\t"));
            Assert.Equal("''", SqlExpressions.ValidateNCharValue(""));
            // Null input yields null, not an empty literal.
            Assert.Null(SqlExpressions.ValidateNCharValue(null));
            // Each byte becomes two uppercase hex digits: 10 gives 0A, 255 gives FF.
            Assert.Equal("0x0AFF", SqlExpressions.ValidateBlobValue(new byte[] { 10, 255 }));
            // German culture writes 3,5, yet the literal keeps the point.
            Assert.Equal("3.5", SqlExpressions.ValidateNumericValue(3.5, new CultureInfo("de-DE")));
            Assert.Equal("'01/02/2024 03:04:05'", SqlExpressions.ValidateDateTimeValue(new DateTime(2024, 1, 2, 3, 4, 5), CultureInfo.InvariantCulture));
        }

        [Fact]
        public void TableNamesWithAndWithoutSchema()
        {
            // The schema prefix is split into its own bracketed part.
            TableStructure server = new TableStructure(null, null, null, null, "dbo.Orders", "dbo");
            TableStructure compact = new TableStructure(null, null, null, null, "Orders", String.Empty);

            Assert.Equal("[dbo].[Orders]", server.FullSQLName);
            Assert.Equal("Orders", TableStructure.GetShortTableName(server.TableName));
            Assert.Equal("Orders", compact.FullSQLName);
            // Even with four null arguments, all four collections exist and are empty.
            Assert.Equal(0, server.Columns.Count + server.Indexes.Count + server.ForeignKeys.Count + server.Constraints.Count);
        }
    }
}
