/*
 * Serializes a Column reference in JSON as its Index, with -1 standing for null, and reads such a
 * number back as the shared instance from Column.Columns. ManagerData registers it on its
 * serializer.
 */
using System;
using Newtonsoft.Json;

namespace CYTEREX.Data
{
    class ColumnJsonConverter : JsonConverter<Column>
    {
        public override Column ReadJson(JsonReader reader, System.Type objectType, Column existingValue,
                                        bool hasExistingValue,
                                        JsonSerializer serializer)
        {
            if (reader.TokenType != JsonToken.Integer)
            {
                throw new JsonException(string.Format("Expected integer, got {0}", reader.TokenType));
            }
            int columnIndex;
            switch (reader.Value)
            {
                // Json.NET's text reader reports integer tokens as long; the int case also accepts
                // readers that yield Int32.
                case long n:
                    columnIndex = (int)n;
                    break;
                case int n:
                    columnIndex = n;
                    break;
                default:
                    throw new JsonException(string.Format("Value is of unknown type: {0}",
                                                          reader.Value.GetType()));
            }
            // Accepts -1 up to Columns.Length - 1. For example, 7 reads as LocationIDChange, -1
            // reads as null, and 15 throws instead of indexing past the array.
            if (columnIndex < -1 || columnIndex >= Column.Columns.Length)
            {
                throw new JsonException(string.Format("Index {0} is out of range", columnIndex));
            }
            return columnIndex == -1 ? null : Column.Columns[columnIndex];
        }

        public override void WriteJson(JsonWriter writer, Column value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteValue(-1);
            }
            else
            {
                writer.WriteValue(value.Index);
            }
        }
    }
}
