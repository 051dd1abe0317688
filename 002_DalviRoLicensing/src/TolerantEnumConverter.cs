using System;
using System.Globalization;
using Newtonsoft.Json;

namespace DalviRo.Licensing
{
    /// <summary>
    /// Deserializes a JSON value into one of the licensing enums, accepting it
    /// either as a string (case-insensitive) or as a number. Anything outside the
    /// enum's defined values - e.g. a value added by a newer server this build
    /// doesn't know about yet - maps to the converter's fallback member instead of
    /// throwing JsonSerializationException and failing the deserialization of an
    /// otherwise-valid response.
    /// </summary>
    public abstract class TolerantEnumConverter<TEnum> : JsonConverter where TEnum : struct, Enum
    {
        private readonly TEnum _fallback;

        protected TolerantEnumConverter(TEnum fallback)
        {
            _fallback = fallback;
        }

        public override bool CanConvert(Type objectType)
        {
            // Nullable forms are claimed too, so a missing value can come back as null instead of
            // the fallback.
            return objectType == typeof(TEnum) || Nullable.GetUnderlyingType(objectType) == typeof(TEnum);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            bool isNullable = Nullable.GetUnderlyingType(objectType) != null;

            switch (reader.TokenType)
            {
                case JsonToken.Null:
                case JsonToken.Undefined:
                    // JSON null becomes null only for a nullable target; a non-nullable one gets
                    // the fallback.
                    return isNullable ? (object)null : _fallback;

                case JsonToken.String:
                    var raw = reader.Value as string;
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        return isNullable ? (object)null : _fallback;
                    }

                    // The IsDefined check is needed because TryParse accepts any numeric string,
                    // such as "99", even when no member has that value.
                    return Enum.TryParse(raw.Trim(), ignoreCase: true, out TEnum parsed) && Enum.IsDefined(typeof(TEnum), parsed)
                        ? (object)parsed
                        : _fallback;

                case JsonToken.Integer:
                    var numeric = Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture);
                    // Enum.ToObject wraps any number without checking it, so 42 becomes an
                    // undefined TEnum until IsDefined rejects it.
                    var fromNumber = (TEnum)Enum.ToObject(typeof(TEnum), numeric);
                    return Enum.IsDefined(typeof(TEnum), fromNumber) ? (object)fromNumber : _fallback;

                default:
                    // Floats, objects and arrays map to the fallback without being read further.
                    return _fallback;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // Values are written as member names, which the string branch above reads back
            // case-insensitively.
            writer.WriteValue(value.ToString());
        }
    }

    public sealed class TolerantLicenseTypeConverter : TolerantEnumConverter<LicenseType>
    {
        public TolerantLicenseTypeConverter() : base(LicenseType.Unknown) { }
    }

    public sealed class TolerantLicenseResultCodeConverter : TolerantEnumConverter<LicenseResultCode>
    {
        public TolerantLicenseResultCodeConverter() : base(LicenseResultCode.Unknown) { }
    }
}
