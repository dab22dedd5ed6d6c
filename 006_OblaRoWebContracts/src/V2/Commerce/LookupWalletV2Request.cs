/*
 * Request record that carries one license key, as a LicenseKeyDto, for a wallet lookup.
 */
using OblaRo.Web.Contracts.Auth;

namespace OblaRo.Web.Contracts.V2.Commerce;

public sealed record LookupWalletV2Request(
    LicenseKeyDto LicenseKey);
