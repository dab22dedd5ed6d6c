using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

/// <summary>Base XAML view for <see cref="IBenchmarkReportViewModel"/>.</summary>
public abstract class BenchmarkReportViewBase : DialogViewBase<IBenchmarkReportViewModel>;
