/*
 * Reports whether an upgrade is ready; asset sync receives one through SetUpgradeStatsProvider.
 */
namespace Core
{
    public interface IUpgradeStatsProvider
    {
        bool IsUpgradeReady();
    }
}
