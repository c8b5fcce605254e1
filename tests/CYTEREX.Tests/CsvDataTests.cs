/*
 * Checks CsvData.Load on small files written into the test's own folder. The tests cover separator
 * detection, quoted and backslash-escaped cells, renaming of empty and repeated headers, refusing
 * files without a header or with rows of another length, and the AmbiguousLoad flag for a quote
 * left open.
 */
using System.Linq;
using CYTEREX.Data;
using Xunit;

namespace CYTEREX.Tests
{
	public class CsvDataTests : TemporaryFolder
	{
		[Fact]
		public void LoadsQuotedCellsWithTheirSeparatorLineBreakAndQuotes()
		{
			// Tab-separated. The quoted second cell holds doubled quotes, a tab and a CRLF. The
			// test expects each doubled quote to become one quote, the tab to stay in the cell,
			// and the CRLF to come back as a bare "\n".
			var csv = CsvData.Load(FilePath("data.csv", "AssetID\tPopis\r\n1\t\"Stůl \"\"velký\"\"\tbílý\r\n2 kusy\"\r\n"));

			Assert.Equal('\t', csv.Separator);
			Assert.Equal(new[] {"AssetID", "Popis"}, csv.ColumnNames);
			Assert.Equal(new[] {"1", "Stůl \"velký\"\tbílý\n2 kusy"}, csv.ColumnData.Single());
			Assert.False(csv.AmbiguousLoad);
		}

		[Fact]
		public void KeepsAnEscapedSeparatorOrQuoteInsideItsCell()
		{
			// A backslash keeps a separator (a\;x) or a quote (q\"r) as plain text, both outside
			// and inside a quoted cell.
			var csv = CsvData.Load(FilePath("data.csv", "a;b;c\r\n1;a\\;x;b\r\n2;q\\\"r;s\r\n3;\"x\\\"y\";\\\"z\\\"\r\n"));

			Assert.Equal(';', csv.Separator);
			Assert.Equal(new[] {"1", "a;x", "b"}, csv.ColumnData[0]);
			Assert.Equal(new[] {"2", "q\"r", "s"}, csv.ColumnData[1]);
			Assert.Equal(new[] {"3", "x\"y", "\"z\""}, csv.ColumnData[2]);
			Assert.False(csv.AmbiguousLoad);
		}

		[Fact]
		public void RenamesEmptyAndRepeatedHeadersSoThatAllNamesDiffer()
		{
			// Headers "a" and "" each appear twice. The test checks only that the first two names
			// stay as they are, that no name is empty, and that all five differ.
			var csv = CsvData.Load(FilePath("data.csv", "a_3,a,a,,\r\n1,2,3,4,5\r\n"));

			Assert.Equal(',', csv.Separator);
			Assert.Equal(new[] {"a_3", "a"}, csv.ColumnNames.Take(2));
			Assert.DoesNotContain("", csv.ColumnNames);
			Assert.Equal(5, csv.ColumnNames.Distinct().Count());
		}

		/// <summary>
		/// An empty file has no header. The second file has a three-cell row under a two-cell
		/// header. Both are expected to load as null.
		/// </summary>
		[Theory]
		[InlineData("")]
		[InlineData("a,b\r\n1,2\r\n1,2,3\r\n")]
		public void RefusesFileWithoutHeaderOrWithRowOfAnotherLength(string content)
		{
			Assert.Null(CsvData.Load(FilePath("data.csv", content)));
		}

		[Fact]
		public void UnclosedQuoteMakesLoadAmbiguous()
		{
			// The quote is never closed, yet the row still loads with two cells.
			var csv = CsvData.Load(FilePath("data.csv", "a,b\r\n1,\"x\r\n"));

			Assert.True(csv.AmbiguousLoad);
			Assert.Equal(2, csv.ColumnData.Single().Length);
		}
	}
}
