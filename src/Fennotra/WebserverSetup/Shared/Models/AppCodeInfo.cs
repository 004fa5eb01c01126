namespace Fennotra.WebserverSetup.Shared.Models
{
    public class AppCodeInfo
    {
        public string ApplicationCode { get; set; }
        public string FolderName { get; set; }
        public bool IsCustomerApplication { get; set; }

        /// <summary>
        /// The application folder is the code without its "JA_" prefix, e.g. "JA_WS" gives "WS".
        /// </summary>
        public static string GetFolderName(string applicationCode)
        {
            return applicationCode != null && applicationCode.StartsWith(VariableName.APPLICATION_CODE_PREFIX)
                ? applicationCode.Substring(VariableName.APPLICATION_CODE_PREFIX.Length)
                : applicationCode;
        }
    }
}
