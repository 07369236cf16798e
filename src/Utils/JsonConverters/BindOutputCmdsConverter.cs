/*
 * Lets polymorphic output bind commands round-trip through JSON. Reading loads the token, looks up
 * its CmdKind property and builds the concrete command type that kind maps to. Writing serializes
 * the value as the type its CmdKind maps to. It applies only where the declared type is exactly
 * ICmdBindOutput.
 */
using System.Reflection;
using Brabevik.FunFlows.Definitions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brabevik.FunFlows.Utils.JsonConverters;


public class BindOutputCmdsConverter : JsonConverter
{

	public override bool CanConvert(Type objectType)
	{
		return typeof(ICmdBindOutput) == objectType;
	}


	public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
	{
		var obj = JToken.ReadFrom(reader);
		var cmdKind = obj.SelectToken(nameof(ICmdBindOutput.CmdKind));
		// A JSON object with no CmdKind property is read as null rather than raising an error.
		if (cmdKind == null)
		{
			return null;
		}
		var concreteCmdType = CmdBindOutputKinds.ResolveBindOutputCmdClrType((string)cmdKind);
		
		return this.DeserializeCmd(obj, concreteCmdType);
	}

	private ICmdBindOutput? DeserializeCmd(JToken json, Type type)
	{
		// Finds JToken's parameterless generic ToObject by reflection and closes it over the
		// resolved runtime type.
		var toobjectMethod = typeof(JToken).GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => m.Name == nameof(JToken.ToObject) && m.GetParameters().Length == 0 && m.IsGenericMethod).FirstOrDefault()?.MakeGenericMethod(type);
		return (ICmdBindOutput?)toobjectMethod?.Invoke(json, null);
	}

	public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
	{
		var obj = value as ICmdBindOutput;
		var type = CmdBindOutputKinds.ResolveBindOutputCmdClrType(obj.CmdKind);
		
		serializer.Serialize(writer, obj, type);
	}
}
