/*
 * Maps each drive of the Drives group in the network settings with the test login, then unmaps
 * them all, and checks both steps against the drives file in _stubDir. It also checks that a wrong
 * password leaves a drive unmapped with the error from net.exe kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace EvdeVo.Tests
{
	/// <summary>
	/// Mapping the drives of the settings, through NetworkDrive as MapDrives and ConnectResource
	/// use it.
	/// </summary>
	public class DriveTests : CampusTests
	{
		[Fact]
		public void TheDrivesOfTheSettingsAreMappedAndUnmapped()
		{
			SecureSettingsFile settings = new SecureSettingsFile();
			settings.LoadNetwork();
			List<NetworkDrive> drives = new List<NetworkDrive>();
			// Each Key is a drive letter and each Value a UNC path. MakeShare runs before Connect
			// so the share's folder exists, and it queues the server for removal in Dispose.
			foreach (KeyValuePair<String, String> entry in settings.GetGroup("Drives"))
			{
				MakeShare(entry.Value);
				drives.Add(new NetworkDrive(entry.Key, entry.Value) { Persistant = true });
			}

			foreach (NetworkDrive drive in drives)
			{
				Assert.True(drive.Connect(USERNAME, PASSWORD), drive.Error);
				Assert.True(drive.IsConnected);
			}
			String mapped = Path.Combine(_stubDir, "drives");
			// The expected order, H: then S:, is the order in which the drives were read and
			// connected. After every Disconnect, the file remains but must be empty.
			Assert.Equal(new[] { "H: \\\\fs2.campus.example\\home", "S: \\\\fs2.campus.example\\shared" }, File.ReadAllLines(mapped));

			foreach (NetworkDrive drive in drives)
			{
				Assert.True(drive.Disconnect(), drive.Error);
				Assert.False(drive.IsConnected);
			}
			Assert.Empty(File.ReadAllLines(mapped));
		}

		[Fact]
		public void AWrongPasswordLeavesTheDriveUnmapped()
		{
			MakeShare("\\\\fs2.campus.example\\home");
			NetworkDrive drive = new NetworkDrive("H:", "\\\\fs2.campus.example\\home");

			// Connect returns before IsConnected is set, so the flag keeps its initial false.
			Assert.False(drive.Connect(USERNAME, "wrong"));
			Assert.Contains("System error 86 has occurred.", drive.Error);
			Assert.False(drive.IsConnected);
		}
	}
}
