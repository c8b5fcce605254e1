/*
 * Holds one configuration's column selection, an optional CSV of prepared data and a table from
 * device to license key, and turns them into a JSON configuration. CreateConfigurationJsonData
 * drives the export. It writes the output column mapping first. Only when a CSV is loaded does it
 * then build the input mapping, extract asset and location descriptions, and normalize and merge
 * the data rows, stopping early with a non-Success result when a step fails. Every header lookup
 * goes through InColumnMappings and the CSV's de-duplicated header names. License and IsLicensed
 * check keys through LicenseKeyManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JalveRix;
using CYTEREX.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYTEREX.Data
{
    public class FlavorData
    {
        /// <summary>
        /// ID of columns enabled in a flavor input mode
        /// </summary>
        public CYTEREX.Util.SortedSet<Column> InEnabledColumns = new CYTEREX.Util.SortedSet<Column>();

        /// <summary>
        /// ID of columns enabled in a flavor output mode
        /// </summary>
        public CYTEREX.Util.SortedSet<Column> OutEnabledColumns = new CYTEREX.Util.SortedSet<Column>();

        /// <summary>
        /// Column to input CSV header name mappings
        /// </summary>
        public Dictionary<Column, string> InColumnMappings = new Dictionary<Column, string>();

        /// <summary>
        /// CSV file with prepared data
        /// </summary>
        public CsvData ProvidedCsvData = null;

        /// <summary>
        /// Maps a device ID to the key License assigned to it, stored in its formatted form.
        /// License refuses a key that is already present, so a key value belongs to at most one
        /// device.
        /// </summary>
        public Dictionary<string, string> ReaderIDsToLicenseKeys = new Dictionary<string, string>();

        /// <summary>
        /// Returns an index into CSV data's header row for a given column, or null.
        /// </summary>
        private int? GetProvidedDataIndexFor(Column c)
        {
            string[] hdr = ProvidedCsvData?.ColumnNames;
            if (hdr == null)
                return null;
            string header;
            if (!InColumnMappings.TryGetValue(c, out header))
                return null;
            // This is an exact, case-sensitive match against the header as CsvData rewrote it. A
            // mapping for the second of two "Qty" headers must therefore name "Qty_1".
            int hdrIndex = Array.IndexOf(hdr, header);
            if (hdrIndex < 0)
                return null;
            return hdrIndex;
        }

        public class CreateConfigurationResult
        {
            public enum Result
            {
                Success,
                UnmappedColumns,
                DuplicateEntries,
            }

            /// <summary>
            /// Stays Success unless the input mapping fails (UnmappedColumns) or duplicate rows
            /// cannot be merged (DuplicateEntries). Problems can hold warnings even when the result
            /// is Success.
            /// </summary>
            public Result Success = Result.Success;
            public readonly HashSet<string> AssetIdsWithMultipleDescriptions = new HashSet<string>();
            public readonly HashSet<string> LocationIdsWithMultipleDescriptions = new HashSet<string>();
            /// <summary>
            /// Messages for the user, in Czech. Each gives a data row number (header not counted)
            /// and, for value errors, a one-based CSV column number.
            /// </summary>
            public readonly List<string> Problems = new List<string>();
        }

        /// <summary>
        /// Creates column mapping from provided CSV columns' indices to output JSON columns
        /// </summary>
        private List<(Column, int)> CreateProvidedColumnMapping()
        {
            if (ProvidedCsvData == null)
                return null;
            var mapping = new List<(Column, int)>(InEnabledColumns.Count);
            // The mapping follows InEnabledColumns' iteration order. That same order sets the
            // providedColumns array and the position of every value in each providedData row.
            foreach (Column c in InEnabledColumns)
            {
                // Description columns are left out here; their text is written separately as the
                // provided description objects.
                if (c.Has(ColumnFlag.IsDescription))
                    continue;
                int? index = GetProvidedDataIndexFor(c);
                // Returns null when an enabled column has no mapped header, or when two columns
                // would read the same CSV column (for example, AssetID and Quantity both mapped to
                // one header).
                if (index == null || mapping.Any(pair => pair.Item2 == index.Value))
                {
                    return null;
                }
                mapping.Add((c, index.Value));
            }
            return mapping;
        }

        /// <summary>
        /// Creates column mapping from output JSON columns to output flavor CSV columns
        /// </summary>
        private List<(Column, string)> CreateOutputColumnMapping(bool blind)
        {
            List<(Column, string)> result = new List<(Column, string)>();
            // In blind mode, columns flagged DisableWhenBlind are dropped from the output.
            List<Column> toMap = OutEnabledColumns.Where(c => blind ? !c.Has(ColumnFlag.DisableWhenBlind) : true).ToList();

            string[] inputColumns = ProvidedCsvData?.ColumnNames;

            // Columns found in the CSV come first, in header order. Each header that some
            // still-unlisted column maps to is paired with that column. Removing the column from
            // toMap keeps it from being listed twice.
            if (inputColumns != null)
            {
                foreach (string inputColumn in inputColumns)
                {
                    // When no mapping uses this header, FirstOrDefault gives the default pair,
                    // whose Key is null. When several columns map to one header, only the first
                    // one the dictionary yields is used.
                    Column column = InColumnMappings
                        .FirstOrDefault(pair => pair.Value == inputColumn)
                        .Key;
                    if (column == null)
                        continue;
                    if (toMap.Remove(column))
                    {
                        result.Add((column, inputColumn));
                    }
                }
            }
            // Enabled columns with no matching CSV header keep their own name. They follow the
            // CSV-ordered columns, in OutEnabledColumns order.
            foreach (Column column in toMap)
            {
                result.Add((column, column.Name));
            }

            return result;
        }

        
        /// <summary>
        /// Builds a table from ID to description using raw CSV column indices; both cells are
        /// trimmed. A repeated ID with the same text, ignoring case, is accepted silently. A
        /// different text marks the ID as inconsistent, and the longer text wins, with ties keeping
        /// the first. For example, "Chair" then "CHAIR" changes nothing, but "Chair" then "Office
        /// chair" reports the ID and keeps "Office chair".
        /// </summary>
        private static Dictionary<string, string> ExtractDescriptions(IEnumerable<string[]> data, int keyIndex,
            int valueIndex, ISet<string> inconsistencies)
        {
            var dict = new Dictionary<string, string>();
            foreach (var row in data)
            {
                var key = row[keyIndex].Trim();
                var value = row[valueIndex].Trim();
                if (dict.TryGetValue(key, out string existing))
                {
                    if (existing == value)
                        continue;
                    var trimmedExisting = existing.Trim();
                    if (trimmedExisting.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    inconsistencies.Add(key);
                    if (value.Length > trimmedExisting.Length)
                    {
                        dict[key] = value;
                    }
                    continue;
                }
                dict[key] = value;
            }
            return dict;
        }
        
        /// <summary>
        /// Returns trimmed and type-checked rows laid out in mapping order. It returns null after
        /// setting DuplicateEntries when a repeated row cannot be merged.
        /// </summary>
        private static List<string[]> PrepareProvidedData(List<(Column, int)> mapping, List<string[]> rows, Flavor flavor, CreateConfigurationResult result)
        {
            // These indices are positions in the mapping, and so in each output row; they are not
            // CSV column numbers. A value of -1 means the column is unmapped.
            int assetIdIndex = mapping.IndexFitting(pair =>
                object.Equals(pair.Item1, Column.AssetID));
            // For the Property flavor, the location never takes part in the row key.
            int locationIdIndex = flavor == Flavor.Property ? -1 : 
                mapping.IndexFitting(pair => object.Equals(pair.Item1, Column.LocationID));
            int quantityIndex = mapping.IndexFitting(pair =>
                object.Equals(pair.Item1, Column.Quantity));

                
            var keyIndices = new Dictionary<(string, string), int>();
            var resultRows = new List<string[]>(rows.Count);
            for (int row = 0; row < rows.Count; row++)
            {
                var line = rows[row];
                var outLine = new string[mapping.Count];
                int i = 0;
                foreach (var (column, index) in mapping)
                {
                    // Every value is trimmed; TypeStr values are otherwise left unchanged.
                    var value = line[index].Trim();
                    switch (column.Type)
                    {
                        // Optional types keep an empty cell as it is. Any other value goes through
                        // goto case and is checked like the required type.
                        case ColumnType.TypeOptInt:
                            if (value.Length == 0)
                                break;
                            goto case ColumnType.TypeInt;
                        case ColumnType.TypeInt:
                            // A value that is not a number is reported and replaced: with empty
                            // for TypeOptInt, with "1" for TypeInt. An empty TypeInt cell also
                            // ends up here.
                            if (!int.TryParse(value, out int _))
                            {
                                result.Problems.Add($"Hodnota na řádku {row + 1} ve sloupci {index + 1} není číslo.\r\nBude použita výchozí hodnota.");
                                if (column.Type == ColumnType.TypeOptInt)
                                    value = "";
                                else
                                    value = "1";
                            }
                            break;
                        case ColumnType.TypeOptBool:
                            if (value.Length == 0)
                                break;
                            goto case ColumnType.TypeBool;
                        case ColumnType.TypeBool:
                            // Matching uses the lowercased text. A fixed set of tokens is
                            // normalized to "true" or "false".
                            value = value.ToLower();
                            switch (value)
                            {
                                case "true":
                                case "1":
                                case "ano":
                                case "y":
                                case "yes":
                                    value = "true";
                                    break;
                                case "false":
                                case "0":
                                case "ne":
                                case "n":
                                case "no":
                                    value = "false";
                                    break;
                                // Unrecognized text is reported and replaced with "" or "false";
                                // this includes an empty TypeBool cell.
                                default:
                                    result.Problems.Add($"Hodnota na řádku {row + 1} ve sloupci {index + 1} není logická hodnota.\r\nBude použita výchozí hodnota.");
                                    if (column.Type == ColumnType.TypeOptBool)
                                        value = "";
                                    else
                                        value = "false";
                                    break;
                            }
                            break;
                    }

                    outLine[i++] = value;
                }

                var assetId = assetIdIndex >= 0 ? outLine[assetIdIndex] : "";
                var locationId = locationIdIndex >= 0 ? outLine[locationIdIndex] : "";
                // Rows are identified by asset ID plus location ID. When neither column is mapped,
                // every row shares the key ("", ""), so any second row counts as a duplicate.
                var key = (assetId, locationId);
                if (keyIndices.TryGetValue(key, out int existingIndex))
                {
                    // A duplicate is merged only when a quantity column exists and both quantities
                    // parse as integers. The new quantity is then added to the kept row, so 2 then
                    // 3 gives one row with "5". Otherwise the whole preparation fails.
                    if (quantityIndex >= 0 && int.TryParse(resultRows[existingIndex][quantityIndex], out int existingCount) &&
                        int.TryParse(outLine[quantityIndex], out int currentCount))
                    {
                        result.Problems.Add(
                            $"Na řádku {row + 1} se znovu objevuje položka z řádku {existingIndex + 1} - řádky byly sjednoceny.");
                        resultRows[existingIndex][quantityIndex] = (existingCount + currentCount).ToString();
                        continue;
                    }

                    result.Success = CreateConfigurationResult.Result.DuplicateEntries;
                    result.Problems.Add($"Na řádku {row + 1} se znovu objevuje položka z řádku {existingIndex + 1}.");

                    return null;
                }

                // Records where the first row for each key sits in the output, so that later
                // duplicates can be merged into it.
                keyIndices[key] = resultRows.Count;
                resultRows.Add(outLine);
            }
            return resultRows;
        }

        /// <summary>
        /// Generates a JSON config for a specific column mapping and writes it to an output stream
        /// </summary>
        public CreateConfigurationResult CreateConfigurationJsonData(Stream outputStream, Flavor flavor)
        {
            var result = new CreateConfigurationResult();
            var csvData = ProvidedCsvData;
            var writer = new JsonTextWriter(new StreamWriter(outputStream, Encoding.UTF8));
            writer.WriteStartObject();

            writer.WritePropertyName("columns");
            writer.WriteStartObject();
            // Blind mode is chosen exactly when no CSV is loaded.
            var mapping = CreateOutputColumnMapping(csvData == null);
            foreach (var pair in mapping)
            {
                writer.WritePropertyName(pair.Item1.Name);
                writer.WriteValue(pair.Item2);
            }
            writer.WriteEndObject();
            writer.WritePropertyName("csvSeparator");
            if (csvData == null)
            {
                // Without CSV data the object ends after the separator, which defaults to a comma.
                writer.WriteValue(",");
            }
            else
            {
                // The detected separator char is written as a one-character string.
                writer.WriteValue(csvData.Separator);

                var inColumnMapping = CreateProvidedColumnMapping();
                if (inColumnMapping == null)
                {
                    result.Success = CreateConfigurationResult.Result.UnmappedColumns;
                    // This early return, and the one after row preparation, skip the closing
                    // writes and the flush. That leaves the JSON object in the stream unfinished,
                    // so only the result tells the caller what happened.
                    return result;
                }

                writer.WritePropertyName("providedColumns");
                writer.WriteStartArray();
                foreach (var pair in inColumnMapping)
                {
                    writer.WriteValue(pair.Item1.Name);
                }
                writer.WriteEndArray();

                // AssetID
                var assetIdIndex = GetProvidedDataIndexFor(Column.AssetID);
                // Descriptions are written only when both the ID header and the description header
                // are mapped. The indices here are raw CSV column numbers, not mapping positions.
                var assetDescriptionIndex = GetProvidedDataIndexFor(Column.AssetDescription);
                if (assetIdIndex != null && assetDescriptionIndex != null)
                {
                    var assetIdDescriptions = ExtractDescriptions(csvData.ColumnData, assetIdIndex.Value,
                        assetDescriptionIndex.Value, result.AssetIdsWithMultipleDescriptions);
                    writer.WritePropertyName("providedAssetDescriptions");
                    writer.WriteStartObject();
                    foreach (var idToDescPair in assetIdDescriptions)
                    {
                        writer.WritePropertyName(idToDescPair.Key);
                        writer.WriteValue(idToDescPair.Value);
                    }
                    writer.WriteEndObject();
                }
                
                // LocationId
                var locationIdIndex = GetProvidedDataIndexFor(Column.LocationID);
                var locationDescriptionIndex = GetProvidedDataIndexFor(Column.LocationName);
                if (locationIdIndex != null && locationDescriptionIndex != null)
                {
                    var locationIdDescriptions = ExtractDescriptions(csvData.ColumnData, locationIdIndex.Value,
                        locationDescriptionIndex.Value, result.LocationIdsWithMultipleDescriptions);
                    writer.WritePropertyName("providedLocationDescriptions");
                    writer.WriteStartObject();
                    foreach (var idToDescPair in locationIdDescriptions)
                    {
                        writer.WritePropertyName(idToDescPair.Key);
                        writer.WriteValue(idToDescPair.Value);
                    }
                    writer.WriteEndObject();
                }

                // Rows are checked only after the description objects have been written.
                var outputData = PrepareProvidedData(inColumnMapping, csvData.ColumnData, flavor, result);
                // A null result always comes with DuplicateEntries already set, so checking
                // Success covers both cases.
                if (outputData == null || result.Success != CreateConfigurationResult.Result.Success)
                {
                    return result;
                }

                // Each row is written as an array of strings in providedColumns order.
                writer.WritePropertyName("providedData");
                writer.WriteStartArray();
                foreach (var row in outputData)
                {
                    writer.WriteStartArray();
                    foreach (var val in row)
                    {
                        writer.WriteValue(val);
                    }
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
            }


            writer.WriteEndObject();
            writer.Flush();
            return result;
        }

        public bool IsLicensed(string deviceId, Flavor flavor)
        {
            // A device with no recorded key is unlicensed. A recorded key is checked again against
            // the requested flavor each time, so a key for another flavor gives false.
            if (!ReaderIDsToLicenseKeys.TryGetValue(deviceId, out string licenseKey))
                return false;
            return LicenseKeyManager.IsLicenseValid(LicenseKeyManager.FormatLicenseKey(licenseKey, false), flavor) == LicenseKeyManager.KeyValidity.Valid;
        }

        public enum LicenseAttemptResult
        {
            /// <summary>
            /// License key is valid
            /// </summary>
            Ok,
            /// <summary>
            /// License key is invalid
            /// </summary>
            InvalidKey,
            /// <summary>
            /// License key is valid as a license key, but isn't for this type of the app
            /// </summary>
            InvalidKeyWrongFlavor,
            /// <summary>
            /// A license key is already assigned to a device
            /// </summary>
            AlreadyUsedKey
        }

        public LicenseAttemptResult License(string deviceId, string licenseKey, Flavor flavor)
        {
            var formattedKey = LicenseKeyManager.FormatLicenseKey(licenseKey, false);
            // An invalid key is rejected before the table is consulted.
            switch (LicenseKeyManager.IsLicenseValid(formattedKey, flavor))
            {
                case LicenseKeyManager.KeyValidity.Valid:
                    break;
                case LicenseKeyManager.KeyValidity.Invalid:
                    return LicenseAttemptResult.InvalidKey;
                case LicenseKeyManager.KeyValidity.InvalidWrongFlavor:
                    return LicenseAttemptResult.InvalidKeyWrongFlavor;
            }

            // Any device already holding this formatted key blocks it. This includes the same
            // device asking again with its own key.
            if (ReaderIDsToLicenseKeys.ContainsValue(formattedKey))
            {
                return LicenseAttemptResult.AlreadyUsedKey;
            }

            // Replaces any key the device held before.
            ReaderIDsToLicenseKeys[deviceId] = formattedKey;
            return LicenseAttemptResult.Ok;
        }
    }
}
