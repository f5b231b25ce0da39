/*
 * Immutable result pairing a success flag with a message, compared by value.
 */
namespace WelbeLix.Mobile.Services;

public sealed record ApiHealthResult(bool IsSuccess, string Message);
