/*
 * Small replacement for the FunctionalProgramming library, which no registry serves: the
 * functions that start a chain. Written from its callers.
 */
namespace FunctionalProgramming;

public static class Prelude
{
    public static OptionNone None => default;

    public static Option<T> Some<T>(T value) => value;

    /// <summary>
    /// Runs the function and turns any exception it throws, at once or in its task, into a failure.
    /// </summary>
    public static async Task<Result<T>> TryCatch<T>(Func<Task<T>> func)
    {
        try
        {
            return Result<T>.Success(await func());
        }
        catch (Exception ex)
        {
            return Result<T>.Failure(ex);
        }
    }

    public static Task<Result<Unit>> TryCatch(Func<Task> func) =>
        TryCatch(async () =>
        {
            await func();
            return Unit.Default;
        });
}
