using System;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using System.Runtime.Remoting.Contexts;

namespace ObriNor.Model.Services
{
    [Serializable]
    class RetryCountExceeded : Exception
    {
        public RetryCountExceeded(): base()
        {
        }
    }
}
