namespace ZendeRix.Models;

/// <summary>The result of an Uber Eats relay call: whether it worked, the message and the data.</summary>
public sealed class UeResult<T>
{
    public bool IsSuccess { get; init; }
    public string Message { get; init; } = "";
    public T Data { get; init; } = default!;

    public static UeResult<T> Ok(T data, string message = "") => new() { IsSuccess = true, Data = data, Message = message ?? "" };
    public static UeResult<T> Fail(string message) => new() { IsSuccess = false, Message = message ?? "" };
}
