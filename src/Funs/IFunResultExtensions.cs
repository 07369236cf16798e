/*
 * Builders a step calls to produce its result: goto, recur, suspend or next. Lookups search
 * context.Definition.Funs by FunIdentifier with SingleOrDefault. A duplicated id therefore throws
 * InvalidOperationException, and a missing id throws ArgumentException here.
 */
namespace Brabevik.FunFlows.Funs;

using System;
using System.Collections.Generic;
using System.Linq;
using Brabevik.FunFlows.Utils;
using Brabevik.FunFlows.Definitions;

public static class IFunResultExtensions{
    public static IFunResult Goto(this IFun fun, FunExecutionContext context, FunDescriptor descriptor, bool cacheFunDescriptor = false){
        return new GotoResult(descriptor){
            CacheFunDescriptor = cacheFunDescriptor
        };
    }

    /// <summary>
    /// Resolves the id in the flow definition first and then delegates to the descriptor overload
    /// with cacheFunDescriptor left false.
    /// </summary>
    public static IFunResult Goto(this IFun fun, FunExecutionContext context, string nextId){
        var next = context.Definition.Funs.SingleOrDefault(i => i.FunIdentifier == nextId);
        if(next == null){
            throw new ArgumentException($"当前FunId=" + nextId + "，但是工作流定义中无找到相关描述！");
        }
        return fun.Goto(context, next);
    }

    public static IFunResult Recur(this IFun fun, FunExecutionContext context, bool cacheFunDescriptor = false){
        var funId = fun.GetIdentifier();
        // The step's own Descriptor wins; the definition is searched only when it is null.
        var existing = fun.Descriptor ?? context.Definition.Funs.SingleOrDefault(i=>i.FunIdentifier == funId);
        if(existing == null){
            throw new ArgumentException($"当前FunId=" + funId + "，但是工作流定义中无找到相关描述！");
        }
        // Recur carries no argument, so RecurResult.Argument is null.
        return new RecurResult(existing, null){
            CacheFunDescriptor = cacheFunDescriptor
        };
    }

    public static IFunResult Suspend(this IFun fun, FunExecutionContext context, string signalName, bool cacheFunDescriptor = false){
        // Same resolution as Recur; the descriptor found is the one FunInvoker will block under
        // signalName.
        var descriptor = fun.Descriptor ?? context.Definition.Funs.SingleOrDefault(i => i.FunIdentifier == fun.GetIdentifier());
        if(descriptor == null){
            throw new ArgumentException($"当前FunId=" + fun.GetIdentifier() + "，但是工作流定义中无找到相关描述！");
        }
        return new SuspendResult(descriptor, signalName){
            CacheFunDescriptor = cacheFunDescriptor
        };
    }

    public static IFunResult Next(this IFun fun, FunExecutionContext context){
        // With no explicit condition, only transitions whose Condition equals "__AUTO_NEXT__" are
        // followed.
        return fun.Next(context, "__AUTO_NEXT__");
    }

    public static IFunResult Next(this IFun fun, FunExecutionContext context, string condition){
        return new NextResult(context.Definition, fun, new List<string>{condition});
    }

    public static IFunResult Next(this IFun fun, FunExecutionContext context, IList<string> conditions){
        return new NextResult(context.Definition, fun, conditions);
    }
}
