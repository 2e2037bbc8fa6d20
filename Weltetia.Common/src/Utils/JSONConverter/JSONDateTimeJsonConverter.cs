/*
 * Serializes DateTime values to JSON as invariant "yyyy-MM-ddTHH:mm:ss" strings and reads them
 * back. On reading, dates Json.NET has already recognised are passed through, with a
 * DateTimeOffset reduced to its DateTime. Plain strings go through DateTimeHelper.ParseTime.
 */
using System;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.Globalization;

using Newtonsoft.Json;





namespace Weltetia.Common.Utils.JSONConverter
{
    public class JSONDateTimeJsonConverter : JsonConverter
    {
        #region Private Static Fields

        // Following date format would be written to JSON as a string.
        private const string DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss";

        #endregion


        #region JsonConverter Implementation

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is DateTime)
            {
                // Drops fractions of a second and any offset or kind marker. For example,
                // 14:05:09.750 is written as "T14:05:09".
                writer.WriteValue(((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture));
            }
            else
            {
                // Any value that is not a DateTime is written as a JSON null literal.
                writer.WriteRaw("null");
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Date)
            {
                return reader.Value is DateTimeOffset ? ((DateTimeOffset)reader.Value).DateTime : reader.Value;
            }

            // Null, number and other non-string tokens are rejected with a generic message.
            if (reader.TokenType != JsonToken.String)
            {
                throw new Exception(
                    string.Format("We experienced an unexpected error in parsing date. Please try again or contact your administrator."));
            }

            return DateTimeHelper.ParseTime(reader.Value.ToString());
        }

        public override bool CanConvert(Type objectType)
        {
            // typeof(DateTime) is not assignable from typeof(DateTime?), so only plain DateTime
            // members use this converter.
            return typeof(DateTime).IsAssignableFrom(objectType);
        }

        #endregion
    }
}
