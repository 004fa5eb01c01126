using System.Collections.Generic;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// The key=value map read from ServiceData.cfg; a missing key reads as null.
    /// </summary>
    public class FennotraConfiguration
    {
        private readonly IDictionary<string, string> _map;

        public FennotraConfiguration(IDictionary<string, string> map)
        {
            _map = map;
        }

        public string this[string key]
        {
            get { return _map.TryGetValue(key, out var value) ? value : null; }
        }
    }
}
