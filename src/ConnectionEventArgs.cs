/*
 * Declares an event-argument type with no data beyond a parameterless constructor.
 */
using System;
using Vim25Api;

namespace VISDKWrapper
{
    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs() { }
    }
}
