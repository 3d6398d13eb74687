using System;

namespace EvdeVo
{
	/// <summary>
	/// A network share that is mapped to a drive letter.
	/// </summary>
	internal class NetworkDrive : NetworkResource
	{
		private String _path;

		/// <summary>
		/// Whether the mapping is restored at the next sign-in.
		/// </summary>
		public Boolean Persistant { get; set; }

		/// <summary>
		/// Whether the drive is mapped.
		/// </summary>
		public Boolean IsConnected { get; private set; }

		/// <summary>
		/// Makes a drive from an entry of the settings group Drives.
		/// </summary>
		/// <param name="pLetter">The drive letter, such as H:.</param>
		/// <param name="pPath">The UNC path of the share.</param>
		public NetworkDrive(String pLetter, String pPath)
		{
			Name = pLetter;
			_path = pPath;
		}

		/// <summary>
		/// Maps the share to the drive letter.
		/// </summary>
		/// <param name="pUsername">The username to log in with.</param>
		/// <param name="pPassword">The password to log in with.</param>
		/// <returns>True when the drive was mapped, else false with Error set.</returns>
		public override Boolean Connect(String pUsername, String pPassword)
		{
			if (!Succeeded(RunNet("use " + Name + " " + _path + " " + pPassword + " /USER:" + pUsername + " /PERSISTENT:" + (Persistant ? "YES" : "NO"))))
				return false;

			IsConnected = true;
			return true;
		}

		/// <summary>
		/// Removes the mapping of the drive letter.
		/// </summary>
		/// <returns>True when the mapping was removed, else false with Error set.</returns>
		public override Boolean Disconnect()
		{
			if (!Succeeded(RunNet("use " + Name + " /DELETE /Y")))
				return false;

			IsConnected = false;
			return true;
		}

		/// <summary>
		/// Gives the drive letter, the root of the drive once a backslash follows it.
		/// </summary>
		/// <returns>The drive letter.</returns>
		public override String ToString()
		{
			return Name;
		}
	}
}
