using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelbeLix.Mobile.Services;

/// <summary>
/// Outcome of a server reachability check; compared by value, immutable.
/// </summary>
public sealed record ApiHealthResult(bool IsSuccess, string Message);
