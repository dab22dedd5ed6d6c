using OblaRo.Services;

namespace OblaRo.Tests.Core;

/// <summary>The start of error reporting, which the programs call when a telemetry feature is on.</summary>
public class DiagnosticsBootstrapperTests
{
    [Fact]
    public void WithoutADsnErrorReportingStaysOffAndTheStartGoesOn()
    {
        // The Sentry SDK throws when it is started with no DSN at all; the start must not.
        Environment.SetEnvironmentVariable("SENTRY_DSN", null);

        DiagnosticsBootstrapper.InitSentry();

        Assert.False(DiagnosticsBootstrapper.IsInitialized);
    }
}
