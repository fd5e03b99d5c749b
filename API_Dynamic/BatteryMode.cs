/*
 * Names the three charge modes the EC write methods switch on.
 */
namespace API_Dynamic
{
    enum BatteryMode
    {
        BestForMobility = 0,
        Balanced = 1,
        BestForBattery = 2
    }
}
