// Stand-in for LitJson's JsonMapper (JSON library): maps JSON to and from public fields and properties by their exact
// names, handing on to System.Text.Json; numbers are read leniently, missing members keep their defaults.
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LitJson
{
	public static class JsonMapper
	{
		private static readonly JsonSerializerOptions options = MakeOptions();

		private static JsonSerializerOptions MakeOptions()
		{
			JsonSerializerOptions result = new JsonSerializerOptions();
			result.IncludeFields = true;
			result.PropertyNameCaseInsensitive = false;
			result.NumberHandling = JsonNumberHandling.AllowReadingFromString;
			result.Converters.Add(new NumberConverter<int>());
			result.Converters.Add(new NumberConverter<long>());
			result.Converters.Add(new NumberConverter<float>());
			result.Converters.Add(new NumberConverter<double>());
			result.Converters.Add(new DateTimeConverter());
			return result;
		}

		public static string ToJson(object obj)
		{
			return JsonSerializer.Serialize(obj, obj == null ? typeof(object) : obj.GetType(), options);
		}

		// Empty or unreadable text gives the default (null for a class), which the callers check for.
		public static T ToObject<T>(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
				return default(T);
			try
			{
				return JsonSerializer.Deserialize<T>(json, options);
			}
			catch (JsonException)
			{
				// LitJson's own ToObject throws its JsonException on malformed text rather than
				// giving the default.
				return default(T);
			}
		}

		private sealed class NumberConverter<T> : JsonConverter<T>
		{
			public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
			{
				double value;
				switch (reader.TokenType)
				{
					// Null gives zero here, while LitJson throws when null meets a non-nullable
					// number.
					case JsonTokenType.Null:
						return default(T);
					case JsonTokenType.True:
					case JsonTokenType.False:
						value = reader.GetBoolean() ? 1 : 0;
						break;
					// A quoted number, like a boolean above, is read as a number here; LitJson
					// throws on such a type mismatch.
					case JsonTokenType.String:
						string text = reader.GetString();
						if (string.IsNullOrWhiteSpace(text))
							return default(T);
						if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
							throw new JsonException("'" + text + "' is not a number");
						break;
					case JsonTokenType.Number:
						long whole;
						if (typeof(T) == typeof(long) && reader.TryGetInt64(out whole))
							return (T)(object)whole;
						value = reader.GetDouble();
						break;
					default:
						throw new JsonException("a number was expected, not " + reader.TokenType);
				}
				if (typeof(T) == typeof(int))
					return (T)(object)(int)Math.Truncate(value);
				if (typeof(T) == typeof(long))
					return (T)(object)(long)Math.Truncate(value);
				if (typeof(T) == typeof(float))
					return (T)(object)(float)value;
				return (T)(object)value;
			}

			public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
			{
				if (value is int)
					writer.WriteNumberValue((int)(object)value);
				else if (value is long)
					writer.WriteNumberValue((long)(object)value);
				else if (value is float)
					writer.WriteNumberValue((float)(object)value);
				else
					writer.WriteNumberValue((double)(object)value);
			}
		}

		private sealed class DateTimeConverter : JsonConverter<DateTime>
		{
			public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
			{
				if (reader.TokenType == JsonTokenType.Null)
					return default(DateTime);
				DateTime value;
				if (reader.TokenType == JsonTokenType.String && reader.TryGetDateTime(out value))
					return value;
				string text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
				if (text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value))
					return value;
				if (string.IsNullOrWhiteSpace(text) && reader.TokenType == JsonTokenType.String)
					return default(DateTime);
				throw new JsonException("a date was expected");
			}

			public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
			{
				writer.WriteStringValue(value.ToString("o", CultureInfo.InvariantCulture));
			}
		}
	}
}
