using System.Linq;
using BelleFen.Copyright;
using Xunit;

namespace BelleFen.Tests
{
	public class CopyrightTests
	{
		[Fact]
		public void LicenseManagerListsTheAssemblysExternalCopyrightsFirstNameWins()
		{
			var licenses = LicenseManager.GetLicenses(typeof(CopyrightTests).Assembly).ToList();

			Assert.Equal(new[] { "K4os LZ4", "Snappier" }, licenses.Select(l => l.Name).OrderBy(n => n));
			var snappier = licenses.Single(l => l.Name == "Snappier");
			Assert.Equal(License.MIT, snappier.License);
			Assert.Equal("Snappier authors", snappier.Copyright);
		}
	}
}
