/*
 * Tests the add-in's helper rules one at a time: file-name escaping, the choice of error-message
 * language, assembly resolution by name, the site check against an unreachable host, and
 * Dynamics.ParseValue's conversion of text into typed CRM values. ParseValueTests builds a
 * temporary organisation folder whose attributes.txt gives each column of table t its type. It
 * points STUB_DATA at that folder and sets the static Dynamics._orgServ to a client for the
 * matching host. Dispose clears the variable and deletes the folder, so the next test starts from
 * its own copy.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using Xunit;

// The add-in keeps its state in static fields, so the tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Uploadbutton.Tests
{
	public class RuleTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test method, so Logger.InitWriteLog runs before
		/// every test in this class.
		/// </summary>
		public RuleTests()
		{
			Logger.InitWriteLog();
		}

		[Fact]
		public void EscapeChar_swaps_characters_that_cannot_go_into_a_file_name_and_shrinks_runs()
		{
			// Each of ':', '%', '<', '>', '#' and '?' becomes '_', while single spaces stay, so
			// "Nr#1?" turns into "Nr_1_".
			Assert.Equal("Angebot_ 10_ _Kunde_ Nr_1_", Helper.EscapeChar("Angebot: 10% <Kunde> Nr#1?"));
			Assert.Equal("a_b_c_d_e_f", Helper.EscapeChar("a/b|c{d}e[f"));
			// Runs of dots, spaces or underscores shrink to one '_': "a..b" gives "a_b", the two
			// spaces in "b  c" give "b_c", and "c____d" gives "c_d".
			Assert.Equal("a_b_c_d", Helper.EscapeChar("a..b  c____d"));
		}

		[Fact]
		public void SetLastError_is_German_for_1031_and_English_otherwise()
		{
			// With _lcid 1031 the first (German) text is returned and also stored in _lastError.
			Logger._lcid = 1031;
			Assert.Equal("Fehler", Logger.SetLastError("Fehler", "error"));
			Assert.Equal("Fehler", Logger._lastError);

			// Any other locale, here 1033, takes the second text.
			Logger._lcid = 1033;
			Assert.Equal("error", Logger.SetLastError("Fehler", "error"));
			Assert.Equal("error", Logger._lastError);
		}

		[Fact]
		public void ReturnAvailableAssembly_gives_the_version_that_is_there_for_a_listed_name_only()
		{
			var listed = new ResolveEventArgs("Microsoft.Identity.Client, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0a613f4dd989e8ae");
			var found = Helper.ReturnAvailableAssembly(null, listed);
			Assert.Equal("Microsoft.Identity.Client", found.GetName().Name);
			Assert.NotEqual(new Version(1, 0, 0, 0), found.GetName().Version);

			// A name the resolver does not list gives null, leaving the failed load to the
			// runtime.
			var unlisted = new ResolveEventArgs("Some.Other.Library, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null");
			Assert.Null(Helper.ReturnAvailableAssembly(null, unlisted));
		}

		[Fact]
		public void SiteCheck_of_a_site_that_cannot_be_reached_is_an_error_not_an_existing_site()
		{
			// Port 0 lets the system pick a free port, and stopping the listener leaves a port
			// where nothing accepts connections.
			var closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			int port = ((IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();

			// SiteCheck is a non-public instance method, so it is reached by reflection; a refused
			// connection must come back as CheckStatus.Error.
			var siteCheck = typeof(SharePoint).GetMethod("SiteCheck", BindingFlags.NonPublic | BindingFlags.Instance);
			Assert.Equal(CheckStatus.Error, siteCheck.Invoke(new SharePoint(), new object[] { "http://localhost:" + port + "/", "sites/crm/" }));
		}
	}

	/// <summary>Dynamics.ParseValue against a CRM organisation whose table t has a column of each type.</summary>
	public class ParseValueTests : IDisposable
	{
		/// <summary>
		/// The same id serves as the lookup target in "account[id]" and as the uniqueidentifier
		/// value.
		/// </summary>
		private const string AccountId = "3f2b8c1e-5a47-4d2e-9b61-0c7a1d9e4f58";
		private readonly string _root = Path.Combine(Path.GetTempPath(), "Uploadbutton.Tests", Guid.NewGuid().ToString());

		public ParseValueTests()
		{
			// The folder layout is STUB_DATA/crm/<host>, with the host matching the Url given to
			// CrmServiceClient below.
			string org = Path.Combine(_root, "crm", "crm.example.com");
			Directory.CreateDirectory(org);
			// Each line maps "table.column" to the attribute type that ParseValue switches on.
			File.WriteAllLines(Path.Combine(org, "attributes.txt"), new[]
			{
				"t.flag=Boolean", "t.date=DateTime", "t.amount=Decimal", "t.ratio=Double", "t.account=Lookup", "t.price=Money",
				"t.choice=Picklist", "t.state=State", "t.status=Status", "t.name=String", "t.key=Uniqueidentifier",
				"t.count=Integer", "t.big=BigInt", "t.rules=CalendarRules"
			});
			Environment.SetEnvironmentVariable("STUB_DATA", _root);
			// _orgServ is static and shared, which is one reason the tests must not run in
			// parallel.
			Dynamics._orgServ = new CrmServiceClient("Url=https://crm.example.com");
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("STUB_DATA", null);
			Directory.Delete(_root, true);
		}

		[Fact]
		public void Each_type_family_parses_its_text()
		{
			Assert.Equal(true, Dynamics.ParseValue("t", "flag", "True"));
			// The text is read month first, and the value's UTC form must be 12:30 on 1 March
			// 2026.
			var date = Assert.IsType<DateTime>(Dynamics.ParseValue("t", "date", "03/01/2026 12:30"));
			Assert.Equal(new DateTime(2026, 3, 1, 12, 30, 0), date.ToUniversalTime());
			// The comma is taken as a group separator, so "1,234.5" gives 1234.5m.
			Assert.Equal(1234.5m, Dynamics.ParseValue("t", "amount", "1,234.5"));
			Assert.Equal(0.25, Dynamics.ParseValue("t", "ratio", "0.25"));
			var account = Assert.IsType<EntityReference>(Dynamics.ParseValue("t", "account", "account[" + AccountId + "]"));
			Assert.Equal("account", account.LogicalName);
			Assert.Equal(new Guid(AccountId), account.Id);
			Assert.Equal(99.95m, Assert.IsType<Money>(Dynamics.ParseValue("t", "price", "99.95")).Value);
			// Picklist, State and Status all give an OptionSetValue holding the number.
			foreach (string column in new[] { "choice", "state", "status" })
				Assert.Equal(2, Assert.IsType<OptionSetValue>(Dynamics.ParseValue("t", column, "2")).Value);
			Assert.Equal("Angebot", Dynamics.ParseValue("t", "name", "Angebot"));
			Assert.Equal(new Guid(AccountId), Dynamics.ParseValue("t", "key", AccountId));
			Assert.Equal(42, Dynamics.ParseValue("t", "count", "42"));
			// BigInt gives a long even for 7, and Assert.Equal on boxed values would fail if an
			// int came back.
			Assert.Equal(5000000000L, Dynamics.ParseValue("t", "big", "5000000000"));
			Assert.Equal(7L, Dynamics.ParseValue("t", "big", "7"));
		}

		[Fact]
		public void Text_that_does_not_parse_gives_null()
		{
			// String and the option-set columns are left out of this list; for every listed type,
			// text "x" gives null rather than an exception.
			foreach (string column in new[] { "flag", "date", "amount", "ratio", "account", "price", "choice", "key", "count", "big" })
				Assert.Null(Dynamics.ParseValue("t", column, "x"));
			// A lookup whose brackets hold no valid Guid also gives null.
			Assert.Null(Dynamics.ParseValue("t", "account", "account[x]"));
		}

		[Fact]
		public void An_attribute_type_it_does_not_know_throws()
		{
			// CalendarRules has no branch in the type switch and throws
			// ArgumentOutOfRangeException.
			Assert.Throws<ArgumentOutOfRangeException>(() => Dynamics.ParseValue("t", "rules", "x"));
		}
	}
}
