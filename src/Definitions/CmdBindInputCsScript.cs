/*
 * Runs a stored C# script as a binding step, giving the script the target fun and the execution
 * context as the globals Fun and Ctx. The script's return value is discarded.
 */
using Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Flows;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace Brabevik.FunFlows.Definitions;

public record CmdBindInputCsScript(string CsCode): ICmdBindFunInput
{
    public string CmdKind => CmdBindInputKinds.CmdBindInputCsScript;

    /// <summary>
    /// Built once for the type, so scripts can reference only the non-dynamic, file-backed
    /// assemblies already loaded at that moment. The imports let scripts use short type names.
    /// </summary>
    static readonly ScriptOptions ScriptOpts = ScriptOptions.Default
        .WithReferences(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)))
        .WithImports("System", "System.Linq", "System.Collections.Generic", "Brabevik.FunFlows.Flows", "Brabevik.FunFlows.Funs");

    public record Globals(
        FunExecutionContext Ctx,
        IFun Fun
    );

    public async Task ApplyAsync(IFun dstFun, FunExecutionContext ctx)
    {
        // Null or empty code does nothing and raises no error.
        if (string.IsNullOrEmpty(this.CsCode)){
            return;
        }

        var globals = new Globals(
            Ctx: ctx,
            Fun: dstFun
        );

        // Exceptions from compiling or running the script reach the caller.
        await CSharpScript.RunAsync(
            code: this.CsCode,
            options: ScriptOpts,
            globals: globals,
            globalsType: null!
        );
    }
}
