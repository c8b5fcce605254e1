/*
 * Loads a delimited text file into a header array and a list of rows. A file is refused (null)
 * when it has no header or when any row's cell count differs from the header's. Load reads the
 * first row as the header, then reads rows until the reader returns null. Only after that does it
 * ask the reader for the separator and the ambiguity flag, so both reflect the whole file. The
 * private constructor makes the header names unique before the instance is built, and FlavorData
 * later finds columns by these rewritten names.
 */
using System.Collections.Generic;
using CYTEREX.Util;

namespace CYTEREX.Data
{
    public class CsvData
    {
        private CsvData()
        {
        }

        private CsvData(string[] columnNames, List<string[]> columnData, char separator, bool ambiguousLoad)
        {
            for (int i = 0; i < columnNames.Length; i++)
            {
                var newName = columnNames[i].Trim();
                // A blank header cell gets a fixed placeholder name, which then goes through the
                // same de-duplication as any other name.
                if (newName.Length == 0)
                    newName = "NEPOJMENOVANY";

                var name = newName;
                int index = 0;

                bool nameIsFree = true;
                // Each name is compared with the earlier names after they were renamed. The
                // candidates are the trimmed name, then name_1, name_2 and so on. With i earlier
                // names, at most i candidates can collide, so i+1 tries always reach a free one.
                // For example, headers "A", "A", " A " become "A", "A_1", "A_2".
                for (int checkTry = 0; checkTry < i + 1; checkTry++)
                {
                    for(int j = 0; j < i; j++)
                        if (columnNames[j] == name)
                        {
                            nameIsFree = false;
                            break;
                        }

                    if (!nameIsFree)
                    {
                        index++;
                        name = newName + "_" + index;
                        nameIsFree = true;
                        continue;
                    }

                    break;
                }

                // The passed array is rewritten in place and then kept as ColumnNames.
                columnNames[i] = name;
            }
            ColumnNames = columnNames;
            ColumnData = columnData;
            Separator = separator;
            AmbiguousLoad = ambiguousLoad;
        }

        public string[] ColumnNames;
        public List<string[]> ColumnData;
        public char Separator;
        public bool AmbiguousLoad;

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
        
        public static CsvData Load(string path)
        {
            using (var csvReader = new CsvReader(path))
            {
                var columnNames = csvReader.ReadRow();
                int line = 1;
                if (columnNames == null || columnNames.Length == 0)
                {
                    Log.Warn("CSV at {0} has no header", path);
                    return null;
                }
                var columnData = new List<string[]>();
                while (true)
                {
                    var row = csvReader.ReadRow();
                    line++;
                    if (row == null)
                        break;

                    if (row.Length != columnNames.Length)
                    {
                        Log.Warn("Row at line {0} of {1} has wrong length", line, path);
                        return null;
                    }
                    columnData.Add(row);
                }

                return new CsvData(columnNames, columnData, csvReader.Separator, csvReader.HasAmbiguousCells);
            }
        }
    }
}
