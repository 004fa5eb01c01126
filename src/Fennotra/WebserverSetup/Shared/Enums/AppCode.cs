/*
 * Application codes; with their prefix, e.g. JA_WS, they name repository paths.
 */
namespace Fennotra.WebserverSetup.Shared.Enums
{
    public enum AppCode
    {
        EBI,
        FT,
        JD,
        WS
    }
}
