/*
 * Reads JSON booleans leniently. A value may arrive as true or false, as a string such as "True",
 * or as a number, and is always written back as a plain JSON boolean. Any other token type throws
 * JsonException.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvera.Api
{
    internal class BooleanJsonConverter : JsonConverter<bool>
    {
        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        {
            writer.WriteBooleanValue(value);
        }

        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch(reader.TokenType)
            {
                case JsonTokenType.True:
                    return true;

                case JsonTokenType.False:
                    return false;

                case JsonTokenType.String:
                    // bool.TryParse ignores case and surrounding whitespace, so "TRUE" and " false
                    // " parse, while "1" or "yes" throw.
                    if (!bool.TryParse(reader.GetString(), out var boolResult))
                        throw new JsonException();

                    return boolResult;

                case JsonTokenType.Number:
                    // Any non-zero integer is true: 0 gives false, while 5 or -1 give true.
                    if (reader.TryGetInt64(out var longResult))
                        return Convert.ToBoolean(longResult);

                    // Non-integer numbers are true unless zero, so 0.5 gives true. A number that
                    // cannot be read as a double yields false instead of throwing.
                    return reader.TryGetDouble(out var doubleResult) && Convert.ToBoolean(doubleResult);

                default:
                    throw new JsonException();
            }
        }
    }
}
