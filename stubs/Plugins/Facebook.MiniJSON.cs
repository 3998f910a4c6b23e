// Stand-in for the Facebook SDK's MiniJSON: parses with Newtonsoft.Json into dictionaries, lists, long, double, string and bool.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Facebook.MiniJSON
{
	public static class Json
	{
		public static object Deserialize(string json)
		{
			if (json == null)
				return null;
			try
			{
				return Convert(JToken.ReadFrom(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None }));
			}
			catch (JsonReaderException)
			{
				return null;
			}
		}

		static object Convert(JToken token)
		{
			switch (token.Type)
			{
				case JTokenType.Object:
					return ((JObject)token).Properties().ToDictionary(p => p.Name, p => Convert(p.Value));
				case JTokenType.Array:
					return token.Select(Convert).ToList();
				case JTokenType.Integer:
					return token.Value<long>();
				case JTokenType.Float:
					return token.Value<double>();
				case JTokenType.Boolean:
					return token.Value<bool>();
				case JTokenType.Null:
					return null;
				default:
					return token.ToString();
			}
		}
	}
}
