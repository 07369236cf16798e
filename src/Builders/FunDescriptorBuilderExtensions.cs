/*
 * Extension helpers that wrap each input or output binding in its command record and hand it to
 * WithInput or WithOutput, returning the same builder so calls can be chained.
 */
using Newtonsoft.Json.Linq;
using Brabevik.FunFlows.Definitions;
namespace Brabevik.FunFlows.Builders
{
    public static class FunDescriptorBuilderExtensions
    {

        public static IFunDescriptorBuilder Then(this IFunDescriptorBuilder builder, string targetId)
        {
            // Then is a transition under the fixed condition "__AUTO_NEXT__" to targetId.
            return builder.When("__AUTO_NEXT__", targetId);
        }

        /// <summary>
        /// <para>将Flow上下文指定位置记录的值作为属性的值</para>
        /// </summary>
        /// <param name="srcStepId">StepId</param>
        /// <param name="recordKey" > Record的Key</param>
        /// <param name="subpath" > 如果结果还是个对象，就用subpath取子属性值</param>
        public static IFunDescriptorBuilder WithInputFromStepResults(this IFunDescriptorBuilder builder,
            string thisPropName,
            string srcStepId,
            string recordKey,
            string? subpath = null
        )
        {
            // subpath becomes the command's PropPath. When the binding is applied, it is used as a
            // JSON path into the stored record, and a null subpath takes the whole record.
            var globalInputBinder = new CmdBindInputFromStepResults(thisPropName, srcStepId, recordKey, subpath);
            return builder.WithInput(globalInputBinder);
        }

        /// <summary>
        /// 将一个值作为输入绑定到指定属性
        /// </summary>
        /// <param name="value">fixed 值</param>
        public static IFunDescriptorBuilder WithInputFromValue(this IFunDescriptorBuilder builder, string thisPropName, object value)
        {
            // The value is later set on the property by reflection without conversion, so it must
            // already be assignable to that property's type.
            var globalInputBinder = new CmdBindInputFromObject(thisPropName, value);
            return builder.WithInput(globalInputBinder);
        }


        /// <summary>
        /// 将执行结果指定属性作为输出配置到记录
        /// </summary>
        public static IFunDescriptorBuilder WithPropOutputToStepResults(this IFunDescriptorBuilder builder,
            string recordKey,
            string fromPropName)
        {
            var binding = new CmdBindPropOutputToStepResults(recordKey, fromPropName);
            return builder.WithOutput(binding);
        }

        /// <summary>
        /// 将一个固定值输出到步骤结果
        /// </summary>
        public static IFunDescriptorBuilder WithValueOutputToStepResults(this IFunDescriptorBuilder builder,
            string recordKey,
            JToken value)
        {
            // The token is stored under recordKey as given, and a null token is written as a JSON
            // null.
            var binding = new CmdBindValueToStepResults(recordKey, value);
            return builder.WithOutput(binding);
        }
    }
}
