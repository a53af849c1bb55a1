namespace PcMaintenance
{
}
