/*
 * Resolves the application context from the MvvmCross container during initialization and
 * registers an AppStart built on it; any exception thrown there goes to Handle instead of
 * propagating.
 */
using System;
using MvvmCross;
using MvvmCross.ViewModels;
using OblaRo.Logging;
using OblaRo.Services;
using static OblaRo.Log;

namespace OblaRo
{
    public class App<TAppContext> : MvxApplication where TAppContext : class, IAppContext
    {
        public override void Initialize()
        {
            try
            {
                base.Initialize();
                var appContext = Mvx.IoCProvider.Resolve<TAppContext>();
                RegisterAppStart(new AppStart(appContext));
            }
            catch (Exception ex)
            {
                Handle(ex);
            }
        }
    }
}
