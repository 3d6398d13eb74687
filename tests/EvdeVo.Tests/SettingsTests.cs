using System;
using System.IO;
using System.Text;
using Xunit;

// The tests share the folders of the servers and the state of the stand-ins.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdeVo.Tests
{
	/// <summary>
	/// The settings job, through SecureSettingsFile as OnWindowLoaded and OnRememberYesClick use it.
	/// </summary>
	public class SettingsTests : IDisposable
	{
		// Where Mono, with MONO_IOMAP=all, finds \\fileserver.example\network\TelviVel.conf and \Test2.conf.
		private const String NETWORK_FOLDER = "/fileserver.example/network";
		private const String LOCAL_FILE = "/Test2.conf";

		public SettingsTests()
		{
			Directory.CreateDirectory(NETWORK_FOLDER);
			File.Copy("TelviVel.conf", NETWORK_FOLDER + "/TelviVel.conf", true);
			File.Delete(LOCAL_FILE);
		}

		public void Dispose()
		{
			Directory.Delete("/fileserver.example", true);
			File.Delete(LOCAL_FILE);
		}

		[Fact]
		public void NetworkSettingsAreReadAndTheLoginIsKeptEncrypted()
		{
			using (SecureSettingsFile settings = new SecureSettingsFile())
			{
				settings.LoadLocal();
				settings.LoadNetwork();

				Assert.True(settings.NetworkSettingsExist);
				Assert.Equal("\\\\fs2.campus.example\\home", settings.GetGroup("Drives")["H:"]);
				Assert.Equal("print.campus.example", settings.GetSetting("DefaultPrintServer", "default"));
				Assert.Equal("NG-101, NG-102, NG-COLOR", settings.GetSetting("PrinterGroups", "Northgate"));
				Assert.Equal("First floor", settings.GetGroup("PrinterDescriptions")["NG-101"]);

				settings.WriteSetting("__PASSWORD", "__REMEMBERPASSWORD", "True");
				settings.WriteSetting("__PASSWORD", "__USERNAME", "alice");
				settings.WriteSetting("__PASSWORD", "__PASSWORD", "s3cret");
			}

			Assert.DoesNotContain("s3cret", Encoding.Unicode.GetString(File.ReadAllBytes(LOCAL_FILE)));

			SecureSettingsFile reread = new SecureSettingsFile();
			reread.LoadLocal();
			Assert.Equal("alice", reread.GetSetting("__PASSWORD", "__USERNAME"));
			Assert.Equal("s3cret", reread.GetSetting("__PASSWORD", "__PASSWORD"));
			Assert.Equal("print.campus.example", reread.GetSetting("DefaultPrintServer", "default"));
		}

		[Theory]
		[InlineData("default;print.campus.example")]
		[InlineData("!DefaultPrintServer\ndefault;print;campus")]
		public void MalformedSettingsAreRefused(String pContents)
		{
			File.WriteAllText(NETWORK_FOLDER + "/TelviVel.conf", pContents);

			Assert.Throws<Exception>(() => new SecureSettingsFile().LoadNetwork());
		}
	}
}
