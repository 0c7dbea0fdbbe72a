/*
 * Small replacement for the FunctionalProgramming library, which no registry serves: the chain
 * methods on Task<Result> that a TryCatch starts, and two on plain tasks. A step runs only on
 * success and an exception it throws turns the result into a failure. Written from its callers.
 */
namespace FunctionalProgramming;

public static class ResultExtensions
{
    public static Task<Result<T>> Tap<T>(this Task<Result<T>> result, Action<T> action) =>
        result.Tap(value =>
        {
            action(value);
            return Task.CompletedTask;
        });

    public static async Task<Result<T>> Tap<T>(this Task<Result<T>> result, Func<T, Task> func)
    {
        var awaited = await result;
        if (awaited.Error is not null)
            return awaited;

        try
        {
            await func(awaited.Value);
            return awaited;
        }
        catch (Exception ex)
        {
            return Result<T>.Failure(ex);
        }
    }

    public static async Task<Result<T>> OnFailure<T>(this Task<Result<T>> result, Func<Exception, Task> func)
    {
        var awaited = await result;
        if (awaited.Error is not null)
            await func(awaited.Error);

        return awaited;
    }

    public static Task MatchError<T>(this Task<Result<T>> result, Func<Exception, Task> func) => result.OnFailure(func);

    public static async Task Match<T>(this Task<Result<T>> result, Func<T, Task> success, Func<Exception, Task> failure)
    {
        var awaited = await result;
        await (awaited.Error is null ? success(awaited.Value) : failure(awaited.Error));
    }

    public static async Task<TResult> Match<T, TResult>(
        this Task<Result<T>> result,
        Func<T, Task<TResult>> success,
        Func<Exception, Task<TResult>> failure)
    {
        var awaited = await result;
        return await (awaited.Error is null ? success(awaited.Value) : failure(awaited.Error));
    }

    public static Task Ignore<T>(this Task<T> task) => task;

    public static async Task<T> Pure<T>(this Task task, T value)
    {
        await task;
        return value;
    }
}
