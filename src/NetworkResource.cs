using System;
using System.ComponentModel;
using System.Diagnostics;

namespace EvdeVo
{
	/// <summary>
	/// A resource on the campus network, a drive or a printer, that the user can connect to.
	/// </summary>
	internal abstract class NetworkResource : INotifyPropertyChanged
	{
		private Object _background;

		/// <summary>
		/// The name that the list shows.
		/// </summary>
		public String Name { get; protected set; }

		/// <summary>
		/// The message of the last call that failed.
		/// </summary>
		public String Error { get; private set; }

		/// <summary>
		/// The brush behind the resource in the list.
		/// </summary>
		public Object Background
		{
			get { return _background; }
			set
			{
				_background = value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("Background"));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Connects to the resource.
		/// </summary>
		/// <param name="pUsername">The username to log in with.</param>
		/// <param name="pPassword">The password to log in with.</param>
		/// <returns>True when the connection was made, else false with Error set.</returns>
		public abstract Boolean Connect(String pUsername, String pPassword);

		/// <summary>
		/// Disconnects from the resource.
		/// </summary>
		/// <returns>True when the connection was removed, else false with Error set.</returns>
		public abstract Boolean Disconnect();

		/// <summary>
		/// Keeps the error of a call that failed.
		/// </summary>
		/// <param name="pError">The error of the call, or null when it succeeded.</param>
		/// <returns>True when the call succeeded.</returns>
		protected Boolean Succeeded(String pError)
		{
			if (pError != null)
				Error = pError;
			return pError == null;
		}

		/// <summary>
		/// Runs net.exe and waits until it exits.
		/// </summary>
		/// <param name="pArguments">The arguments of net.exe.</param>
		/// <returns>Null when net.exe succeeded, else what it wrote to standard error.</returns>
		protected static String RunNet(String pArguments)
		{
			// Mono splits the arguments as a POSIX shell does, where a backslash escapes the next
			// character, so each one is doubled to reach net.exe as it is.
			if (Type.GetType("Mono.Runtime") != null)
				pArguments = pArguments.Replace("\\", "\\\\");

			ProcessStartInfo startInfo = new ProcessStartInfo("net.exe", pArguments);
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			startInfo.RedirectStandardError = true;
			using (Process process = Process.Start(startInfo))
			{
				String error = process.StandardError.ReadToEnd().Trim();
				process.WaitForExit();
				return process.ExitCode == 0 ? null : error;
			}
		}
	}
}
