/*
 * Holds proxy-server connection settings; being Serializable and not MarshalByRefObject, it
 * crosses domain boundaries as a copy rather than a proxy.
 */
using System;

namespace BribeTro
{
    [Serializable]
    public class SettingsProxy
    {
        public bool Enabled { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool Clear { get; set; }
    }
}
