/*
 * Adapts an IAppContext to MvvmCross app start, delegating both startup and the started state to
 * the context.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;

namespace OblaRo;

public class AppStart : IMvxAppStart
{
    public AppStart(IAppContext appContext) => AppContext = appContext;
    public void ResetStart() { }
    public void Start(object? hint = null) => AppContext.Startup().HandleFaulted();
    /// <summary>
    /// Unlike Start, runs Startup on the thread pool and returns its task to the caller.
    /// </summary>
    public Task StartAsync(object? hint = null) => Task.Run(AppContext.Startup);
    public bool IsStarted => AppContext.IsStarted;
    protected IAppContext AppContext { get; }
}
