/*
 * A Newtonsoft.Json converter that reads order items by their kind. It loads each JSON object,
 * checks its type field and builds a CompoundItem, a ProductItem or, for any other or missing
 * type, a plain Item. CanWrite is false, so Json.NET writes items with its default handling rather
 * than WriteJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class ItemConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(Item).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null becomes a null list entry, not an empty Item.
            if (reader.TokenType == JsonToken.Null)
                return null;

			// The whole object is loaded first so that the type field can be read before the
			// target class is chosen.
			var jsonObject = JObject.Load(reader);
			var type = (string) jsonObject["type"];

            // The comparison ignores case, so "compound" and "COMPOUND" both select CompoundItem.
            if (string.Equals(type, Item.CompoundType, StringComparison.OrdinalIgnoreCase))
                return jsonObject.ToObject<CompoundItem>(serializer);

            if (string.Equals(type, Item.ProductType, StringComparison.OrdinalIgnoreCase))
                return jsonObject.ToObject<ProductItem>(serializer);

            return jsonObject.ToObject<Item>(serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value, value.GetType());
        }
    }
}
