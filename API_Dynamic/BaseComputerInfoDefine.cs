/*
 * Declares two enumerations whose members number upward from zero.
 */
namespace API_Dynamic
{
    public enum SSDLibraryLoadMethod
    {
        NotLoad,
        SMART,
        Stordiag
    }

    public enum StatisticData
    {
        BatteryModeChangeCount,
        SubmenuClickCount
    }
}
