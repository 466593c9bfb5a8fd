/*
 * Holds an access-denied exception, a shared error key string and a helper that parses a service
 * reply.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;

namespace ObriNor.Model.Services
{
    [Serializable]
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException() : base()
        {
        }
    }

    public class BaseService
    {
        public static readonly string ServerErrorRestrictedPod = "server.error.restricted.pod";

        /// <summary>
        /// Returns null instead of throwing when the content is not JSON that fits ServiceResponse.
        /// </summary>
        public static ServiceResponse GetServerResponse(string content)
        {
            try
            {
                return JsonConvert.DeserializeObject<ServiceResponse>(content);
            }
            catch
            {
                return null;
            }
        }
    }
}
