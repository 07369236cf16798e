/*
 * Builds a new step object on every call, so no property values carry over between execute and
 * resume; only what is stored on the instance carries over.
 */
namespace Brabevik.FunFlows.Funs;
using System;
using Brabevik.FunFlows.Utils;
using Microsoft.Extensions.DependencyInjection;

public class TransientFunResolver : IFunResolver
{
    private readonly IFunKindMapper _funKindMapper;
    public TransientFunResolver(IFunKindMapper funKindMapper)
    {
        _funKindMapper = funKindMapper;
    }

    public IFun ResolveFun(FunExecutionContext ctx, Brabevik.FunFlows.Definitions.FunDescriptor descriptor)
    {
        var funKind = descriptor.FunKind;
        var clrType = _funKindMapper.MapFunKindToClrType(funKind);
        // A mapped type that is not an IFun makes the call throw.
        return ActivatorUtilities.CreateInstance(ctx.FlowExecutionContext.ServiceProvider, clrType) as IFun
            ?? throw new Exception($"{funKind}所映射成的类型{clrType}并非{nameof(IFun)}!");
    }
}
