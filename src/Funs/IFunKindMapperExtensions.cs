/*
 * Helpers that fill a fun-kind mapper. A kind string can be given, derived from the type by a
 * caller's function, or left to default to the type's full name. Assembly scanning registers each
 * exported IFun implementation that is concrete and non-generic, and the builtin scan covers the
 * assembly holding SubFlowFun.
 */
using System.Reflection;
using Brabevik.FunFlows.Definitions;

namespace Brabevik.FunFlows.Funs;

public static class IFunKindMapperExtensions
{
	public static string GetDefaultFunTypeName(this Type funClrType)
	{
		// The full name includes the namespace, e.g. type Foo in namespace A.B maps to the kind
		// "A.B.Foo".
		return funClrType.FullName!;
	}

	public static IEnumerable<Type> GetAssemblyExportedFunTypes(Assembly assembly)
	{
		return assembly
			.GetExportedTypes()
			.Where(t => typeof(IFun).IsAssignableFrom(t) &&
			            !t.IsAbstract &&
			            !t.IsInterface &&
			            !t.IsGenericType
			);
	}
	public static IFunKindMapper RegisterFunKind<TFunType>(this IFunKindMapper mapper, string funKind)
	{
		return mapper.RegisterFunKind(funKind, typeof(TFunType));
	}

	public static IFunKindMapper RegisterFunKind<TFunType>(this IFunKindMapper mapper,
		Func<Type, string>? mapFunClrTypeToFunKind = null)
	{
		var funType = typeof(TFunType);
		var funKind = mapFunClrTypeToFunKind == null ? GetDefaultFunTypeName(funType) : mapFunClrTypeToFunKind(funType);

		return mapper.RegisterFunKind<TFunType>(funKind);
	}

	public static IFunKindMapper ScanAssemblyFunKinds(this IFunKindMapper mapper, Assembly assembly,
		Func<Type, string>? mapFunClrTypeToFunKind = null)
	{
		foreach (var funType in GetAssemblyExportedFunTypes(assembly))
		{
			var funKind = mapFunClrTypeToFunKind == null
				? GetDefaultFunTypeName(funType)
				: mapFunClrTypeToFunKind(funType);
			// With the dictionary mapper, two scanned types that map to the same kind leave only
			// the one registered last.
			mapper.RegisterFunKind(funKind, funType);
		}

		return mapper;
	}

	public static IFunKindMapper ScanBuiltinFunKinds(this IFunKindMapper mapper,
		Func<Type, string>? mapFunClrTypeToFunKind = null)
	{
		return mapper.ScanAssemblyFunKinds(typeof(SubFlowFun).Assembly, mapFunClrTypeToFunKind);
	}
}
