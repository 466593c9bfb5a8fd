/*
 * Builds the service base URL from a domain and a folder, and models a service reply.
 */
using System;
using Newtonsoft.Json;

namespace ObriNor.Model
{
    public sealed class ServerAddress
    {
        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("apiFolder")]
        public string Folder { get; set; }

        public string GetURL()
        {
            Uri url = null;
            // new Uri(Domain) throws for a null or non-absolute domain. The folder resolves
            // against it and replaces a last path segment that doesn't end in a slash.
            if (Uri.TryCreate(new Uri(Domain), Folder, out url))
            {
                return url.ToString();
            }

            throw new InvalidOperationException("Unable to determine server");
        }
    }

    public class ServiceResponse
    {
        public int Status { get; set; }

        public string DataType { get; set; }

        public object Data { get; set; }
    }
}
