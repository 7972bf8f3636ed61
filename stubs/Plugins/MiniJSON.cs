// Stand-in for MiniJSON (namespace MiniJSON, static class Json), the small JSON helper shipped with
// Unity plugins. Reading and writing are handed on to System.Text.Json.
// Deserialize gives Dictionary<string, object>, List<object>, string, long (integral numbers),
// double (other numbers), bool or null; text that is not JSON gives null.
// Serialize writes strings, chars, bools, numbers (enums as their numbers), IDictionary as objects,
// any other IEnumerable as arrays and null; any other object as the string of its ToString().
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MiniJSON {
	public static class Json {
		public static object Deserialize(string json) {
			if (json == null) {
				return null;
			}
			try {
				using (JsonDocument document = JsonDocument.Parse(json)) {
					return ToObject(document.RootElement);
				}
			} catch (JsonException) {
				return null;
			}
		}

		static object ToObject(JsonElement element) {
			switch (element.ValueKind) {
			case JsonValueKind.Object:
				Dictionary<string, object> dict = new Dictionary<string, object>();
				foreach (JsonProperty property in element.EnumerateObject()) {
					dict[property.Name] = ToObject(property.Value);
				}
				return dict;
			case JsonValueKind.Array:
				List<object> list = new List<object>();
				foreach (JsonElement item in element.EnumerateArray()) {
					list.Add(ToObject(item));
				}
				return list;
			case JsonValueKind.String:
				return element.GetString();
			case JsonValueKind.Number:
				long integral;
				if (element.GetRawText().IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && element.TryGetInt64(out integral)) {
					return integral;
				}
				return element.GetDouble();
			case JsonValueKind.True:
				return true;
			case JsonValueKind.False:
				return false;
			default:
				return null;
			}
		}

		public static string Serialize(object obj) {
			using (MemoryStream stream = new MemoryStream()) {
				using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) {
					Write(writer, obj);
				}
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		static void Write(Utf8JsonWriter writer, object value) {
			switch (value) {
			case null:
				writer.WriteNullValue();
				break;
			case string s:
				writer.WriteStringValue(s);
				break;
			case char c:
				writer.WriteStringValue(c.ToString());
				break;
			case bool b:
				writer.WriteBooleanValue(b);
				break;
			case Enum e:
				writer.WriteNumberValue(Convert.ToInt64(e));
				break;
			case float f:
				writer.WriteNumberValue(f);
				break;
			case double d:
				writer.WriteNumberValue(d);
				break;
			case decimal m:
				writer.WriteNumberValue(m);
				break;
			case ulong u:
				writer.WriteNumberValue(u);
				break;
			case int or long or short or byte or sbyte or ushort or uint:
				writer.WriteNumberValue(Convert.ToInt64(value));
				break;
			case IDictionary dict:
				writer.WriteStartObject();
				foreach (DictionaryEntry entry in dict) {
					writer.WritePropertyName(entry.Key.ToString());
					Write(writer, entry.Value);
				}
				writer.WriteEndObject();
				break;
			case IEnumerable list:
				writer.WriteStartArray();
				foreach (object item in list) {
					Write(writer, item);
				}
				writer.WriteEndArray();
				break;
			default:
				writer.WriteStringValue(value.ToString());
				break;
			}
		}
	}
}
