/*
 * Three booster modes, each given a fixed numeric value.
 */
namespace PcMaintenance
{
    internal enum BoosterMode
    {
        Performance = 0,
        Ram = 1,
        Internet = 2,
    }
}
