using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace EvdeVo
{
	/// <summary>
	/// A printer share on a print server.
	/// </summary>
	internal class NetworkPrinter : NetworkResource
	{
		private String _server;
		private String _path;

		/// <summary>
		/// Whether the printer is the user's default printer.
		/// </summary>
		public Boolean Default { get; set; }

		/// <summary>
		/// Makes the printer share \\server\share.
		/// </summary>
		/// <param name="pServer">The print server.</param>
		/// <param name="pShare">The name of the printer share.</param>
		/// <param name="pDescription">The description from the settings, or null.</param>
		public NetworkPrinter(String pServer, String pShare, String pDescription)
		{
			_server = pServer;
			_path = "\\\\" + pServer + "\\" + pShare;
			Name = String.IsNullOrEmpty(pDescription) ? pShare : pShare + " - " + pDescription;
		}

		/// <summary>
		/// Authenticates to the print server and adds the printer connection.
		/// </summary>
		/// <param name="pUsername">The username to log in with.</param>
		/// <param name="pPassword">The password to log in with.</param>
		/// <returns>True when the printer was connected, else false with Error set.</returns>
		public override Boolean Connect(String pUsername, String pPassword)
		{
			return Succeeded(AuthenticateAsync(_server, pUsername, pPassword).Result)
				&& Spooled(AddPrinterConnection(_path));
		}

		/// <summary>
		/// Removes the printer connection.
		/// </summary>
		/// <returns>True when the connection was removed, else false with Error set.</returns>
		public override Boolean Disconnect()
		{
			return Spooled(DeletePrinterConnection(_path));
		}

		/// <summary>
		/// Makes the printer the user's default printer.
		/// </summary>
		/// <returns>True when the printer became the default, else false with Error set.</returns>
		public Boolean SetAsDefault()
		{
			if (!Spooled(SetDefaultPrinter(_path)))
				return false;

			Default = true;
			return true;
		}

		/// <summary>
		/// Tells whether the print server can be used, that is whether it lets the user view it.
		/// </summary>
		/// <param name="pServer">The print server.</param>
		/// <returns>True when the print server can be used.</returns>
		public static Task<Boolean> CanPrintAsync(String pServer)
		{
			return Task.Run(() => RunNet("view \\\\" + pServer) == null);
		}

		/// <summary>
		/// Authenticates to the print server.
		/// </summary>
		/// <param name="pServer">The print server.</param>
		/// <param name="pUsername">The username to log in with.</param>
		/// <param name="pPassword">The password to log in with.</param>
		/// <returns>Null when the login was accepted, else the error of net.exe.</returns>
		public static Task<String> AuthenticateAsync(String pServer, String pUsername, String pPassword)
		{
			return Task.Run(() => RunNet("use \\\\" + pServer + "\\IPC$ " + pPassword + " /USER:" + pUsername));
		}

		/// <summary>
		/// Keeps the error of a print spooler call that failed.
		/// </summary>
		/// <param name="pResult">What the call returned.</param>
		/// <returns>What the call returned.</returns>
		private Boolean Spooled(Boolean pResult)
		{
			return Succeeded(pResult ? null : new Win32Exception().Message);
		}

		[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern Boolean AddPrinterConnection(String pName);

		[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern Boolean DeletePrinterConnection(String pName);

		[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern Boolean SetDefaultPrinter(String pName);
	}
}
