/*
 * Tests the print server path of NetworkPrinter. The server counts as usable only after an
 * accepted login to its IPC$ share, printers of one group are connected and one is made default,
 * and a share the server lacks fails in the spooler call. Each test first makes its share folders
 * with MakeShare.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Xunit;

namespace EvdeVo.Tests
{
	/// <summary>
	/// The print server and its printers, through NetworkPrinter as OnStatusMouseDown,
	/// OnConnectClick and SetPrinterDefault use it.
	/// </summary>
	public class PrinterTests : CampusTests
	{
		private const String PRINT_SERVER = "print.campus.example";

		[Fact]
		public async Task ThePrintServerCanBeUsedOnceAuthenticated()
		{
			MakeShare("\\\\" + PRINT_SERVER + "\\NG-101");

			// CanPrintAsync stays false before any login and after a refused one. It turns true
			// only once AuthenticateAsync returns null.
			Assert.False(await NetworkPrinter.CanPrintAsync(PRINT_SERVER));
			Assert.Contains("System error 86 has occurred.", await NetworkPrinter.AuthenticateAsync(PRINT_SERVER, USERNAME, "wrong"));
			Assert.False(await NetworkPrinter.CanPrintAsync(PRINT_SERVER));
			Assert.Null(await NetworkPrinter.AuthenticateAsync(PRINT_SERVER, USERNAME, PASSWORD));
			Assert.True(await NetworkPrinter.CanPrintAsync(PRINT_SERVER));
		}

		[Fact]
		public void PrintersOfAGroupAreConnectedAndOneIsMadeDefault()
		{
			MakeShare("\\\\" + PRINT_SERVER + "\\NG-101");
			MakeShare("\\\\" + PRINT_SERVER + "\\NG-102");
			// Name becomes "NG-101 - First floor" here, and just "NG-102" for the null description
			// below.
			NetworkPrinter first = new NetworkPrinter(PRINT_SERVER, "NG-101", "First floor");
			NetworkPrinter second = new NetworkPrinter(PRINT_SERVER, "NG-102", null);

			Assert.True(first.Connect(USERNAME, PASSWORD), first.Error);
			Assert.True(second.Connect(USERNAME, PASSWORD), second.Error);
			Assert.True(second.SetAsDefault(), second.Error);
			Assert.True(second.Default);
			// Default belongs to each object, so SetAsDefault on the second printer never clears
			// the first one's flag.
			Assert.False(first.Default);
		}

		[Fact]
		public void APrinterThatTheServerLacksIsNotConnected()
		{
			MakeShare("\\\\" + PRINT_SERVER + "\\NG-101");
			NetworkPrinter missing = new NetworkPrinter(PRINT_SERVER, "NG-COLOR", "Color, second floor");

			// Authentication succeeds here, so the false comes from AddPrinterConnection, and
			// Error holds the Win32 message of its last error.
			Assert.False(missing.Connect(USERNAME, PASSWORD));
			// 1801: the printer name is invalid.
			Assert.Equal(new Win32Exception(1801).Message, missing.Error);
			// SetAsDefault returns before setting Default, so the flag stays false.
			Assert.False(missing.SetAsDefault());
		}
	}
}
