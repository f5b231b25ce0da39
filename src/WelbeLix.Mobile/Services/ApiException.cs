using System.Net;

namespace WelbeLix.Mobile.Services;

/// <summary>
/// A failed API call; Message is what the page shows.
/// </summary>
public sealed class ApiException(string message, HttpStatusCode? statusCode = null) : Exception(message)
{
    public HttpStatusCode? StatusCode { get; } = statusCode;
}
