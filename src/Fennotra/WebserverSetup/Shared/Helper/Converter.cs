namespace Fennotra.WebserverSetup.Shared.Helper
{
    public static class Converter
    {
        /// <summary>
        /// "true" in any case and "1" are true; anything else, null included, is false.
        /// </summary>
        public static bool StringToBoolean(string value)
        {
            return string.Equals(value, "true", System.StringComparison.OrdinalIgnoreCase) || value == "1";
        }
    }
}
