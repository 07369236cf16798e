// Stand-in for the maker's Brabevik.FSharpExtensions helper library, which no package registry
// serves. It holds only the members that FunFlows calls, written from those calls.
using Microsoft.FSharp.Core;

namespace Brabevik.FSharpExtensions;

public static class FSharpResultFactory
{
    public static FSharpResult<T, E> ToOkResult<T, E>(T value) => FSharpResult<T, E>.NewOk(value);

    public static FSharpResult<T, E> ToErrResult<T, E>(E error) => FSharpResult<T, E>.NewError(error);
}

/// <summary>
/// Query operators over a task of a result: each stops at the first error and passes it on.
/// </summary>
public static class TaskResultExtensions
{
    public static async Task<FSharpResult<T, E>> MapNullableToResult<T, E>(this Task<T?> task, Func<E> error)
        where T : class
    {
        var value = await task;
        return value == null ? FSharpResultFactory.ToErrResult<T, E>(error()) : FSharpResultFactory.ToOkResult<T, E>(value);
    }

    public static async Task<FSharpResult<U, E>> Select<T, U, E>(this Task<FSharpResult<T, E>> task, Func<T, U> map)
    {
        var result = await task;
        return result.IsError ? FSharpResultFactory.ToErrResult<U, E>(result.ErrorValue) : FSharpResultFactory.ToOkResult<U, E>(map(result.ResultValue));
    }

    public static async Task<FSharpResult<V, E>> SelectMany<T, U, V, E>(this Task<FSharpResult<T, E>> task,
        Func<T, Task<FSharpResult<U, E>>> bind, Func<T, U, V> project)
    {
        var result = await task;
        if (result.IsError)
        {
            return FSharpResultFactory.ToErrResult<V, E>(result.ErrorValue);
        }
        var next = await bind(result.ResultValue);
        return next.IsError ? FSharpResultFactory.ToErrResult<V, E>(next.ErrorValue) : FSharpResultFactory.ToOkResult<V, E>(project(result.ResultValue, next.ResultValue));
    }
}
