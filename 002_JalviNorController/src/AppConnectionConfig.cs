/*
 * Serializable holder for the last used IP address and port.
 */
using System;

namespace JalviNor.Controller
{
    [Serializable]
    public class AppConnectionConfig
    {
        public string LastIpAddress { get; set; }
        public int LastPort { get; set; }

    }
}
