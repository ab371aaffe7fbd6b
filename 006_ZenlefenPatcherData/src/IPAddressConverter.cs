/*
 * Json.NET converter that writes an IPAddress as its text form and reads it back with
 * IPAddress.Parse.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenlefen.Patcher.Data
{
	public class IPAddressConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(IPAddress);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			IPAddress ipAddress = (IPAddress)value;
			writer.WriteValue(ipAddress.ToString());
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			JToken token = JToken.Load(reader);
            // Parse throws on text that is not a valid address, so bad input surfaces as an
            // exception during deserialization.
            return IPAddress.Parse(token.Value<string>());
		}
	}
}
