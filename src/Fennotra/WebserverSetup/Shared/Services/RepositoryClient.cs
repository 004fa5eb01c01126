using System;
using System.IO;
using System.Net;
using System.Text;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// HTTP calls to the repository and account server whose address is the value of the named
    /// environment variable. A failure, or an unset address, is logged and gives null or false.
    /// </summary>
    internal class RepositoryClient
    {
        private readonly string _envVariableName;
        private readonly ILog _log;

        public RepositoryClient(string envVariableName, ILog log)
        {
            _envVariableName = envVariableName;
            _log = log;
        }

        public string GetString(string path)
        {
            return Call(path, (client, url) => client.DownloadString(url));
        }

        public bool DownloadFile(string path, string fileName)
        {
            return Call(path, (client, url) => { client.DownloadFile(url, fileName); return fileName; }) != null;
        }

        public bool Post(string path, string json)
        {
            return Call(path, (client, url) =>
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(url, json);
            }) != null;
        }

        private string Call(string path, Func<WebClient, string, string> request)
        {
            string address = Environment.GetEnvironmentVariable(_envVariableName);
            if (string.IsNullOrWhiteSpace(address))
            {
                _log.Write($"The repository address {_envVariableName} is not set");
                return null;
            }
            // A host name alone (e.g. qa-repo.example, whose prefix picks the ASP.NET Core environment) is an https host.
            if (!address.Contains("://"))
            {
                address = "https://" + address;
            }
            string url = address.TrimEnd('/') + "/" + path;
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    return request(client, url);
                }
            }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            {
                _log.Write($"Error to call {url}: {ex.Message}");
                return null;
            }
        }
    }
}
