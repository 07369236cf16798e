/*
 * Registers the flow engine's services in a dependency injection container as singletons and
 * returns a builder that carries the same service collection. Storage extensions take that builder
 * to chain more registrations. The generic overload picks which fun resolver backs IFunResolver;
 * the other two overloads choose the transient or memory-cached one.
 */
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Brabevik.FunFlows;

/// <summary>
/// Extension methods such as the storage ones take this builder and add to its Services, which lets
/// registrations chain after the core ones.
/// </summary>
public class FunFlowOptionBuilder(IServiceCollection services)
{
	public IServiceCollection Services { get; } = services;
}

public static class FlowServiceCollectionExtensions
{
	public static FunFlowOptionBuilder AddFunFlowServices<TFunResolver>(this IServiceCollection services)
		where TFunResolver : class, IFunResolver
	{
		var builder = new FunFlowOptionBuilder(services);
		// core flow services
		services.AddSingleton<IFunInvoker, FunInvoker>();
		services.AddSingleton<IFlowInvoker, FlowInvoker>();
		services.AddSingleton<IFlowFactory, FlowFactory>();
		services.AddSingleton<IFlowDefinitionSerde, DefinitionSerializer>();
		// funkind mapper
		services.AddSingleton<IFunKindMapper, DictBasedFunKindMapper>();
		// Plain Add is used, so calling this twice registers a second resolver, and single-service
		// resolution then returns the last one added.
		services.AddSingleton<IFunResolver, TFunResolver>();
		return builder;
	}

	public static FunFlowOptionBuilder AddFunFlowServices(this IServiceCollection services)
	{
		return AddFunFlowServices<TransientFunResolver>(services);
	}
	
	public static FunFlowOptionBuilder AddFunFlowServicesWithMemoryCachedFunResolver(this IServiceCollection services)
	{
		// The cached resolver is registered under its own interface too, so it can be injected
		// directly: both interfaces give the one object the flows use.
		services.AddSingleton<IMemoryCachedFunResolver>(sp => (IMemoryCachedFunResolver)sp.GetRequiredService<IFunResolver>());
		// The factory above runs only when the service is first resolved, so registering it before
		// this IFunResolver registration still works.
		return AddFunFlowServices<MemoryCachedFunResolver>(services);
	}
}
