using Brabevik.FunFlows.Funs;

namespace Brabevik.FunFlows.Definitions;

public partial record CmdBindInputFromFun
{
    /// <summary>
    /// Reads from the step object that SrcFunId left in the memory-cached resolver for this
    /// instance, so the flow must run with that resolver and the source step must have run.
    /// </summary>
    public Task ApplyAsync(IFun dstFun, FunExecutionContext ctx)
    {
        var srcFun = (ctx.FlowExecutionContext.FunResolver as IMemoryCachedFunResolver)?.GetExistingFun(ctx.Definition.Id, ctx.Instance.Id, this.SrcFunId)
            ?? throw new Exception($"BindInputFromFun 错误：找不到FunId={this.SrcFunId}的Fun对象");
        var value = GetSubPropByPath(srcFun, this.SrcPropPath?.Split('.') ?? []);

        var t = dstFun.GetType();
        (t.GetProperty(this.ThisPropName) ?? throw new Exception(t.Name + "没有" + this.ThisPropName + "属性")).SetValue(dstFun, value);
        return Task.CompletedTask;
    }
}
