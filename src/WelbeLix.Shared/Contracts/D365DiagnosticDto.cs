/*
 * Immutable value record reporting connection and token flags, environment, company count and
 * message.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record D365DiagnosticDto(
    bool Connected,
    bool TokenAcquired,
    string Environment,
    int CompaniesFound,
    string Message);
