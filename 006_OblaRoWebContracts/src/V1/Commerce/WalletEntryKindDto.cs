namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Represents the kind of transaction recorded in a wallet entry.
/// </summary>
/// <remarks>Use this enumeration to classify wallet transactions by their purpose, such as deposits, withdrawals,
/// adjustments, or charges. This can be used in data transfer or logging scenarios to distinguish the nature of each
/// transaction.</remarks>
public enum WalletEntryKindDto { Deposit, AdjustmentIn, AdjustmentOut, Charge }
