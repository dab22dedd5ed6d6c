/*
 * Wraps the web API's auth, catalog, commerce, wallet and entitlement endpoints behind typed async
 * methods that all end in CallApi, which serializes the body, adds idempotency, wallet-token and
 * bearer headers, and reads the JSON reply. The bearer token is created lazily: the first call
 * that needs auth enters EnsureSessionAsync, which runs a challenge–response login signed with a
 * P-256 key that GetDpopKey loads from secure storage or creates and stores. The token, the key
 * and the session lock are shared by every call on this singleton. On a 401 or 403 CallApi clears
 * the token it used and retries once, which starts a new session. Checkout results are polled
 * every two seconds until the intent leaves its pending states or a deadline passes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Web.Contracts.Auth;
using OblaRo.Web.Contracts.V1.Catalog;
using OblaRo.Web.Contracts.V1.Commerce;
using OblaRo.Web.Contracts.V2.Commerce;

namespace OblaRo.Web;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IWebApiClient))]
public sealed partial class WebApiClient : ServiceBase, IWebApiClient
{
  private static readonly string _soloProviderCode = "solo";
  private static readonly string _dpopKeyName = "webapi-dpop-key";

  internal const string WalletTokenHeader = "X-OblaRo-Wallet-Token";

  /// <summary>
  /// Every path sent through it is relative, so the client must have a BaseAddress or SendAsync
  /// will refuse the request.
  /// </summary>
  private readonly HttpClient _http;
  private readonly JsonSerializerOptions _json;
  /// <summary>
  /// Lazily filled by GetDpopKey and disposed in Dispose; the same key signs every login challenge.
  /// </summary>
  private ECDsa? _key;
  /// <summary>
  /// Null or empty until a session starts, and reset to null when a reauth retry discards it.
  /// </summary>
  private string? _accessToken;
  /// <summary>
  /// Allows one session start at a time.
  /// </summary>
  private readonly SemaphoreSlim _sessionLock = new(1, 1);
  private readonly string _authEndpoints = "/auth";
  private readonly string _catalogEndpoints = "/v1/catalog";
  private readonly string _commerceEndpoints = "/v1/commerce";
  private readonly string _entitlementEndpoints = "/v2/entitlements";
  private readonly string _walletEndpoints = "/v1/wallets";
  private readonly string _v2CommerceEndpoints = "/v2/commerce";
  private readonly string _v2WalletEndpoints = "/v2/wallets";

  public WebApiClient(
    HttpClient http,
    ILicenseService licenseService,
    ISecureStorageService secureStorage,
    Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
  {
    _http = http;
    // Replies are read case-insensitively and may carry numbers as strings; request bodies are
    // written in camelCase.
    _json = new JsonSerializerOptions
    {
      PropertyNameCaseInsensitive = true,
      NumberHandling = JsonNumberHandling.AllowReadingFromString,
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    // Enums go through this converter with snake_case lower naming.
    _json.Converters.Add(new TolerantJsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower));

    LicenseService = licenseService;
    SecureStorage = secureStorage;
  }

  private ILicenseService LicenseService { get; }

  private ISecureStorageService SecureStorage { get; }

  public async Task<string> GetAuthToken(CancellationToken ct = default)
  {
    // This only waits on the session lock when no token is held yet.
    if (string.IsNullOrEmpty(_accessToken))
      await EnsureSessionAsync(ct);
    var accessToken = _accessToken;
    Guard.IsTrue(!string.IsNullOrEmpty(accessToken), "hasToken");
    return accessToken;
  }

  public async Task<FulfillmentOutcomeDto> Spend(FulfillmentPlanDto fulfillment, CancellationToken ct = default)
  {
    var req = new SpendWalletRequest(fulfillment);
    // No idempotency key is passed, so CallApi creates a new one for this send.
    var res = await PostApi<SpendWalletResponse>(_walletEndpoints + ":spend", req, options: ApiCallOptions.Idempotent, ct: ct);
    return res.Fulfillment;
  }

  public Task<RedeemEntitlementV2Response> RedeemEntitlement(string walletId,
    string entitlementPolicyId,
    BulkActivationRequestItem activation,
    string walletToken,
    string idempotencyKey,
    CancellationToken ct = default)
    => CallApi<RedeemEntitlementV2Response>(HttpMethod.Post, _entitlementEndpoints + ":redeem",
      new RedeemEntitlementV2Request(
        walletId,
        entitlementPolicyId,
        activation,
        UtcOffsetMinutes: LocalUtcOffsetMinutes()),
      options: ApiCallOptions.Idempotent,
      ct: ct,
      walletToken: walletToken,
      idempotencyKey: idempotencyKey);

  public async Task<IntentDto> BeginCheckout(ProductDto product, ProductPriceDto price,
    decimal subtotal, int quantity, FulfillmentPlanDto fulfillment, CancellationToken ct = default)
  {
    var request = new CreateIntentRequest(product.Id, price.Id, quantity, subtotal, fulfillment);
    var completion = await PostApi<IntentDto>($"{_commerceEndpoints}/intents", request, options: ApiCallOptions.Idempotent, ct: ct);
    return completion;
  }

  public Task<IntentResultDto> GetCheckoutResult(string intentId, TimeSpan? timeout = null, CancellationToken ct = default)
    => PollCheckoutResult<IntentResultDto>($"{_commerceEndpoints}/intents/{intentId}/result",
      status: r => r.Intent.Status,
      timeout: timeout,
      ct: ct);

  public Task<BulkIntentResultDto> GetBulkCheckoutResult(string intentId,
    TimeSpan? timeout = null,
    CancellationToken ct = default)
    => PollCheckoutResult<BulkIntentResultDto>($"{_v2CommerceEndpoints}/intents/{intentId}/result",
      status: r => r.Intent.Status,
      timeout: timeout,
      ct: ct);

  /// <summary>
  /// Reads the intent's result again and again until its status has left Created and Checkout,
  /// or until the timeout (two minutes when none is given) has run out; the last result read is
  /// returned either way.
  /// </summary>
  private async Task<T> PollCheckoutResult<T>(string path, Func<T, IntentStatusDto> status,
    TimeSpan? timeout, CancellationToken ct)
  {
    // Two minutes is the default; with it, a call started at 10:00:00 stops polling after its
    // first read at or after 10:02:00.
    var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromMinutes(2));
    while (true)
    {
      var result = await GetApi<T>(path, ApiCallOptions.None, ct);
      if (status(result) is not (IntentStatusDto.Created or IntentStatusDto.Checkout)
          || DateTime.UtcNow >= deadline)
        return result;
      // Cancelling the token during this wait ends the loop with an exception instead of returning
      // a result.
      await Task.Delay(TimeSpan.FromSeconds(2), ct);
    }
  }

  internal static int LocalUtcOffsetMinutes()
    // Clamp defends against wild or corrupt platform offsets.
    => Math.Clamp((int)DateTimeOffset.Now.Offset.TotalMinutes, -12 * 60, 14 * 60);

  public Task<EntitlementsPageV2Dto> GetEntitlements(string walletId,
    string walletToken, CancellationToken ct = default)
  {
    // A POST even though it only reads, because the wallet id goes in the body and the wallet
    // token goes in a header.
    return CallApi<EntitlementsPageV2Dto>(HttpMethod.Post, _entitlementEndpoints, new RetrieveEntitlementsV2Request(walletId,
        UtcOffsetMinutes: LocalUtcOffsetMinutes()),
      options: ApiCallOptions.None,
      ct: ct,
      walletToken: walletToken);
  }

  public async Task<string> GetWalletId(LicenseActivationParameters act, CancellationToken ct = default)
  {
    var request = new LookupWalletRequest(GetLicenseKey(act), null, null);
    var res = await PostApi<WalletDto>(_walletEndpoints + ":lookup", request, options: ApiCallOptions.None, ct: ct);
    return res.WalletId;
  }

  public async Task<decimal> GetWalletBalance(string walletId, CancellationToken ct = default)
  {
    var req = new RetrieveWalletBalanceRequest(walletId);
    var res = await PostApi<WalletBalanceDto>(_walletEndpoints + ":balance", req, options: ApiCallOptions.None, ct: ct);
    return res.Balance;
  }

  public async Task<decimal> AdjustWalletBalance(decimal adjustment, string walletId, CancellationToken ct = default)
  {
    // The adjustment may be negative; the reply's post-adjustment balance is returned, not the
    // delta.
    var req = new AdjustWalletBalanceRequest(walletId, adjustment, "Adjusted from app.");
    var res = await PostApi<WalletBalanceAdjustmentDto>(_walletEndpoints + ":adjust", req, options: ApiCallOptions.Idempotent, ct: ct);
    return res.BalanceAfter;
  }

  public Task<ProductsPageDto> GetProductsAsync(CancellationToken ct = default) =>
    GetApi<ProductsPageDto>(_catalogEndpoints + "/products", options: ApiCallOptions.None, ct: ct);

  public Task<LookupWalletV2Response> LookupWalletV2(LicenseActivationParameters act,
    CancellationToken ct = default)
    => PostApi<LookupWalletV2Response>(_v2WalletEndpoints + ":lookup",
      new LookupWalletV2Request(GetLicenseKey(act)),
      options: ApiCallOptions.None, ct: ct);

  public Task<ProSyncQuoteResponse> QuoteProSync(ProSyncQuoteRequest request,
    CancellationToken ct = default) =>
    PostApi<ProSyncQuoteResponse>(
      _v2CommerceEndpoints + "/prosync:quote",
      request,
      options: ApiCallOptions.None,
      ct: ct);

  public Task<BulkActivationResponse> BulkSpend(BulkSpendRequest request,
    string walletToken, string idempotencyKey, CancellationToken ct = default)
    => CallApi<BulkActivationResponse>(HttpMethod.Post, _v2WalletEndpoints + ":spend",
      request,
      options: ApiCallOptions.Idempotent,
      ct: ct,
      walletToken: walletToken,
      idempotencyKey: idempotencyKey);

  public Task<IntentDto> BeginBulkCheckout(BulkPurchaseRequest request,
    string walletToken, string idempotencyKey, CancellationToken ct = default)
    => CallApi<IntentDto>(HttpMethod.Post, _v2CommerceEndpoints + "/intents",
      request,
      options: ApiCallOptions.Idempotent,
      ct: ct,
      walletToken: walletToken,
      idempotencyKey: idempotencyKey);

  /// <summary>
  /// Both requests here are sent as AllowAnonymous, so they skip EnsureSessionAsync; since the
  /// caller already holds the non-reentrant session lock, an authenticated call would wait on
  /// itself.
  /// </summary>
  private async Task StartSessionAsync(CancellationToken ct = default)
  {
    var ecdsa = GetDpopKey();
    // Throws with status 0 when there is no activation, because no HTTP call has been made yet.
    if (!LicenseService.DefaultProvider.TryGetActivationParameters(out var act))
      throw new WebApiAuthException("No license activation available.", 0);
    var version = OblaRoContext.Version.ToString();
    var installKey = GetInstallKey(LicenseService.Status.InstallationId);
    var licenseKey = GetLicenseKey(act);
    var challengeReq = new CreateAuthChallenge(licenseKey);
    var challenge = await PostApi<ChallengeResponse>($"{_authEndpoints}/challenge", challengeReq, options: ApiCallOptions.AllowAnonymous, ct: ct);
    // The signature covers the ASCII bytes of the nonce as received, so the server must check it
    // against the same text.
    var nonceBytes = Encoding.ASCII.GetBytes(challenge.Nonce);
    // ECDSA over SHA-256, encoded in base64url, which the ChallengeProof carries next to the
    // nonce.
    var challengeSig = Base64Url(ecdsa.SignData(nonceBytes, HashAlgorithmName.SHA256));
    // Only the public point goes in the exchange request, so the server can check the challenge
    // signature.
    var publicJwk = ExportP256PublicJwk(ecdsa);
    var request = new ExchangeToken(
      licenseKey,
      installKey,
      version,
      publicJwk,
      new ChallengeProof(challenge.Nonce, challengeSig));
    var res = await PostApi<TokenResponse>($"{_authEndpoints}/token", request, options: ApiCallOptions.AllowAnonymous, ct: ct);
    _accessToken = res.AccessToken;
    // Each later request attaches this token as its bearer; a new session replaces it.
  }

  private async Task EnsureSessionAsync(CancellationToken ct)
  {
    // Callers that were waiting check the token again after entering and skip the login if an
    // earlier holder already set it.
    await _sessionLock.WaitAsync(ct);
    try
    {
      if (string.IsNullOrEmpty(_accessToken))
        await StartSessionAsync(ct);
    }
    finally
    {
      _sessionLock.Release();
    }
  }

  private static LicenseKeyDto GetLicenseKey(LicenseActivationParameters act)
    => new((act.LicenseKey?.Trim() + "-" + act.Password?.Trim()).ToUpperInvariant(), _soloProviderCode);

  private static InstallKeyDto GetInstallKey(string soloInstallId)
    => new(soloInstallId, _soloProviderCode);

  private Task<TOut> GetApi<TOut>(string path, ApiCallOptions options, CancellationToken ct) =>
    CallApi<TOut>(HttpMethod.Get, path, body: null, options: options, ct: ct);

  private Task<TOut> PostApi<TOut>(string path, object body,
    ApiCallOptions options, CancellationToken ct) =>
      CallApi<TOut>(HttpMethod.Post, path, body, options, ct);

  /// <summary>
  /// Every request goes through here; the options flags decide whether auth is ensured, an
  /// idempotency key is added and a reauth retry is allowed.
  /// </summary>
  private async Task<TOut> CallApi<TOut>(HttpMethod method, string path, object? body,
    ApiCallOptions options, CancellationToken ct,
    string? walletToken = null, string? idempotencyKey = null)
  {
    var requireAuth = !options.HasFlag(ApiCallOptions.AllowAnonymous);
    var requireIdem = options.HasFlag(ApiCallOptions.Idempotent);
    var canReauth = !options.HasFlag(ApiCallOptions.DoNotReauth);
    if (requireAuth && string.IsNullOrEmpty(_accessToken))
      await EnsureSessionAsync(ct);
    // Saved before sending so that the reauth branch clears only this token and not one that a
    // parallel session has just set.
    var accessToken = _accessToken;
    HttpContent? content = null;
    try
    {
      using var req = new HttpRequestMessage(method, path);
      if (body != null)
      {
        content = JsonContent.Create(body, options: _json);
        req.Content = content;
      }
      if (requireIdem)
      {
        // A caller-supplied key is sent unchanged; otherwise a new GUID in "N" form, 32 hex digits
        // without hyphens, is used.
        var idem = idempotencyKey ?? Guid.NewGuid().ToString("N");
        req.Headers.TryAddWithoutValidation("Idempotency-Key", idem);
      }
      if (walletToken != null)
        req.Headers.TryAddWithoutValidation(WalletTokenHeader, walletToken);
      // Attached whenever a token is held, even on AllowAnonymous calls; during the first login
      // none is held, so no header is sent.
      if (!string.IsNullOrEmpty(accessToken))
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
      using var res = await _http.SendAsync(req, ct);
      // A non-success status throws HttpRequestException carrying StatusCode, which the filters
      // below test.
      res.EnsureSuccessStatusCode();
      // A JSON null body counts as an error with status 0.
      var result = await res.Content.ReadFromJsonAsync<TOut>(_json, ct)
        ?? throw new WebApiException("Empty response.", 0);
      return result;
    }
    catch (HttpRequestException ex) when (walletToken != null
      && ex.StatusCode == HttpStatusCode.Forbidden)
    {
      throw new WebApiWalletAccessException("The wallet capability token was refused.", ex);
    }
    catch (HttpRequestException ex) when (requireAuth
      && canReauth
      && ex.StatusCode.GetValueOrDefault() is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
    {
      // Clearing the token, unless another call already replaced it, makes the retry start a new
      // session before sending.
      Interlocked.CompareExchange(ref _accessToken, null, accessToken);
      // The flag stops a second retry, so a request is sent at most twice.
      options |= ApiCallOptions.DoNotReauth;
      // The body is serialized again into new content; the first content is disposed in the
      // finally block after this retry returns.
      return await CallApi<TOut>(method, path, body, options, ct, walletToken, idempotencyKey);
    }
    finally
    {
      content?.Dispose();
    }
  }

  internal ECDsa GetDpopKey()
  {
    var key = _key;
    if (key is not null)
      return key;
    // Checked again under the lock so that concurrent first callers end up with one key instead of
    // several stored keys.
    using var __ = TimedLocker.Lock(SyncLock, false, nameof(GetDpopKey));
    key = _key;
    if (key is not null)
      return key;
    if (SecureStorage.Exists(_dpopKeyName))
    {
      if (TryLoadDpopKey(out key))
      {
        _key = key;
        return key;
      }
      // Stored blob is corrupt/unreadable: purge it and fall through to generate a new
      // key and overwrite, so a bad blob can't break DPoP proof signing forever.
      Log.Warning("Stored DPoP key could not be loaded; rotating to a new key.", LogAspect.Authorization);
      SecureStorage.Clear(_dpopKeyName);
    }
    var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    // Stored as base64 of the PKCS#8 DER before it is cached, so later runs reload the same key
    // through TryLoadDpopKey.
    var der = ecdsa.ExportPkcs8PrivateKey();
    SecureStorage.Set(_dpopKeyName, Convert.ToBase64String(der));
    _key = ecdsa;
    return ecdsa;
  }

  private bool TryLoadDpopKey([NotNullWhen(true)] out ECDsa? key)
  {
    ECDsa? ecdsa = null;
    try
    {
      // A missing or malformed entry fails here or on import; only the three exception types
      // caught below lead to key rotation, and any other propagates.
      var der = Convert.FromBase64String(SecureStorage.Get(_dpopKeyName));
      ecdsa = ECDsa.Create();
      ecdsa.ImportPkcs8PrivateKey(der, out _);
      key = ecdsa;
      return true;
    }
    catch (Exception ex) when (ex is CryptographicException or FormatException or IOException)
    {
      Log.Warning($"Failed to load stored DPoP key: {ex.GetType().Name}: {ex.Message}",
        LogAspect.Authorization,
        ex.ToString());
      // Disposes the half-built key so a failed import does not leave it open.
      ecdsa?.Dispose();
      key = null;
      return false;
    }
  }

  private static ClientJwk ExportP256PublicJwk(ECDsa key)
  {
    // False exports only the public point Q, with no private scalar.
    var ps = key.ExportParameters(false);
    return new ClientJwk("EC", "P-256",
      Base64Url(ps.Q.X!), Base64Url(ps.Q.Y!));
  }

  private static string Base64Url(byte[] data) =>
    Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

  public void Dispose()
  {
    // The HttpClient is injected but disposed here.
    _http.Dispose();
    _key?.Dispose();
  }

  /// <summary>
  /// Adds a discriminator property and the listed subtypes to the JSON contract, but only for
  /// TBaseType; all other types keep the default contract.
  /// </summary>
  private class PolymorphicJsonTypeInfoResolver<TBaseType> : DefaultJsonTypeInfoResolver
  {
    private readonly string TypeDescriminatorPropertyName;
    private readonly List<(Type Type, string Name)> DerivedTypes = [];

    public PolymorphicJsonTypeInfoResolver(string typeDescriminatorPropertyName,
      params (Type Type, string Name)[] derived)
    {
      DerivedTypes.AddRange(derived);
      TypeDescriminatorPropertyName = typeDescriminatorPropertyName;
    }

    public override JsonTypeInfo GetTypeInfo(Type type, JsonSerializerOptions options)
    {
      var info = base.GetTypeInfo(type, options);
      if (type == typeof(TBaseType))
      {
        var polyOpts = info.PolymorphismOptions ?? new JsonPolymorphismOptions();
        polyOpts.TypeDiscriminatorPropertyName = TypeDescriminatorPropertyName;
        // A runtime subtype that is not listed fails serialization instead of being written as the
        // base type.
        polyOpts.UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization;
        foreach (var d in DerivedTypes)
        {
          var dType = d.Type;
          var dName = d.Name;
          polyOpts.DerivedTypes.Add(new JsonDerivedType(derivedType: dType, typeDiscriminator: dName));
        }
        info.PolymorphismOptions = polyOpts;
      }
      return info;
    }
  }

  [Flags]
  private enum ApiCallOptions
  {
    None = 0,
    AllowAnonymous = 1,
    DoNotReauth = 2,
    Idempotent = 4
  }
}
