/*
 * Sends shelf labels to print as one job named by name.
 */
using WelbeLix.Shared.Contracts;

namespace WelbeLix.Mobile.Services;

public interface IShelfLabelPrinter
{
    Task PrintAsync(IReadOnlyList<ShelfLabelItemDto> labels, string name);
}
