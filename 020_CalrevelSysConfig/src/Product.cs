/*
 * Product editions identified by fixed integer values starting at zero.
 */
namespace Calrevel.Sys.Config
{
    public enum Product
    {
        PhoenixClassic = 0,
        IxrinixClassic = 1,
        IxrinixTeam = 2,
        IxrinixTeamPlus = 3,
        IxrinixEnterprise = 4,
        IxrinixTest = 5
    }
}
