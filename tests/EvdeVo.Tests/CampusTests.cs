using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The tests share the folders of the servers and the state of the stand-ins.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdeVo.Tests
{
	/// <summary>
	/// Lays out the campus servers as the stand-ins find them, and removes them after each test:
	/// the sample settings on the file server, the shares as folders, and the login that the
	/// servers accept.
	/// </summary>
	public abstract class CampusTests : IDisposable
	{
		protected const String USERNAME = "alice";
		protected const String PASSWORD = "s3cret";
		// Where Mono, with MONO_IOMAP=all, finds \\fileserver.example\network\TelviVel.conf and \Test2.conf.
		protected const String NETWORK_FILE = "/fileserver.example/network/TelviVel.conf";
		protected const String LOCAL_FILE = "/Test2.conf";

		protected readonly String _stubDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly List<String> _servers = new List<String> { "/fileserver.example" };

		protected CampusTests()
		{
			Directory.CreateDirectory(_stubDir);
			File.WriteAllText(Path.Combine(_stubDir, "accounts"), USERNAME + " " + PASSWORD + "\n");
			Environment.SetEnvironmentVariable("NET_STUB_DIR", _stubDir);
			Directory.CreateDirectory(Path.GetDirectoryName(NETWORK_FILE));
			File.Copy("TelviVel.conf", NETWORK_FILE, true);
			File.Delete(LOCAL_FILE);
		}

		/// <summary>
		/// Makes the folder in which the stand-ins find a share.
		/// </summary>
		/// <param name="pShare">The share, \\server\share.</param>
		protected void MakeShare(String pShare)
		{
			String folder = pShare.Replace('\\', '/').Substring(1);
			Directory.CreateDirectory(folder);
			_servers.Add(folder.Substring(0, folder.IndexOf('/', 1)));
		}

		public void Dispose()
		{
			foreach (String server in _servers)
			{
				if (Directory.Exists(server))
					Directory.Delete(server, true);
			}
			Directory.Delete(_stubDir, true);
			File.Delete(LOCAL_FILE);
		}
	}
}
