using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using DotRas;

namespace EvdeVo
{
    class VpnManager
    {
        static VpnManager()
        {
            _vpnBook = new RasPhoneBook();
            _vpnDialer = new RasDialer();

            // Keeps the entry list in sync when the phone book file changes outside this process.
            _vpnBook.EnableFileWatcher = true;
            // True opens the phone book for all users.
            _vpnBook.Open(true);

            _dialResetEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Checks a VPNBook for an entry with a particular host, and creates one if it doesn't
        /// exist.
        /// </summary>
        /// <param name="pHost">The host which the entry should have.</param>
        /// <returns>The requested entry.</returns>
        public static async Task<RasEntry> FindOrCreate(String pHost)
        {
            RasEntry vpn = null;
            foreach (RasEntry entry in _vpnBook.Entries)
            {
                // Entries are matched by host, not by name.
                if (String.Equals(entry.PhoneNumber, pHost, StringComparison.OrdinalIgnoreCase))
                {
                    vpn = entry;
                    break;
                }
            }

            // Create new entry
            if (vpn == null)
            {
                await Task.Run(() => {
                    // First throws when no PPTP VPN device exists, and the awaited task rethrows
                    // it.
                    RasDevice device = RasDevice.GetDevices().First(pD =>
                        pD.DeviceType == RasDeviceType.Vpn && pD.Name.Contains("(PPTP)"));
                    vpn = RasEntry.CreateVpnEntry("TelviVel", pHost, RasVpnStrategy.Default,
                        device);
                    // Adding the entry saves it; an entry of the same name for another host is
                    // removed first, as the name can be used once.
                    _vpnBook.Entries.Remove(vpn.Name);
                    _vpnBook.Entries.Add(vpn);
                });
            }

            return vpn;
        }

        /// <summary>
        /// Dials a VPN and waits until the dial has completed.
        /// </summary>
        /// <param name="pVpn">The entry to dial.</param>
        /// <param name="pUsername">The username to log in with.</param>
        /// <param name="pPassword">The password to log in with.</param>
        /// <param name="pOutput">The action to print the result into.</param>
        /// <returns>An async task to await.</returns>
        public static async Task Dial(RasEntry pVpn, String pUsername, String pPassword,
            Action<String> pOutput)
        {
            _vpnDialer.EntryName = pVpn.Name;
            _vpnDialer.PhoneNumber = pVpn.PhoneNumber;
            // Null makes the dialer use the default phone book.
            _vpnDialer.PhoneBookPath = null;
            _vpnDialer.Credentials = new NetworkCredential(pUsername, pPassword);

            // Removing before adding keeps exactly one handler across repeated calls.
            _vpnDialer.DialCompleted -= DialCompleted;
            _vpnDialer.DialCompleted += DialCompleted;

            // Reset and setting _output come before DialAsync starts, so that a completion that
            // fires at once is reported to this output and releases this wait.
            _dialResetEvent.Reset();
            _output = pOutput;
            _vpnDialer.DialAsync();

            // Waits on a pool thread so the caller's thread is not blocked during the dial.
            await Task.Run(() => _dialResetEvent.WaitOne());
        }

        /// <summary>
        /// Disposes of the resources in the VPN book and dialer.
        /// </summary>
        public static void Dispose()
        {
            _vpnBook.Dispose();
            _vpnDialer.Dispose();
        }

        /// <summary>
        /// Sets the reset event to trigger the Dial function.
        /// </summary>
        private static void DialCompleted(object sender, DotRas.DialCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                _output("VPN connection cancelled!");
            }
            else
            {
                if (e.Connected)
                {
                    _output("VPN connection successful!");
                }
                else
                {
                    if (e.TimedOut)
                    {
                        _output("VPN timed out!");
                    }
                    else
                    {
                        // A failure without an error object reports nothing, but the wait is still
                        // released.
                        if (e.Error != null)
                        {
                            _output(e.Error.Message);
                        }
                    }
                }
            }

            // Always releases the waiting Dial, whatever the outcome.
            _dialResetEvent.Set();
        }

        private static RasPhoneBook _vpnBook;
        private static RasDialer _vpnDialer;
        private static ManualResetEvent _dialResetEvent;
        private static Action<String> _output;
    }
}
