// A plain stand-in for the DotRas library over Windows' Remote Access Service, which these
// machines lack. It holds only what VpnManager calls: the phone book keeps its entries in memory,
// the one VPN device is PPTP's, and a dial opens a TCP connection to the entry's host on PPTP's
// port and reports how it went.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DotRas
{
	/// <summary>
	/// The kinds of device that a connection can be dialed through.
	/// </summary>
	public enum RasDeviceType
	{
		/// <summary>A virtual private network device.</summary>
		Vpn
	}

	/// <summary>
	/// The ways a VPN entry can choose its protocol.
	/// </summary>
	public enum RasVpnStrategy
	{
		/// <summary>The device's own protocol.</summary>
		Default
	}

	/// <summary>
	/// A device that connections can be dialed through.
	/// </summary>
	public class RasDevice
	{
		/// <summary>The name of the device.</summary>
		public String Name { get; private set; }

		/// <summary>The kind of the device.</summary>
		public RasDeviceType DeviceType { get; private set; }

		/// <summary>
		/// Lists the devices of this machine: its one VPN device, PPTP's.
		/// </summary>
		/// <returns>The devices.</returns>
		public static ReadOnlyCollection<RasDevice> GetDevices()
		{
			return Array.AsReadOnly(new RasDevice[] { new RasDevice { Name = "WAN Miniport (PPTP)", DeviceType = RasDeviceType.Vpn } });
		}
	}

	/// <summary>
	/// A connection that a phone book holds.
	/// </summary>
	public class RasEntry
	{
		/// <summary>The name of the entry.</summary>
		public String Name { get; private set; }

		/// <summary>The host that the entry dials.</summary>
		public String PhoneNumber { get; private set; }

		/// <summary>
		/// Makes a VPN entry.
		/// </summary>
		/// <param name="pName">The name of the entry.</param>
		/// <param name="pHost">The host that the entry dials.</param>
		/// <param name="pStrategy">How the entry chooses its protocol.</param>
		/// <param name="pDevice">The device that the entry dials through.</param>
		/// <returns>The new entry.</returns>
		public static RasEntry CreateVpnEntry(String pName, String pHost, RasVpnStrategy pStrategy, RasDevice pDevice)
		{
			return new RasEntry { Name = pName, PhoneNumber = pHost };
		}
	}

	/// <summary>
	/// The entries of a phone book, each name once.
	/// </summary>
	public class RasEntryCollection : Collection<RasEntry>
	{
		/// <summary>
		/// Adds an entry.
		/// </summary>
		/// <exception cref="ArgumentException">An entry of that name is there already.</exception>
		protected override void InsertItem(Int32 pIndex, RasEntry pEntry)
		{
			if (this.Any(pE => pE.Name == pEntry.Name))
				throw new ArgumentException("An entry named " + pEntry.Name + " already exists.", "pEntry");
			base.InsertItem(pIndex, pEntry);
		}

		/// <summary>
		/// Removes the entry of a name.
		/// </summary>
		/// <param name="pName">The name of the entry.</param>
		/// <returns>Whether there was such an entry.</returns>
		public Boolean Remove(String pName)
		{
			return Remove(this.FirstOrDefault(pE => pE.Name == pName));
		}
	}

	/// <summary>
	/// A phone book of connections, kept in memory.
	/// </summary>
	public class RasPhoneBook : IDisposable
	{
		/// <summary>The entries of the phone book.</summary>
		public RasEntryCollection Entries { get; private set; }

		/// <summary>Whether changes to the phone book file are followed; there is no file here.</summary>
		public Boolean EnableFileWatcher { get; set; }

		/// <summary>
		/// Makes an empty phone book.
		/// </summary>
		public RasPhoneBook()
		{
			Entries = new RasEntryCollection();
		}

		/// <summary>
		/// Opens the phone book; its entries are already in memory.
		/// </summary>
		/// <param name="pAllUsers">Whether the phone book is the one of all users.</param>
		public void Open(Boolean pAllUsers)
		{
		}

		/// <summary>
		/// Releases the phone book; it holds nothing to release.
		/// </summary>
		public void Dispose()
		{
		}
	}

	/// <summary>
	/// How a dial ended.
	/// </summary>
	public class DialCompletedEventArgs : AsyncCompletedEventArgs
	{
		/// <summary>Whether the connection was made.</summary>
		public Boolean Connected { get; private set; }

		/// <summary>Whether the attempt timed out.</summary>
		public Boolean TimedOut { get; private set; }

		/// <summary>
		/// Describes how a dial ended.
		/// </summary>
		/// <param name="pError">Why the dial failed, or null.</param>
		/// <param name="pTimedOut">Whether the attempt timed out.</param>
		/// <param name="pConnected">Whether the connection was made.</param>
		public DialCompletedEventArgs(Exception pError, Boolean pTimedOut, Boolean pConnected)
			: base(pError, false, null)
		{
			TimedOut = pTimedOut;
			Connected = pConnected;
		}
	}

	/// <summary>
	/// Dials the connection of an entry.
	/// </summary>
	public class RasDialer : IDisposable
	{
		/// <summary>The port that PPTP listens on.</summary>
		private const Int32 PPTP_PORT = 1723;

		/// <summary>The name of the entry to dial.</summary>
		public String EntryName { get; set; }

		/// <summary>The host to dial.</summary>
		public String PhoneNumber { get; set; }

		/// <summary>The phone book of the entry; null for the default one.</summary>
		public String PhoneBookPath { get; set; }

		/// <summary>The login to dial with.</summary>
		public NetworkCredential Credentials { get; set; }

		/// <summary>Raised on another thread when a dial has ended.</summary>
		public event EventHandler<DialCompletedEventArgs> DialCompleted;

		/// <summary>
		/// Starts a dial and returns at once: on another thread, opens a TCP connection to the
		/// host on PPTP's port, then raises DialCompleted.
		/// </summary>
		public void DialAsync()
		{
			String host = PhoneNumber;
			ThreadPool.QueueUserWorkItem(delegate
			{
				DialCompletedEventArgs result;
				try
				{
					using (TcpClient client = new TcpClient())
					{
						client.Connect(host, PPTP_PORT);
					}
					result = new DialCompletedEventArgs(null, false, true);
				}
				catch (Exception pE)
				{
					SocketException socketError = pE as SocketException;
					result = new DialCompletedEventArgs(pE, socketError != null && socketError.SocketErrorCode == SocketError.TimedOut, false);
				}

				EventHandler<DialCompletedEventArgs> handler = DialCompleted;
				if (handler != null)
					handler(this, result);
			});
		}

		/// <summary>
		/// Releases the dialer; each dial closes its own connection.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
