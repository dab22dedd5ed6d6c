using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using ABI.System.ComponentModel;

#pragma warning disable
namespace WinRT.OblaRoVtableClasses
{
    internal sealed class OblaRo_App_AvaloniaAppWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new ComWrappers.ComInterfaceEntry
                {
                    IID = INotifyPropertyChangedMethods.IID,
                    Vtable = INotifyPropertyChangedMethods.AbiToProjectionVftablePtr,
                },
            ];
        }
    }
}
