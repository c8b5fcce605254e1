/*
 * Tests how FlavorData.CreateConfigurationJsonData turns a flavor's column settings and a loaded
 * CSV into the scanner configuration JSON, and also tests license key checking and formatting.
 * WithCsv starts from defaults, maps the AssetID and description columns to the CSV headers "EAN"
 * and "Popis", and attaches the CSV. Configure writes the JSON to memory and parses it back. The
 * cases cover a full goods export, a blind property configuration without a CSV, an unmapped input
 * column, merged goods rows, duplicate property rows and differing descriptions.
 */
using System.IO;
using System.Linq;
using CYTEREX.Data;
using JalveRix;
using Newtonsoft.Json.Linq;
using Xunit;
using static CYTEREX.Data.FlavorData.CreateConfigurationResult;

namespace CYTEREX.Tests
{
	public class FlavorDataTests : TemporaryFolder
	{
		/// <summary>
		/// The other headers match their columns by name. Popis feeds providedAssetDescriptions and
		/// LocationName is not among providedColumns.
		/// </summary>
		const string GoodsHeader = "EAN,Popis,Quantity,LocationID,LocationName\r\n";
		const string PropertyHeader = "EAN,AssetStatus,LocationID,PersonResponsibleName,PersonResponsibleSurname\r\n";

		/// <summary>
		/// The flavor's default settings with a CSV loaded, as the window has them.
		/// </summary>
		FlavorData WithCsv(Flavor flavor, string csv)
		{
			// "missing.json" is never written, so Load returns the default settings.
			var data = ManagerData.Load(FilePath("missing.json")).Data(flavor);
			data.InColumnMappings[Column.AssetID] = "EAN";
			data.InColumnMappings[Column.AssetDescription] = "Popis";
			// A null CSV leaves ProvidedCsvData null, which makes the configuration blind.
			data.ProvidedCsvData = csv == null ? null : CsvData.Load(FilePath("data.csv", csv));
			return data;
		}

		static JObject Configure(FlavorData data, Flavor flavor, out FlavorData.CreateConfigurationResult result)
		{
			var stream = new MemoryStream();
			result = data.CreateConfigurationJsonData(stream, flavor);
			// ToArray copies whatever was written, so parsing starts from the first byte even
			// though the write left the stream's position at its end.
			return JObject.Parse(new StreamReader(new MemoryStream(stream.ToArray())).ReadToEnd());
		}

		[Fact]
		public void CreatesGoodsConfigurationFromCsv()
		{
			var data = WithCsv(Flavor.Goods, GoodsHeader + "111,Mléko,2,S1,Sklad\r\n222,Chléb,1,S1,Sklad\r\n");

			var json = Configure(data, Flavor.Goods, out var result);

			Assert.Equal(Result.Success, result.Success);
			var columns = (JObject) json["columns"];
			// The "columns" object holds exactly the enabled output columns, keyed by column name.
			Assert.Equal(data.OutEnabledColumns.Select(c => c.Name).OrderBy(n => n), columns.Properties().Select(p => p.Name).OrderBy(n => n));
			Assert.Equal("EAN", (string) columns["AssetID"]);
			Assert.Equal("Popis", (string) columns["AssetDescription"]);
			Assert.Equal(new[] {"AssetID", "Quantity", "LocationID"}, json["providedColumns"].ToObject<string[]>());
			// Each row follows the order of providedColumns.
			Assert.Equal(new[] {new[] {"111", "2", "S1"}, new[] {"222", "1", "S1"}}, json["providedData"].ToObject<string[][]>());
			Assert.Equal("Chléb", (string) json["providedAssetDescriptions"]["222"]);
			Assert.Empty(result.Problems);
		}

		[Fact]
		public void BlindConfigurationLeavesOutColumnsDisabledWhenBlind()
		{
			// Without a CSV the property configuration still succeeds.
			var json = Configure(WithCsv(Flavor.Property, null), Flavor.Property, out var result);

			Assert.Equal(Result.Success, result.Success);
			var columns = ((JObject) json["columns"]).Properties().Select(p => p.Name).ToList();
			Assert.Contains("AssetID", columns);
			Assert.Contains("UserID", columns);
			// No column flagged DisableWhenBlind may appear when there is no CSV.
			Assert.DoesNotContain(columns, name => Column.Columns.Single(c => c.Name == name).Has(ColumnFlag.DisableWhenBlind));
			Assert.Null(json["providedData"]);
		}

		[Fact]
		public void InputColumnWithoutCsvColumnIsUnmapped()
		{
			// There is no "Quantity" header, so the enabled Quantity input column has nothing to
			// read from.
			var data = WithCsv(Flavor.Goods, "EAN,Popis,LocationID\r\n111,Mléko,S1\r\n");

			Assert.Equal(Result.UnmappedColumns, data.CreateConfigurationJsonData(new MemoryStream(), Flavor.Goods).Success);
		}

		[Fact]
		public void RepeatedGoodsAreMergedAndNotANumberIsReplaced()
		{
			// Asset 111 appears twice, so 2 + 3 merge into one row with 5. Asset 222 has "x" as
			// its quantity, which the test expects to become 1. Together these rows give two
			// problems.
			var data = WithCsv(Flavor.Goods, GoodsHeader + "111,Mléko,2,S1,Sklad\r\n222,Chléb,x,S1,Sklad\r\n111,Mléko,3,S1,Sklad\r\n");

			var json = Configure(data, Flavor.Goods, out var result);

			Assert.Equal(Result.Success, result.Success);
			Assert.Equal(new[] {new[] {"111", "5", "S1"}, new[] {"222", "1", "S1"}}, json["providedData"].ToObject<string[][]>());
			Assert.Equal(2, result.Problems.Count);
		}

		[Fact]
		public void RepeatedPropertyIsADuplicateAndNotANumberInOptionalColumnIsEmptied()
		{
			// AssetStatus "x" is not a number. The test expects that optional cell to be emptied
			// and one problem to be reported.
			var data = WithCsv(Flavor.Property, PropertyHeader + "1,x,L1,Jan,Novák\r\n2,3,L1,Jan,Novák\r\n");
			var json = Configure(data, Flavor.Property, out var result);
			Assert.Equal(Result.Success, result.Success);
			Assert.Equal(new[] {"1", "", "L1", "Jan", "Novák"}, json["providedData"][0].ToObject<string[]>());
			Assert.Single(result.Problems);

			// For property, a repeated EAN is not merged as goods are. It fails the whole
			// configuration with DuplicateEntries.
			data = WithCsv(Flavor.Property, PropertyHeader + "1,1,L1,Jan,Novák\r\n1,1,L2,Jan,Novák\r\n");
			Assert.Equal(Result.DuplicateEntries, data.CreateConfigurationJsonData(new MemoryStream(), Flavor.Property).Success);
		}

		[Fact]
		public void DifferentDescriptionsOfOneAssetKeepTheLongerAndAreReported()
		{
			// Only 111 is reported. "Chléb" and " chléb " differ only in case and surrounding
			// spaces and are not counted, and " 333 " is expected to be trimmed to "333".
			var data = WithCsv(Flavor.Goods, GoodsHeader + "111,Mléko,1,S1,Sklad\r\n111,Mléko polotučné,1,S2,Sklad\r\n222,Chléb,1,S1,Sklad\r\n222, chléb ,1,S2,Sklad\r\n\" 333 \",Rohlík,1,S1,Sklad\r\n");

			var json = Configure(data, Flavor.Goods, out var result);

			Assert.Equal(new[] {"111"}, result.AssetIdsWithMultipleDescriptions);
			Assert.Equal("Mléko polotučné", (string) json["providedAssetDescriptions"]["111"]);
			Assert.Equal("333", (string) json["providedData"].Last[0]);
			Assert.Equal("Rohlík", (string) json["providedAssetDescriptions"]["333"]);
		}

		[Fact]
		public void InvalidKeyDoesNotLicenseTheScanner()
		{
			var data = new FlavorData();

			// A rejected key gives InvalidKey and leaves the reader unlicensed for that flavor.
			Assert.Equal(FlavorData.LicenseAttemptResult.InvalidKey, data.License("SCN1", "E000-0000-0000-0000", Flavor.Property));
			Assert.False(data.IsLicensed("SCN1", Flavor.Property));
		}

		[Fact]
		public void FormatsLicenseKeyWhileTyping()
		{
			int selectionStart = 9, selectionEnd = 14;

			// Lowercase letters are uppercased, o and i become 0 and 1, and the space and '*'
			// become dashes. The test expects both selection ends to move one place right.
			var formatted = LicenseKeyManager.FormatLicenseKey("abcd-oi12 3456*7890", true, ref selectionStart, ref selectionEnd);

			Assert.Equal("ABCD-0112-3456-7890", formatted);
			Assert.Equal(10, selectionStart);
			Assert.Equal(15, selectionEnd);
		}
	}
}
