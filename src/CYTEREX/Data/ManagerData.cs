/*
 * Holds the application's persisted settings: the selected flavor tab and one FlavorData each for
 * Property and Goods. They are saved to and loaded from a JSON file under App.RootDataFile through
 * one shared Json.NET serializer that writes columns as indices. Load does not throw for a
 * missing, unreadable or incomplete file; it logs the problem and builds defaults from the column
 * flags instead. Save likewise logs failures rather than throwing.
 */
using System;
using System.IO;
using System.Linq;
using CYTEREX.Util;
using Newtonsoft.Json;
using NLog;
using JalveRix;

namespace CYTEREX.Data
{
    public class ManagerData
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Load and Save share this serializer. The static constructor adds ColumnJsonConverter
        /// before either can run, so Column values are read and written as indices.
        /// </summary>
        private static readonly JsonSerializer Serializer = JsonSerializer.Create();

        static ManagerData()
        {
            Serializer.Converters.Add(new ColumnJsonConverter());
        }

        public Flavor SelectedTab = Flavor.Property;
        public FlavorData Property = new FlavorData();
        public FlavorData Goods = new FlavorData();

        /// <summary>
        /// Maps a flavor to its FlavorData; any value other than Property or Goods throws.
        /// </summary>
        public FlavorData Data(Flavor flavor)
        {
            switch (flavor)
            {
                case Flavor.Property:
                    return Property;
                case Flavor.Goods:
                    return Goods;
                default:
                    throw new ArgumentOutOfRangeException(nameof(flavor), flavor, null);
            }
        }

        private static string GetDefaultPath()
        {
            // The file holds JSON text despite its extension.
            return Path.Combine(App.RootDataFile, "data.bin");
        }

        #region Load

        public static ManagerData Load()
        {
            return Load(GetDefaultPath());
        }

        public static ManagerData Load(string file)
        {
            Log.Info("Loading ManagerData from {0}", file);

            if (File.Exists(file))
            {
                try
                {
                    using (var reader = new JsonTextReader(new StreamReader(File.OpenRead(file))))
                    {
                        var data = Serializer.Deserialize<ManagerData>(reader);
                        // A null result, such as from a file containing JSON null, or a missing
                        // flavor section is treated like a parse failure. The catch below logs it
                        // and the code falls through to build defaults.
                        if (data?.Goods == null || data.Property == null)
                        {
                            throw new Exception("Loaded ManagerData is obviously corrupted");
                        }
                        Log.Info("ManagerData loaded");
                        return data;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to load serialized items");
                }
            }

            // Default data initialization

            var defaultData = new ManagerData();
            // Defaults are built per column and flavor. A column enabled for the flavor always
            // gets an input mapping under its own name. Unless it is DisabledByDefault, it is
            // enabled for output, and also for input unless it is NeverInInput. For example,
            // AssetStatusChange becomes output-only for Property, and Quantity is both input and
            // output for Goods.
            foreach (var column in Column.Columns)
            {
                if (column.Has(ColumnFlag.EnableProperty))
                {
                    if (!column.Has(ColumnFlag.DisabledByDefault))
                    {
                        if (!column.Has(ColumnFlag.NeverInInput))
                            defaultData.Property.InEnabledColumns.Add(column);
                        defaultData.Property.OutEnabledColumns.Add(column);
                    }
                    defaultData.Property.InColumnMappings[column] = column.ToString();
                }
                if (column.Has(ColumnFlag.EnableGoods))
                {
                    if (!column.Has(ColumnFlag.DisabledByDefault))
                    {
                        if (!column.Has(ColumnFlag.NeverInInput))
                            defaultData.Goods.InEnabledColumns.Add(column);
                        defaultData.Goods.OutEnabledColumns.Add(column);
                    }
                    defaultData.Goods.InColumnMappings[column] = column.ToString();
                }
            }

            Log.Info("Default ManagerData created");
            return defaultData;
        }

        #endregion

        #region Save

        public static void Save(ManagerData data)
        {
            Save(GetDefaultPath(), data);
        }

        public static void Save(string file, ManagerData data)
        {
            // A null argument is ignored, leaving any existing file untouched.
            if (data == null)
                return;

            Log.Info("Saving ManagerData to {0}", file);

            try
            {
                // FileMode.Create truncates an existing file, so the file ends up holding only the
                // new serialization.
                using (var writer = new JsonTextWriter(new StreamWriter(File.Open(file, FileMode.Create))))
                {
                    Serializer.Serialize(writer, data);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to save serialized items");
            }
        }

        #endregion
    }
}
