/*
 * Binds the generic WindowsApp base to this application's Setup and context types.
 */
using OblaRo.Services;

namespace OblaRo.App
{
    public abstract class WindowsOblaRoApp : WindowsApp<Setup, IWindowsOblaRoContext>
    {
        protected WindowsOblaRoApp()
        {
        }
    }
}
