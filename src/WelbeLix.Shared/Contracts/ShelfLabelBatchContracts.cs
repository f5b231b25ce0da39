namespace WelbeLix.Shared.Contracts;

/// <summary>
/// Represents a shelf label batch header for the batch lookup selector.
/// </summary>
public sealed record ShelfLabelBatchDto(
    string BatchNo,
    string Company,
    int ItemCount,
    int TotalCopies,
    DateTime LastUpdated);

/// <summary>
/// Represents a shelf label item with component fields.
/// </summary>
public sealed record ShelfLabelComponentItemDto(
    string BatchNum,
    string ApprovalStatus,
    string ComponentName,
    string ProductTitle,
    string PkgCode,
    string TemperatureType,
    string PGGroup,
    string BarCode,
    string ShelfLife,
    string ObalType,
    string RegulationCountry,
    int NoOfCopies,
    string ColourR,
    string ColourG,
    string ColourB,
    string SearchName,
    int RowNumber);

/// <summary>
/// Result of batch fetch operations with header and items.
/// </summary>
public sealed record ShelfLabelBatchResultDto(
    string BatchNo,
    IReadOnlyList<ShelfLabelItemDto> Items,
    int ItemCount,
    int TotalCopies);

/// <summary>
/// Generic row wrapper for JSON deserialization of entity sets.
/// </summary>
public sealed record GenericEntityRowDto(
    IReadOnlyDictionary<string, string> Fields);
