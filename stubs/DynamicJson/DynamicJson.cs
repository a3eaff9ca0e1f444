// Stand-in for the missing outside assembly DynamicJson (Codeplex.Data.DynamicJson): only the
// members that ObsaDex.KeyValidation calls, with the JSON reading and writing done by System.Text.Json.
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Codeplex.Data
{
    public class DynamicJson : DynamicObject, IEnumerable<KeyValuePair<string, object>>
    {
        private readonly JsonElement _element;

        private DynamicJson(JsonElement element)
        {
            _element = element;
        }

        /// <summary>
        /// The JSON of the object's public properties, in declaration order.
        /// </summary>
        public static string Serialize(object obj)
        {
            return JsonSerializer.Serialize(obj, obj.GetType());
        }

        public static dynamic Parse(string json)
        {
            using (var document = JsonDocument.Parse(json))
            {
                return new DynamicJson(document.RootElement.Clone());
            }
        }

        public static dynamic Parse(Stream stream)
        {
            using (var document = JsonDocument.Parse(stream))
            {
                return new DynamicJson(document.RootElement.Clone());
            }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;
            if (_element.ValueKind != JsonValueKind.Object || !_element.TryGetProperty(binder.Name, out var property))
            {
                return false;
            }
            result = ToValue(property);
            return true;
        }

        /// <summary>
        /// The top-level fields of an object, in document order.
        /// </summary>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _element.EnumerateObject()
                .Select(property => new KeyValuePair<string, object>(property.Name, ToValue(property.Value)))
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static object ToValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // Here an integer that fits a long comes back as a long and only other numbers
                    // as a double. Codeplex's DynamicJson gives every JSON number as a double.
                    return element.TryGetInt64(out var integer) ? (object)integer : element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                default:
                    return new DynamicJson(element);
            }
        }
    }
}
