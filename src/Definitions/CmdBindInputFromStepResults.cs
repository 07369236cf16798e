/*
 * Reads a JSON record stored by an earlier step, optionally narrows it with a JSON path, converts
 * it to the destination property's type and assigns it on the fun. Each failure ends in an
 * exception.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Definitions;
using Brabevik.FSharpExtensions;

namespace Brabevik.FunFlows.Definitions{
    public record CmdBindInputFromStepResults(
        string DstPropName,
        string FromStepId,
        string RecordKey,
        string? PropPath
    )
        :ICmdBindFunInput
    {

        public string CmdKind => CmdBindInputKinds.CmdBindInputFromStepResults;

        public Task ApplyAsync(IFun dstFun, FunExecutionContext ctx)
        {
            var stepResult = ctx.Instance.GetStepResultAsResult(FromStepId, RecordKey);
            if(stepResult.IsError){
                throw new Exception(stepResult.ErrorValue);
            }
            // SelectToken returns null for a path with no match, and the next check turns that
            // into an exception.
            var token = (this.PropPath == null) 
                    ? (stepResult.ResultValue) 
                    : stepResult.ResultValue.SelectToken(this.PropPath);

            if(token == null){
                throw new Exception($"Step({FromStepId})结果中尚无相关结果");
            }

            var t = dstFun.GetType();
            var prop = t.GetProperty(this.DstPropName) ?? throw new Exception(t.Name + "没有" + this.DstPropName + "属性");
            var ptype = prop.PropertyType;
            // ToObject does the conversion, e.g. a token 42 bound to an int property becomes 42.
            var propVal = token.ToObject(ptype);
            prop.SetValue(dstFun,propVal);
            return Task.CompletedTask;
        }
    }
}
