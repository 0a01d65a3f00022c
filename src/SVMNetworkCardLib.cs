/*
 * Describes one virtual network card: label, network, MAC and IP settings, DNS and WINS servers,
 * connection state and type.
 */
using System;

namespace VISDKWrapper
{
	public struct SVMNetworkCardLib
	{
		public string label;
		public string networkName;
		public string macAddress;
		public Boolean isConnected;
		public int key;
		public string ipAddress;
        public string networkId;
        public string subnetMask;
        public string networkGateway;
        public string primaryDNS;
        public string alternateDNS;
        public string primaryWins;
        public string alternateWins; 
		public string nicType;
	}

}
