/*
 * Reads and writes flow definitions as compact JSON with Newtonsoft.Json, using converters that
 * pick the concrete bind command types from their CmdKind. One serializer, built in the
 * constructor, serves every call.
 */
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Utils.JsonConverters;
using Newtonsoft.Json;

namespace Brabevik.FunFlows.Utils;

public class DefinitionSerializer : IFlowDefinitionSerde
{
	public JsonSerializer Serializer { get; }

	public DefinitionSerializer()
	{
		var settings = new JsonSerializerSettings
		{
			ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
			Formatting = Formatting.None
		};
		settings.Converters.Add(new BindInputCmdsConverter());
		settings.Converters.Add(new BindOutputCmdsConverter());
		this.Serializer = JsonSerializer.Create(settings);
	}

	public string Serialize(FlowDefinition definition)
	{
		using var sw = new StringWriter();
		this.Serializer.Serialize(sw, definition);
		return sw.ToString();
	}

	public FlowDefinition? Deserialize(string str)
	{
		using var reader = new JsonTextReader(new StringReader(str));
		return this.Serializer.Deserialize<FlowDefinition>(reader);
	}

	public FlowDefinition? Deserialize(JsonTextReader reader, string defPropName)
	{
		while (reader.Read())
		{
			// Scans forward token by token to the first property with this name at any depth, then
			// reads its value as a definition; if none is found, it returns null.
			if (reader.TokenType == JsonToken.PropertyName && (string)reader.Value! == defPropName)
			{
				reader.Read();
				return this.Serializer.Deserialize<FlowDefinition>(reader);
			}
		}

		return null;
	}
}
