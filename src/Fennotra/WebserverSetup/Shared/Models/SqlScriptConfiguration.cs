namespace Fennotra.WebserverSetup.Shared.Models
{
    /// <summary>
    /// One entry of a SQL package's JSON script list.
    /// </summary>
    public class SqlScriptConfiguration
    {
        public string FileName { get; set; }
        public string TargetSchema { get; set; }
        public int VersionNumber { get; set; }
        public bool IsInit { get; set; }
        public bool IsCustom { get; set; }
    }
}
