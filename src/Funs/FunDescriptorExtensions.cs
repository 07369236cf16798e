/*
 * Turns a fun descriptor into a live fun and moves data in and out of it. Activation resolves the
 * fun through the flow context's resolver and copies the descriptor's extra JSON values onto
 * same-named properties. It then runs the input bind commands and calls SetUpAsync. On exit, the
 * output bind commands write into the flow instance.
 */
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Flows;
using Newtonsoft.Json.Linq;

namespace Brabevik.FunFlows.Funs;

public static class FunDescriptorExtensions
{
	private static bool ActivateCore(this FunDescriptor descriptor, FunExecutionContext ctx, out IFun fun)
	{
		var funResolver = ctx.FlowExecutionContext.FunResolver;
		fun = funResolver.ResolveFun(ctx, descriptor);
		// A fun that already has a descriptor is returned as is, so its extras are not copied
		// again; ActivateAsync still binds inputs and runs setup on it.
		if (fun.Descriptor != null) // If previous resolvent has assigned descriptor.
		{
			return false;
		}

		fun.Descriptor = descriptor;

		if (descriptor.Extras != null)
		{
			var funType = fun.GetType();
			foreach (var extProp in descriptor.Extras)
			{
				var propKey   = extProp.Key;
				var jtokenVal = extProp.Value;

				// fun 上有对应的属性
				var funProp = funType.GetProperty(propKey);
				if (funProp != null)
				{
					var propType = funProp.PropertyType;
					var propVal  = jtokenVal.ToObject(propType);
					funProp.SetValue(fun, propVal);
				}
			}
		}

		return false;
	}
	
	public static async Task<IFun> ActivateAsync(this FunDescriptor descriptor, FunExecutionContext ctx)
	{
		descriptor.ActivateCore(ctx, out var fun);
		
		await descriptor.BindInputsAsync(ctx, fun);
		await fun.SetUpAsync(ctx);

		return fun;
	}
	
	
	public static async Task BindInputsAsync(this FunDescriptor descriptor, FunExecutionContext ctx, IFun fun)
	{
		foreach (var cmd in descriptor.BindInputCmds)
		{
			await cmd.ApplyAsync(fun, ctx);
		}
	}

	public static async Task BindOutputsAsync(this FunDescriptor descriptor, FlowInstance instance, IFun fun)
	{
		foreach (var cmd in descriptor.BindOutputCmds)
		{
			await cmd.ApplyAsync(fun, instance);
		}
	}
	

	public static async Task ExitAsync(this FunDescriptor descriptor, FlowInstance instance, IFun fun)
	{
		await descriptor.BindOutputsAsync(instance, fun);
	}
}
