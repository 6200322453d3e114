/*
 * Names the window kinds used by WindowInfo.Type, implicitly numbered 0 to 4.
 */
namespace Shared
{
    public enum WindowType
    {
        Devices,
        CashRegisters,
        Reports,
        SavedReports,
        Main
    }
}
