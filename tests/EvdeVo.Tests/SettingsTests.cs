/*
 * Runs SecureSettingsFile through loading the network and local settings, writing the saved login,
 * and reading it back with a fresh instance after the first one is disposed. Other tests check
 * that a network file dated later still wins when LoadLocal follows LoadNetwork, that a value
 * containing a semicolon round-trips, and that malformed files throw.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace EvdeVo.Tests
{
	/// <summary>
	/// The settings job, through SecureSettingsFile as OnWindowLoaded and OnRememberYesClick use it.
	/// </summary>
	public class SettingsTests : CampusTests
	{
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
				settings.WriteSetting("__PASSWORD", "__USERNAME", USERNAME);
				settings.WriteSetting("__PASSWORD", "__PASSWORD", PASSWORD);
			}

			// The file is decoded as UTF-16, so a password saved there in plain UTF-16 would be
			// found.
			Assert.DoesNotContain(PASSWORD, Encoding.Unicode.GetString(File.ReadAllBytes(LOCAL_FILE)));

			// A fresh instance that calls only LoadLocal must give back the login and the print
			// server, so the test expects the local file to hold the network settings too.
			SecureSettingsFile reread = new SecureSettingsFile();
			reread.LoadLocal();
			Assert.Equal(USERNAME, reread.GetSetting("__PASSWORD", "__USERNAME"));
			Assert.Equal(PASSWORD, reread.GetSetting("__PASSWORD", "__PASSWORD"));
			Assert.Equal("print.campus.example", reread.GetSetting("DefaultPrintServer", "default"));
		}

		[Fact]
		public void ANewerNetworkFileIsKeptWhenTheLocalCopyIsLoadedAfterIt()
		{
			using (SecureSettingsFile settings = new SecureSettingsFile())
			{
				settings.LoadNetwork();
			}
			// The file now holds one group: a header line marked by '!' and one key;value line. It
			// is dated a minute ahead so that LoadLocal, run after LoadNetwork, keeps this value.
			File.WriteAllText(NETWORK_FILE, "!DefaultPrintServer\ndefault;print2.campus.example");
			File.SetLastWriteTime(NETWORK_FILE, DateTime.Now.AddMinutes(1));

			SecureSettingsFile newer = new SecureSettingsFile();
			newer.LoadNetwork();
			newer.LoadLocal();
			Assert.Equal("print2.campus.example", newer.GetSetting("DefaultPrintServer", "default"));
		}

		[Fact]
		public void ASavedValueWithASemicolonIsReadBack()
		{
			using (SecureSettingsFile settings = new SecureSettingsFile())
			{
				// No Load runs first. The semicolon is the same character that splits key from
				// value in the format used below.
				settings.WriteSetting("__PASSWORD", "__PASSWORD", "s3c;ret");
			}

			SecureSettingsFile reread = new SecureSettingsFile();
			reread.LoadLocal();
			Assert.Equal("s3c;ret", reread.GetSetting("__PASSWORD", "__PASSWORD"));
		}

		/// <summary>
		/// The first input is a key;value line with no group header. The second has a header but a
		/// line without a semicolon.
		/// </summary>
		[Theory]
		[InlineData("default;print.campus.example")]
		[InlineData("!DefaultPrintServer\ndefault")]
		public void MalformedSettingsAreRefused(String pContents)
		{
			File.WriteAllText(NETWORK_FILE, pContents);

			// Assert.Throws demands exactly Exception, not a subclass, so LoadNetwork must throw
			// the base type.
			Assert.Throws<Exception>(() => new SecureSettingsFile().LoadNetwork());
		}
	}
}
