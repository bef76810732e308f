/*
 * Air conditioner modes; Strings.ModeName shows unknown values as Off.
 */
namespace EvvoNia.HomeManager.Core
{
    public enum HvacMode
    {
        Off,
        Cool,
        Heat
    }
}
