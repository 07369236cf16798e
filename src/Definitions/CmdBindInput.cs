/*
 * Input bindings that fill a property of a fun before it runs. One reads a nested property from
 * another fun's object; the other sets a fixed object value by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using Brabevik.FunFlows.Flows;
using Microsoft.FSharp.Core;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Brabevik.FunFlows.Funs;
using Brabevik.FSharpExtensions;

namespace Brabevik.FunFlows.Definitions
{

    /// 数据绑定
    public partial record CmdBindInputFromFun(
        string ThisPropName,
        string SrcFunId,
        string? SrcPropPath = null
    )
        : ICmdBindFunInput
    {
        public string CmdKind => CmdBindInputKinds.CmdBindInputFromFun;

        /// <summary>
        /// Walks paths left to right, e.g. ["Order","Id"] reads src.Order, then Order.Id. If an
        /// intermediate value is null, it throws naming the path read so far; a null final value is
        /// returned as is.
        /// </summary>
        private object GetSubPropByPath(object src, string[] paths)
        {
            object currObj = src;
            // Empty on the first step, so a missing top-level property is reported with an empty
            // parent name.
            string prevProp = string.Empty;
            for (int i = 0; i < paths.Length; i++)
            {
                var propName = paths[i];
                if (currObj == null)
                {
                    var failPath = paths.Take(i);
                    throw new Exception($"BindInputFromFun 错误：{string.Join(".", failPath)}为 null! 无法继续获取深层属性: {propName}");
                }
                currObj = GetProperty(prevProp, currObj, propName);

                prevProp = propName;
            }
            return currObj;
        }

        private object GetProperty(string parent, object src, string prop)
        {
            var propInfo = src.GetType().GetProperty(prop) ?? throw new Exception($"BindInputFromFun 错误：{parent}中找不到属性{prop}");
            return propInfo.GetValue(src, null)!;
        }

    }

    public record CmdBindInputFromObject(
        string DstPropName,
        object Value
        )
        : ICmdBindFunInput
    {
        public string CmdKind => CmdBindInputKinds.CmdBindInputFromObject;

        public Task ApplyAsync(IFun dstFun, FunExecutionContext ctx)
        {
            var t = dstFun.GetType();
            (t.GetProperty(this.DstPropName) ?? throw new Exception(t.Name + "没有" + this.DstPropName + "属性")).SetValue(dstFun, this.Value);
            return Task.CompletedTask;
        }
    }
}
