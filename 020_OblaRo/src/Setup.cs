using OblaRo.Services;

namespace OblaRo;

/// <summary>The platform-specific beginning configuration.</summary>
public class Setup : SetupBase<IWindowsOblaRoContext>;
