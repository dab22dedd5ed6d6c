/*
 * Registers a singleton local language service that always reports itself unavailable, giving a
 * fixed reason.
 */
using CommunityToolkit.Mvvm.DependencyInjection;

namespace OblaRo.Services.UnifiedSearch;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ILocalLanguageService))]
public class DummyLanguageModelService : ILocalLanguageService
{
    public bool IsAvailable => false;
    public string? UnavailableReason => "Not supported.";

    public Task<string?> GenerateStructured(string instructions, string prompt, string? schemaJson, CancellationToken ct)
    {
        // Returns an already completed null result and ignores every argument, including
        // cancellation.
        return Task.FromResult<string?>(null);
    }
}
