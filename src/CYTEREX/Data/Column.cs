/*
 * Defines the fixed set of inventory data columns as static singleton instances. Each column
 * carries a type, a flag set, a description and, optionally, the column it depends on. Static
 * initializers run in declaration order, so the private constructor hands out Index 0 to 14 from a
 * shared counter. Columns lists the same instances in the same order, which makes Columns[i].Index
 * equal i. Equality, hashing and ordering all use Index alone, and ColumnTypeConverter turns a
 * column into its index as text and back wherever a string form is needed.
 */
using System.ComponentModel;
using System.Globalization;

namespace CYTEREX.Data
{
    /// <summary>
    /// The attribute makes TypeDescriptor-based code use ColumnTypeConverter, so a column is
    /// written as the text of its index. Json.NET, for example, does this when it writes a
    /// dictionary key.
    /// </summary>
    [TypeConverter(typeof(ColumnTypeConverter))]
    public class Column : System.IComparable<Column>
    {
        /// <summary>
        /// The constructor is the only reader of this counter. Static fields initialize in textual
        /// order and this one precedes every column, so AssetID gets 0 and the counter ends at 15
        /// after Remark.
        /// </summary>
        private static int _nextIndex = 0;

        /// <summary>
        /// This is the column's position in Columns and the only field used by Equals, GetHashCode,
        /// CompareTo and both converters. Persisted data stores this number, so reordering or
        /// inserting columns changes which column old data refers to.
        /// </summary>
        public readonly int Index;
        public readonly string Name;
        public readonly ColumnType Type;
        /// <summary>
        /// Bit set of ColumnFlag values, read only through Has.
        /// </summary>
        private readonly ColumnFlag flags;
        public readonly string Description;
        /// <summary>
        /// The related column, or null. It must name a column declared above this one, because a
        /// static field declared later is still null when this initializer runs.
        /// </summary>
        public readonly Column DependsOn;

        public static readonly Column
            AssetID = new Column(name: "AssetID",
                                 type: ColumnType.TypeStr,
                                 flags: ColumnFlag.EnableGoods
                                        | ColumnFlag.EnableProperty
                                        | ColumnFlag.ForceInput
                                        | ColumnFlag.ForceOutput,
                                 description: "Strojový kód inventářní položky (např. čárový kód výrobku)");

        public static readonly Column
            AssetDescription = new Column(name: "AssetDescription",
                                          type: ColumnType.TypeStr,
                                          flags: ColumnFlag.EnableGoods
                                                 | ColumnFlag.EnableProperty
                                                 | ColumnFlag.IsDescription
                                                 | ColumnFlag.DisableWhenBlind,
                                          description: "Lidem čitelný popis položky specifikované polem AssetID",
                                          dependsOn: AssetID);

        public static readonly Column
            AssetStatus = new Column(name: "AssetStatus",
                                     type: ColumnType.TypeOptInt,
                                     flags: ColumnFlag.EnableProperty,
                                     description: "Stav položky, nabývá hodnot 1 až 5, jako ve škole");

        /// <summary>
        /// NeverInInput keeps this column out of the default Property input columns while
        /// DisableWhenBlind and the other flags leave it enabled for output.
        /// </summary>
        public static readonly Column
            AssetStatusChange = new Column(name: "AssetStatusChange",
                                           type: ColumnType.TypeOptBool,
                                           flags: ColumnFlag.EnableProperty
                                                  | ColumnFlag.NeverInInput
                                                  | ColumnFlag.DisableWhenBlind,
                                           description:
                                           "Nastaveno na 'true' pokud se AssetStatus změnil z původní hodnoty, jinak 'false'",
                                           dependsOn: AssetStatus);

        /// <summary>
        /// Quantity is enabled for the Goods flavor only, so ManagerData's defaults put it in the
        /// Goods input and output lists but in neither Property list.
        /// </summary>
        public static readonly Column
            Quantity = new Column(name: "Quantity",
                                  type: ColumnType.TypeInt,
                                  flags: ColumnFlag.EnableGoods | ColumnFlag.ForceOutput,
                                  description: "Množství položky v kusech");

        public static readonly Column
            LocationID = new Column(name: "LocationID",
                                    type: ColumnType.TypeStr,
                                    flags: ColumnFlag.EnableGoods | ColumnFlag.EnableProperty,
                                    description:
                                    "Strojový kód umístění, kde se položka nachází (např. čárový kód skladu)");


        public static readonly Column
            LocationName = new Column(name: "LocationName",
                                      type: ColumnType.TypeStr,
                                      flags: ColumnFlag.EnableGoods
                                             | ColumnFlag.EnableProperty
                                             | ColumnFlag.IsDescription
                                             | ColumnFlag.DisableWhenBlind,
                                      description: "Lidem čitelný popis umístění specifikovaného polem LocationID",
                                      dependsOn: LocationID);

        public static readonly Column
            LocationIDChange = new Column(name: "LocationIDChange",
                                          type: ColumnType.TypeBool,
                                          flags: ColumnFlag.EnableProperty
                                                 | ColumnFlag.NeverInInput
                                                 | ColumnFlag.DisableWhenBlind,
                                          description:
                                          "Nastaveno na 'true' pokud byla položka přesunuta (zaznamenána na jiném LocationID než původně), jinak 'false'",
                                          dependsOn: LocationID);

        public static readonly Column
            OldLocationID = new Column(name: "OldLocationID",
                                       type: ColumnType.TypeStr,
                                       flags: ColumnFlag.EnableProperty
                                              | ColumnFlag.NeverInInput
                                              | ColumnFlag.DisableWhenBlind,
                                       description:
                                       "Pokud byla položka přesunuta (změnilo se LocationID), obsahuje původní LocationID, jinak prázdné",
                                       dependsOn: LocationID);

        public static readonly Column
            PersonResponsibleName = new Column(name: "PersonResponsibleName",
                                               type: ColumnType.TypeStr,
                                               flags: ColumnFlag.EnableProperty | ColumnFlag.DisableWhenBlind,
                                               description: "Jméno osoby, která je za tuto položku zodpovědná");

        public static readonly Column
            PersonResponsibleSurname = new Column(name: "PersonResponsibleSurname",
                                                  type: ColumnType.TypeStr,
                                                  flags: ColumnFlag.EnableProperty | ColumnFlag.DisableWhenBlind,
                                                  description:
                                                  "Příjmení osoby, která je za tuto položku zodpovědná");

        public static readonly Column
            UserID = new Column(name: "UserID",
                                type: ColumnType.TypeStr,
                                flags: ColumnFlag.EnableGoods | ColumnFlag.EnableProperty | ColumnFlag.NeverInInput,
                                description:
                                "Kód osoby provádějící inventuru nastavený na čtečce před začátkem inventury");

        public static readonly Column
            CheckingMethod = new Column(name: "CheckingMethod",
                                        type: ColumnType.TypeInt,
                                        flags: ColumnFlag.EnableProperty | ColumnFlag.ForceOutput
                                                                         | ColumnFlag.NeverInInput,
                                        description:
                                        "Způsob, jakým byl kód položky (AssetID) při inventuře zadán - 1 = čtečkou, 2 = ručně");

        public static readonly Column
            ErrorDescription = new Column(name: "ErrorDescription",
                                          type: ColumnType.TypeStr,
                                          flags: ColumnFlag.EnableGoods
                                                 | ColumnFlag.EnableProperty
                                                 | ColumnFlag.ForceOutput
                                                 | ColumnFlag.NeverInInput,
                                          description:
                                          "Pokud se při čtení položky vyskytnou nesrovnalosti, jsou čtečkou zaznamenány zde.");

        public static readonly Column
            Remark = new Column(name: "Remark",
                                type: ColumnType.TypeStr,
                                flags: ColumnFlag.EnableGoods | ColumnFlag.EnableProperty | ColumnFlag.NeverInInput,
                                description: "Prostor pro libovolné poznámky při inventuře");

        /// <summary>
        /// The order here must match declaration order so that Columns[i].Index == i, because both
        /// converters look columns up by that index. With these 15 entries, valid indices run from
        /// 0 to 14.
        /// </summary>
        public static readonly Column[] Columns = {
            AssetID,
            AssetDescription,
            AssetStatus,
            AssetStatusChange,
            Quantity,
            LocationID,
            LocationName,
            LocationIDChange,
            OldLocationID,
            PersonResponsibleName,
            PersonResponsibleSurname,
            UserID,
            CheckingMethod,
            ErrorDescription,
            Remark,
        };

        /// <summary>
        /// The constructor is private, so the static fields above are the only instances and two
        /// equal columns are always the same object. Each call takes the next counter value; for
        /// example, the fifth call (Quantity) gets Index 4.
        /// </summary>
        private Column(string name, ColumnType type, ColumnFlag flags, string description, Column dependsOn = null)
        {
            Index = _nextIndex++;
            Name = name;
            Type = type;
            this.flags = flags;
            Description = description;
            DependsOn = dependsOn;
        }

        public bool Has(ColumnFlag flag)
        {
            // Returns true if any bit of flag is set, so a combined argument tests any-of. For
            // example, Quantity.Has(EnableGoods | EnableProperty) is true even though only
            // EnableGoods is set.
            return (flags & flag) != 0;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Compares by Index only; any argument that is not a Column, including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Column column)
            {
                return Index == column.Index;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Index;
        }

        /// <summary>
        /// Sorts columns in declaration order, for example AssetID (0) before Remark (14).
        /// </summary>
        public int CompareTo(Column other)
        {
            return Index.CompareTo(other.Index);
        }
    }

    /// <summary>
    /// Converts between a column and the decimal text of its Index.
    /// </summary>
    class ColumnTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, System.Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, System.Type destinationType)
        {
            return destinationType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // Parses the value as an integer and indexes Columns, so "6" gives LocationName. Text
            // that is not a number, or a number outside 0 to 14, makes this throw.
            return Column.Columns[System.Convert.ToInt32(value)];
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value,
                                         System.Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                // The inverse of ConvertFrom: LocationName becomes "6".
                return ((Column)value).Index.ToString();
            }
            // Any other target type falls back to the base TypeConverter behaviour.
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
