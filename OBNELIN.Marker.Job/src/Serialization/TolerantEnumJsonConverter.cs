/*
 * Reads plain and nullable enums without failing on unrecognised input. A string is matched to a
 * member name ignoring case. A flags string is accepted when each ", "-separated part is a name.
 * An integer is accepted when it is below the count of declared values. Anything else becomes the
 * first member named None or Unknown, or the first member, or null for a nullable target. Writing
 * emits ToString text.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace OBNELIN.Marker.Job.Serialization
{
    [UsedImplicitly]
    class TolerantEnumJsonConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            bool isNullable = IsNullableType(objectType);
            var enumType = isNullable ? Nullable.GetUnderlyingType(objectType) : objectType;

            if (enumType == null) return null;

            string[] names = Enum.GetNames(enumType);

            if(reader.TokenType == JsonToken.String)
            {
                var enumText = reader.Value?.ToString() ?? string.Empty;

                if(!string.IsNullOrEmpty(enumText))
                {
                    // CurrentCultureIgnoreCase lets "red" match "Red", following the current
                    // culture's casing rules.
                    string match = names.FirstOrDefault(n => string.Equals(n, enumText, StringComparison.CurrentCultureIgnoreCase));

                    if(match is not null)
                        return Enum.Parse(enumType, match);
                }

                // A combined flags text such as "A, B" fails the single-name match above; it is
                // split on ", " exactly, so "A,B" stays one part and does not match.
                if (enumType.CustomAttributes.Any(x => x.AttributeType == typeof(FlagsAttribute)))
                {
                    var enumTexts = enumText.Split(new String[] { ", " }, StringSplitOptions.None);
                    if (enumTexts.All(x => names.Any(n => string.Equals(n, x, StringComparison.CurrentCultureIgnoreCase))))
                        return Enum.Parse(enumType, enumText);
                }
            }
            else if (reader.TokenType == JsonToken.Integer)
            {
                // Only int- and long-backed enums are handled here; other underlying types go to
                // the fallback.
                if(Enum.GetUnderlyingType(enumType) == typeof(int))
                {
                    var intValue = Convert.ToInt32(reader.Value);
                    var enumValues = (int[])Enum.GetValues(enumType);

                    // The raw number is compared with the count of declared values, not the values
                    // themselves: with three declared values 2 passes and 3 falls to the fallback.
                    if (enumValues.Length > intValue)
                        return intValue; 
                }

                else if (Enum.GetUnderlyingType(enumType) == typeof(long))
                {
                    var longValue = Convert.ToInt64(reader.Value);
                    var enumValues = (long[])Enum.GetValues(enumType);

                    if (enumValues.Length > longValue)
                        return longValue;
                }
            }

            // JSON null and any other token kinds also end up here.
            if (!isNullable)
            {
                // Takes the first name, in GetNames order, that equals None or Unknown ignoring
                // case, otherwise the first name.
                string defaultName = names.FirstOrDefault(n => string.Equals(n, "None", StringComparison.CurrentCultureIgnoreCase) || string.Equals(n, "Unknown", StringComparison.CurrentCultureIgnoreCase)) ?? names.First();
                return Enum.Parse(enumType, defaultName);
            }

            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // ToString gives the member name, or for flags combinations the names joined with ",
            // ", which the string branch reads back.
            writer.WriteValue(value.ToString());
        }

        public override bool CanConvert(Type objectType)
        {
            // A Nullable of an enum qualifies because the check is made on its underlying type.
            var enumType = IsNullableType(objectType) ? Nullable.GetUnderlyingType(objectType) : objectType;
            return enumType?.IsEnum ?? false;
        }

        private bool IsNullableType(Type t)
        {
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);
        }
    }
}
