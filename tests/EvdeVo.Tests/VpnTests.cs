using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DotRas;
using Xunit;

namespace EvdeVo.Tests
{
	/// <summary>
	/// The VPN job, through VpnManager as OnWindowLoaded calls it when the file server can't be
	/// reached.
	/// </summary>
	public class VpnTests
	{
		private const String HOST = "127.0.0.1";

		[Fact]
		public async Task TheEntryIsMadeOnceAndThenFound()
		{
			RasEntry vpn = await VpnManager.FindOrCreate(HOST);

			Assert.Equal(HOST, vpn.PhoneNumber);
			Assert.Same(vpn, await VpnManager.FindOrCreate(HOST));
		}

		[Fact]
		public async Task TheEntryMovesToANewHost()
		{
			await VpnManager.FindOrCreate(HOST);

			Assert.Equal("localhost", (await VpnManager.FindOrCreate("localhost")).PhoneNumber);
		}

		[Fact]
		public void ADialToAListeningHostSucceeds()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 1723);
			listener.Start();
			try
			{
				Assert.Equal("VPN connection successful!", Dial());
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void ARefusedDialReportsItsErrorAndReturns()
		{
			Assert.Equal(new SocketException((Int32)SocketError.ConnectionRefused).Message, Dial());
		}

		/// <summary>
		/// Dials the entry of the host and waits a while for Dial to return.
		/// </summary>
		/// <returns>What the dial reported.</returns>
		private static String Dial()
		{
			String output = null;
			Task dial = VpnManager.Dial(VpnManager.FindOrCreate(HOST).Result, "alice", "s3cret", pMessage => output = pMessage);

			Assert.True(dial.Wait(TimeSpan.FromSeconds(10)), "Dial did not return.");
			return output;
		}
	}
}
