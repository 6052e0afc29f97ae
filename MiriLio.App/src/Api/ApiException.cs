/*
 * Wraps an API error message with an optional HTTP status and error code, flagging status 401 as
 * unauthorized.
 */
namespace MiriLio.App.Api;

public sealed class ApiException : Exception
{
    public int StatusCode { get; }
    public string? Code { get; }
    public bool IsUnauthorized => StatusCode == 401;

    /// <summary>
    /// Status defaults to 0 when omitted, so IsUnauthorized is false unless 401 is passed.
    /// </summary>
    public ApiException(string message, int statusCode = 0, string? code = null) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }
}
