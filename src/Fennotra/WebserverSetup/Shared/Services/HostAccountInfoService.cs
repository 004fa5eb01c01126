using System.Collections.Generic;
using System.Threading.Tasks;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Fennotra.WebserverSetup.Shared.Utilities;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// The account's profile, notices to its administrators and its Windows credential, kept by
    /// the account server under accounts/&lt;account code&gt;/.
    /// </summary>
    public class HostAccountInfoService : IHostAccountInfoService
    {
        private readonly RepositoryClient _client;
        private readonly string _accountPath;
        private readonly ISerializer _serializer = SerializerFactory.Create();

        public HostAccountInfoService(string envVariableName, string accountCode, ILog log)
        {
            _client = new RepositoryClient(envVariableName, log);
            _accountPath = $"accounts/{accountCode}/";
        }

        /// <summary>
        /// The profile's settings and licence flags; null when the account has none or the server
        /// can't be reached.
        /// </summary>
        public SortedDictionary<string, string> GetProfileByAccountCode()
        {
            string json = _client.GetString(_accountPath + "profile");
            return json == null ? null : new SortedDictionary<string, string>(_serializer.Deserialize<Dictionary<string, string>>(json));
        }

        public bool NotifyAdmin(string message, string[] emails)
        {
            return _client.Post(_accountPath + "notify", _serializer.Serialize(new { Message = message, Emails = emails }));
        }

        /// <summary>
        /// Sent before it returns, so the credential is stored even when the program closes next.
        /// </summary>
        public Task<bool> SaveWindowsCredentialAsync(string userName, string password)
        {
            return Task.FromResult(_client.Post(_accountPath + "windowscredential", _serializer.Serialize(new { UserName = userName, Password = password })));
        }
    }
}
