/*
 * Maps the kind strings returned by each binding command's CmdKind to the CLR record types, and
 * defines the two output commands that write to a flow instance's step results. Resolution goes
 * through a private Match switch for each set of kinds. The lambdas passed by the resolvers must
 * stay in the same order as Match's parameters, or kinds would resolve to the wrong type. Both
 * output commands keep results in a two-level map, keyed by fun identifier and then by record key,
 * and create the inner dictionary the first time a fun writes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Brabevik.FunFlows.Funs;

namespace Brabevik.FunFlows.Definitions
{
    public static class CmdBindInputKinds{
        
        /// <summary>
        /// These values are what CmdKind returns and what the resolvers accept; matching is exact
        /// and case-sensitive.
        /// </summary>
        public const string CmdBindInputFromStepResults = "FromStepResults";
        public const string CmdBindInputFromObject      = "FromObject";
        public const string CmdBindInputFromFun         = "FromFun";
        public const string CmdBindInputCsScript        = "CsScript";

        private static T Match<T>(
            this string cmdKind,
            Func<T> mapBindFromCsScript,
            Func<T> mapBindStepResults,
            Func<T> mapBindFromFun,
            Func<T> mapBindFromObject
        ){
            // Only the chosen factory is invoked. Any other string, including null, throws
            // NotImplementedException.
            return cmdKind switch{
                CmdBindInputCsScript                    =>  mapBindFromCsScript(),
                CmdBindInputFromStepResults             =>  mapBindStepResults(),
                CmdBindInputFromFun                     =>  mapBindFromFun(),
                CmdBindInputFromObject                  =>  mapBindFromObject(),
                _                                       =>  throw new NotImplementedException()
            };
        }

        internal static Type ResolveBindInputCmdClrType(string kind){
            // For example, "FromObject" hits the fourth case and yields
            // typeof(CmdBindInputFromObject).
            return kind.Match(
                () => typeof(CmdBindInputCsScript),
                () => typeof(CmdBindInputFromStepResults),
                () => typeof(CmdBindInputFromFun),
                () => typeof(CmdBindInputFromObject)
            );
        }
    }

    public static class CmdBindOutputKinds{
        public const string OutputPropToStepResultsCmd = "OutputPropToStepResults";

        public const string OutputValueToStepResultsCmd = "OutputValueToStepResults";

        private static T Match<T>(
            this string cmdKind,
            Func<T> mapOutputPropToStepResultsCmd,
            Func<T> mapOutputValueToStepResultsCmd
        ){
            return cmdKind switch{
                OutputPropToStepResultsCmd      => mapOutputPropToStepResultsCmd(),
                OutputValueToStepResultsCmd     => mapOutputValueToStepResultsCmd(),
                _                               => throw new NotImplementedException()
            };
        }

        internal static Type ResolveBindOutputCmdClrType(string kind){
            // "OutputValueToStepResults" resolves to CmdBindValueToStepResults, and
            // "OutputPropToStepResults" resolves to CmdBindPropOutputToStepResults.
            return kind.Match(
                () => typeof(CmdBindPropOutputToStepResults),
                () => typeof(CmdBindValueToStepResults)
            );
        }
    }

    public record CmdBindPropOutputToStepResults(string RecordKey, string FromProp)
        : ICmdBindOutput
    {
        public string CmdKind => CmdBindOutputKinds.OutputPropToStepResultsCmd;
        
        public Task ApplyAsync(IFun fun, Brabevik.FunFlows.Flows.FlowInstance instance)
        {
            var funIdentity = fun.GetIdentifier();
            // The records for one fun are shared by every output binding of that fun, so several
            // RecordKeys can sit under the same identifier.
            if(!instance.StepResults.TryGetValue(funIdentity, out var instanceRecords)){
                instanceRecords = new Dictionary<string, JToken>();
                instance.StepResults[funIdentity] = instanceRecords;
            }

            var t = fun.GetType();
            var prop = t.GetProperty(this.FromProp) ?? throw new Exception(t.Name + "没有" + this.FromProp + "属性");

            var value = prop.GetValue(fun);
            // Reads the property's current value. A null becomes a JSON null token, anything else
            // is serialised by JToken.FromObject, and an existing entry with the same RecordKey is
            // overwritten.
            instanceRecords[this.RecordKey] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            return Task.CompletedTask;
        }
    }

    public record CmdBindValueToStepResults(string RecordKey, JToken JsonValue)
        : ICmdBindOutput
    {
        public string CmdKind => CmdBindOutputKinds.OutputValueToStepResultsCmd;

        public Task ApplyAsync(IFun fun, Brabevik.FunFlows.Flows.FlowInstance instance)
        {
            var funIdentity = fun.GetIdentifier();
            if(!instance.StepResults.TryGetValue(funIdentity, out var instanceRecords)){
                instanceRecords = new Dictionary<string, JToken>();
                instance.StepResults[funIdentity] = instanceRecords;
            }

            // Stores the configured token, or a JSON null when none was given, replacing any
            // earlier record under the same key.
            instanceRecords[this.RecordKey] = this.JsonValue == null ? JValue.CreateNull() : this.JsonValue;

            return Task.CompletedTask;
        }
    }
}
