namespace OblaRo.Web.Contracts.V1.Commerce;

using System.ComponentModel.DataAnnotations;
using OblaRo.Web.Contracts.V1.Identity;

/// <summary>
/// Represents a wallet data transfer object.
/// </summary>
public sealed record WalletDto(string WalletId, PrincipalKindDto? OwnerKind = null);

/// <summary>
/// Represents wallet balance snapshot data transfer object.
/// </summary>
public sealed record WalletBalanceDto(string WalletId, decimal Balance);

/// <summary>
/// Represents one wallet balance movement caused by a spend operation.
/// </summary>
public sealed record WalletBalanceAdjustmentDto(string WalletId, decimal Offset, decimal BalanceAfter);

/// <summary>
/// Represents the wallet spend response contract.
/// </summary>
public sealed record SpendWalletResponse(FulfillmentOutcomeDto Fulfillment);

/// <summary>
/// Represents the wallet spend request contract.
/// </summary>
public sealed record SpendWalletRequest(FulfillmentPlanDto Fulfillment);

/// <summary>
/// Represents the wallet-balance retrieval request contract.
/// </summary>
public sealed record RetrieveWalletBalanceRequest(string WalletId);

/// <summary>
/// Represents the wallet-entry retrieval request contract.
/// </summary>
public sealed record RetrieveWalletEntriesRequest(
    string WalletId,
    int Page = 1,
    [Range(1, 200)] int PageSize = 50);

/// <summary>
/// Represents the intent retrieval request contract.
/// </summary>
public sealed record RetrieveIntentsRequest(
    string? IntentId = null,
    IntentStatusDto? Status = null,
    int Page = 1,
    [Range(1, 200)] int PageSize = 50);
