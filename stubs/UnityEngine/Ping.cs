// Stand-in for UnityEngine's Ping (the engine can't be had here): a real ICMP echo through System.Net.NetworkInformation; isDone once a reply came back.
using System.Net.NetworkInformation;

namespace UnityEngine
{
	public sealed class Ping
	{
		volatile bool done;
		public Ping(string address)
		{
			var p = new System.Net.NetworkInformation.Ping();
			p.SendPingAsync(address, 10000).ContinueWith(t =>
			{
				if (t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && t.Result.Status == IPStatus.Success) done = true;
				p.Dispose();
			});
		}
		public bool isDone => done;
	}
}
