namespace Fennotra.WebserverSetup.Shared.Enums
{
    /// <summary>
    /// The order in which the SQL script groups run; None, for names that match no code, first.
    /// </summary>
    public enum AppCodeSql
    {
        None,
        EBI,
        FT,
        JD,
        WS
    }
}
