/*
 * Checks that ManagerData.Save followed by Load keeps the selected tab, column sets, mappings,
 * loaded CSV and license keys. It also checks that a missing or unreadable file, or one holding an
 * invalid value, gives the full default settings for both flavors.
 */
using CYTEREX.Data;
using JalveRix;
using Xunit;

namespace CYTEREX.Tests
{
	public class ManagerDataTests : TemporaryFolder
	{
		[Fact]
		public void SavedSettingsAreLoadedBack()
		{
			// The file is absent, so this starts from defaults before the test changes them.
			var data = ManagerData.Load(FilePath("missing.json"));
			data.SelectedTab = Flavor.Goods;
			data.Goods.InEnabledColumns.Remove(Column.LocationName);
			data.Goods.InColumnMappings[Column.AssetID] = "EAN";
			data.Goods.ProvidedCsvData = CsvData.Load(FilePath("goods.csv", "EAN;Popis\r\n123;Mléko\r\n"));
			data.Goods.ReaderIDsToLicenseKeys["SCN1"] = "KEY";

			ManagerData.Save(FilePath("data.json"), data);
			var loaded = ManagerData.Load(FilePath("data.json"));

			Assert.Equal(Flavor.Goods, loaded.SelectedTab);
			Assert.Equal(data.Goods.InEnabledColumns, loaded.Goods.InEnabledColumns);
			Assert.DoesNotContain(Column.LocationName, loaded.Goods.InEnabledColumns);
			// Property is left at its defaults and must survive the round trip unchanged.
			Assert.Equal(data.Property.OutEnabledColumns, loaded.Property.OutEnabledColumns);
			Assert.Equal("EAN", loaded.Goods.InColumnMappings[Column.AssetID]);
			Assert.Equal(new[] {"EAN", "Popis"}, loaded.Goods.ProvidedCsvData.ColumnNames);
			Assert.Equal(new[] {"123", "Mléko"}, loaded.Goods.ProvidedCsvData.ColumnData[0]);
			Assert.Equal(';', loaded.Goods.ProvidedCsvData.Separator);
			// Property never had a CSV, so it must come back null.
			Assert.Null(loaded.Property.ProvidedCsvData);
			Assert.Equal("KEY", loaded.Goods.ReaderIDsToLicenseKeys["SCN1"]);
		}

		/// <summary>
		/// A null value writes no file. The other values are text that is not JSON, column index
		/// 99, and a null Goods section.
		/// </summary>
		[Theory]
		[InlineData(null)]
		[InlineData("not JSON")]
		[InlineData("{\"Property\": {\"InEnabledColumns\": [99]}}")]
		[InlineData("{\"Goods\": null}")]
		public void MissingOrCorruptFileGivesDefaults(string content)
		{
			var data = ManagerData.Load(FilePath("data.json", content));

			// Even when only one part of the file is bad, the test expects defaults for both
			// flavors: UserID is output-only for Property, AssetStatus is a Property input but not
			// a Goods output, and AssetID maps to a header with its own name.
			Assert.Equal(Flavor.Property, data.SelectedTab);
			Assert.Contains(Column.UserID, data.Property.OutEnabledColumns);
			Assert.DoesNotContain(Column.UserID, data.Property.InEnabledColumns);
			Assert.Contains(Column.AssetStatus, data.Property.InEnabledColumns);
			Assert.DoesNotContain(Column.AssetStatus, data.Goods.OutEnabledColumns);
			Assert.Equal("AssetID", data.Goods.InColumnMappings[Column.AssetID]);
		}
	}
}
