/*
 * Holds either a result or an error message. IsSuccess depends only on Result being non-null, so
 * passing null to the result constructor gives a failure whose Error is empty. The implicit
 * conversions let methods return a T or a string directly.
 */
using System.Diagnostics.CodeAnalysis;

namespace JALTENIA.UpdateClient.Service;

public class ResultOrError<T> where T : class
{
    public ResultOrError(T result)
    {
        Result = result;
    }

    public ResultOrError(string error)
    {
        Error = error;
    }

    public T? Result { get; }
    public string Error { get; } = "";

    [MemberNotNullWhen(true, nameof(Result))]
    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsSuccess => Result != null;

    public static implicit operator ResultOrError<T>(T result)
    {
        return new ResultOrError<T>(result);
    }

    public static implicit operator ResultOrError<T>(string error)
    {
        return new ResultOrError<T>(error);
    }
}
