using System;
using Xunit;

// The add-in keeps its state in static fields, so the tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Uploadbutton.Tests
{
	public class RuleTests
	{
		public RuleTests()
		{
			Logger.InitWriteLog();
		}

		[Fact]
		public void EscapeChar_swaps_characters_that_cannot_go_into_a_file_name_and_shrinks_runs()
		{
			Assert.Equal("Angebot_ 10_ _Kunde_ Nr_1_", Helper.EscapeChar("Angebot: 10% <Kunde> Nr#1?"));
			Assert.Equal("a_b_c_d_e_f", Helper.EscapeChar("a/b|c{d}e[f"));
			Assert.Equal("a_b_c_d", Helper.EscapeChar("a..b  c____d"));
		}

		[Fact]
		public void SetLastError_is_German_for_1031_and_English_otherwise()
		{
			Logger._lcid = 1031;
			Assert.Equal("Fehler", Logger.SetLastError("Fehler", "error"));
			Assert.Equal("Fehler", Logger._lastError);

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

			var unlisted = new ResolveEventArgs("Some.Other.Library, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null");
			Assert.Null(Helper.ReturnAvailableAssembly(null, unlisted));
		}
	}
}
