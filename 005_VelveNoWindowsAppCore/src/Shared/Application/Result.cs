namespace VelveNo.WindowsApp.Core.Shared.Application;

/// <summary>
/// Outcome of an operation that can fail with a message instead of throwing.
/// </summary>
public class Result
{
    protected Result(bool isSuccess, string error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public string Error { get; }

    public static Result Success() => new(true, string.Empty);
    public static Result Failure(string error) => new(false, error);
    public static Result<T> Success<T>(T value) => new(value, true, string.Empty);
    public static Result<T> Failure<T>(string error) => new(default!, false, error);
}

/// <summary>Outcome carrying a value on success.</summary>
public class Result<T> : Result
{
    internal Result(T value, bool isSuccess, string error) : base(isSuccess, error) => Value = value;

    public T Value { get; }
}
