/*
 * Binding commands: input bindings set properties on a step object from its execution context, and
 * output bindings copy from a step into an instance.
 */
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Funs;

namespace Brabevik.FunFlows.Definitions;

public interface ICmdBindFunInput
{
    string CmdKind { get; }

    Task ApplyAsync(IFun fun, FunExecutionContext ctx);
}

public interface ICmdBindOutput
{
    string CmdKind { get; }

    Task ApplyAsync(IFun fun, FlowInstance instance);
}
