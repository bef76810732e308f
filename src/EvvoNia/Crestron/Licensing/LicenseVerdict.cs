/*
 * Licence outcomes; Unknown, the first member, is the default value.
 */
namespace EvvoNia.Crestron.Licensing
{
    /// <summary>Licence verdict.</summary>
    public enum LicenseVerdict
    {
        Unknown,
        Ok,
        Pending,
        Revoked
    }
}
