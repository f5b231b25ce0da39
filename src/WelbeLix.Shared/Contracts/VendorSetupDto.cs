/*
 * Record pairing a vendor account and name with a read-only list of approved items.
 */
namespace WelbeLix.Shared.Contracts;

public sealed record VendorSetupDto(
    string VendorAccount,
    string VendorName,
    IReadOnlyList<VendorItemDto> ApprovedItems);
