/*
 * Abstract `MacApp` base fixed to `Setup` and `IMacOblaRoContext`, adding nothing else.
 */
using OblaRo.Services;

namespace OblaRo.Desktop.MacOs;

public abstract class MacOblaRoApp : MacApp<Setup, IMacOblaRoContext>
{
  protected MacOblaRoApp()
  {
  }
}
