/*
 * Keeps a string-to-type table of fun kinds: registering a kind again overwrites the earlier type,
 * and mapping an unregistered kind throws.
 */
using Brabevik.FunFlows.Definitions;

namespace Brabevik.FunFlows.Funs;

internal class DictBasedFunKindMapper : IFunKindMapper
{
	protected virtual IDictionary<string, Type> Mappings { get; } = new Dictionary<string, Type>();
	
	public IFunKindMapper RegisterFunKind(string funKind, Type funType)
	{
		Mappings[funKind] = funType;
		return this;
	}

	public Type MapFunKindToClrType(string funKind)
	{
		if (Mappings.TryGetValue(funKind, out var funClrType))
		{
			return funClrType;
		}

		throw new Exception($"找不到Fun类型为{funKind}的Type!");
	} 
	
}
