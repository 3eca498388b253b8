using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace Dorvevia.QTP.CustomBridge
{
	/// <summary>
	/// Publishes objects through .NET Remoting on one loopback TCP channel per process.
	/// </summary>
	public class RemoteService
	{
		private static TcpChannel channel;

		/// <summary>
		/// Publishes obj under uri and returns the URL that reaches it.
		/// </summary>
		public static string GetUrlForObject(object obj, string uri)
		{
			lock (typeof(RemoteService))
			{
				if (channel == null)
				{
					Hashtable properties = new Hashtable();
					properties["bindTo"] = "127.0.0.1";
					properties["port"] = 0;
					channel = new TcpChannel(properties, null, null);
					ChannelServices.RegisterChannel(channel, false);
				}
			}

			RemotingServices.Marshal((MarshalByRefObject)obj, uri);
			return channel.GetUrlsForUri(uri)[0];
		}
	}
}
