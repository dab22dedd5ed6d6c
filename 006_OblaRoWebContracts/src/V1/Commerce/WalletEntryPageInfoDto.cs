namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// A page of wallet ledger entries plus the totals the caller needs to drive
/// pagination controls.
/// </summary>
public sealed record WalletEntryPageInfoDto(int Page,
                                            int PageSize,
                                            int Total,
                                            IReadOnlyList<WalletEntryInfoDto> Items);
