/*
 * Adds the in-memory definition and instance stores to the builder's services as singletons, so
 * stored data lives as long as the container.
 */
using System.Collections.Concurrent;
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Flows;
using Microsoft.Extensions.DependencyInjection;

namespace Brabevik.FunFlows.Storages;

public static class InMemoryRepoServiceExtensions
{

	public static FunFlowOptionBuilder AddFunFlowInMemoryStorage(this FunFlowOptionBuilder builder)
	{
		builder.Services.AddSingleton<IFlowDefinitionRepo, InMemoryFlowDefinitionRepo>();
		builder.Services.AddSingleton<IFlowInstanceRepo, InMemoryFlowInstanceRepo>();
		return builder;
	}
}
