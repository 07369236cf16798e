// A caller's part: build the container, define a flow with a step that waits for a signal,
// begin it, signal it, and print what came back.
using Brabevik.FunFlows;
using Brabevik.FunFlows.Builders;
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Storages;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

// Wires a service container with logging, MediatR handlers from this assembly, the flow services
// and in-memory storage. It then registers the step kinds, builds and stores a three-step
// definition, creates one root instance, and drives that instance with a begin call and then a
// signal. The greet step records its Greeting under greet.greeting, and done reads that back as
// its Name. So with Name "world", greet prints "Hello, world!" and done prints "Hello, Hello,
// world!!". The last lines reread the instance from the repository to show its status and the
// recorded result.
var services = new ServiceCollection();
services.AddLogging();
services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<Greet>());
services.AddFunFlowServices().AddFunFlowInMemoryStorage();
var sp = services.BuildServiceProvider();
// Greet has to be registered so that its kind string can be mapped back to its CLR type when the
// step is activated; the other kinds come from the scan of built-in kinds.
sp.GetRequiredService<IFunKindMapper>().ScanBuiltinFunKinds().RegisterFunKind<Greet>();

var factory = sp.GetRequiredService<IFlowFactory>();
var definition = (await factory.CreateNewDefinitionAsync("hello", "Hello flow", "1", "example")).Configure(cfg =>
{
    cfg.AddFun<Greet>("greet").WithInputFromValue(nameof(Greet.Name), "world")
        .WithPropOutputToStepResults("greeting", nameof(Greet.Greeting)).Then("wait");
    cfg.AddFun<WaitSignalFun>("wait").WithInputFromValue(nameof(WaitSignalFun.SignalName), "approve").Then("done");
    cfg.AddFun<Greet>("done").WithInputFromStepResults(nameof(Greet.Name), "greet", "greeting");
});
await sp.GetRequiredService<IFlowDefinitionRepo>().AddDefinitionAsync(definition);

var instanceRepo = sp.GetRequiredService<IFlowInstanceRepo>();
// A null parent id makes this a root instance.
var instance = await factory.CreateNewInstanceAsync(instanceRepo, definition, "hello-1", null);
await instanceRepo.AddInstanceAsync(instance);

var invoker = sp.GetRequiredService<IFlowInvoker>();
Print("begin", await invoker.BeginAsync(sp, instance.Id));
Print("signal", await invoker.SignalAsync(sp, instance.Id, "approve", JValue.CreateNull()));

var stored = await instanceRepo.GetByIdAsync(instance.Id);
Console.WriteLine($"status: {stored!.ExecutionStatus}");
Console.WriteLine($"step result greet.greeting: {stored.StepResults["greet"]["greeting"]}");

// Prints the error once, or one line per invocation record giving the instance id and the type
// name of the stage where that run stopped.
static void Print(string call, Microsoft.FSharp.Core.FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError> result)
{
    if (result.IsError)
    {
        Console.WriteLine($"{call}: error {result.ErrorValue}");
        return;
    }
    foreach (var record in result.ResultValue)
    {
        Console.WriteLine($"{call}: {record.Instance.Id} {record.Stage.GetType().Name}");
    }
}

public class Greet : FunBase
{
    public string Name { get; set; } = "";

    public string Greeting { get; set; } = "";

    public override Task<IFunResult> ExecuteAsync(FunExecutionContext ctx)
    {
        this.Greeting = $"Hello, {this.Name}!";
        Console.WriteLine($"{this.GetIdentifier()}: {this.Greeting}");
        return Task.FromResult(this.Next(ctx));
    }

    public override Task<IFunResult> ResumeAsync(FunExecutionContext ctx) => this.ExecuteAsync(ctx);
}
