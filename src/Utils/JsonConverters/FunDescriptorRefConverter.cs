/*
 * Reads and writes fun references that are either an id reference or a full descriptor. An object
 * with a FunKind property becomes a FunDescriptor, read with the calling serializer so its
 * settings apply; any other object becomes a FunIdRef. Writing picks the type through the value's
 * Match.
 */
using Brabevik.FunFlows.Definitions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brabevik.FunFlows.Utils.JsonConverters;


public class FunDescriptorRefConverter : JsonConverter
{
	public override bool CanConvert(Type objectType)
	{
		return typeof(IFunDescriptorRef) == objectType;
	}

	public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
	{
		var obj = JToken.ReadFrom(reader);
		var hasFunKindProp = obj.SelectToken("FunKind") != null;
		if (!hasFunKindProp)
		{
			return obj.ToObject<FunIdRef>()!;
		}

		return obj.ToObject<FunDescriptor>(serializer)!;
	}

	public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
	{
		// A value that is not an IFunDescriptorRef, including null, writes nothing.
		if(value is IFunDescriptorRef funDescriptor)
		{
			var type = funDescriptor.Match(
				id => typeof(FunIdRef),
				desc => typeof(FunDescriptor)
			);

			serializer.Serialize(writer, value, type);
		}
	}
}
