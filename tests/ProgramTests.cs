/*
 * Tests the program's entry point, which takes a DDT XML file and a checker report, by invoking it
 * with argument arrays and reading the DDT file back. Each test writes its inputs into its own
 * temporary directory, which Dispose deletes. Successful runs must leave one Checks element first
 * under Target, holding a version, a timestamp and per-type warning and error counts. Refused
 * inputs must return their own negative code and leave the DDT text untouched.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace CheckResultOnDdtFile.Tests
{
	public class ProgramTests : IDisposable
	{
		private const string Ns  = "http://www-diag.renault.com/2002/ECU";
		private const string Ddt = "<xml><Target xmlns='" + Ns + "'><Data/><Checks Version='old'/></Target></xml>";
		private const string Rep = "<check/>";

		/// <summary>
		/// xUnit builds a new instance per test, so every test gets a fresh directory.
		/// </summary>
		private readonly string dir = Directory.CreateTempSubdirectory().FullName;

		public void Dispose() => Directory.Delete(dir, true);

		private string Write(string name, string text)
		{
			string path = Path.Combine(dir, name);
			// A null text creates no file, so the returned path names a missing report.
			if ( text != null ) {
				File.WriteAllText(path, text);
			}
			return path;
		}

		//	利用者のコマンドラインと同じく、プログラムの入口を引数配列で呼ぶ
		private static int Run(params string[] args)
			=> (int)Assembly.Load("CheckResultOnDdtFile").EntryPoint.Invoke(null, new object[] { args });

		/// <summary>
		/// Root is the outer xml element; Target is found only in the Ns namespace.
		/// </summary>
		private static XElement Target(string ddt)
			=> XDocument.Load(ddt).Root.Element(XName.Get("Target", Ns));

		[Fact]
		public void Writes_counts_per_checker_type_into_the_ddt_file()
		{
			string ddt = Write("ECU.xml", Ddt);
			string rep = Write("ECU.xml.report.xml",
				"<check><CheckerVersion>2.1</CheckerVersion>" +
				"<warning type='DDT2000'/><warning type='DDT2000'/><error type='CPDD'/>" +
				"<group><error type='DAIMLER'/><warning type='ALLIANCE'/><error type='ALLIANCE'/></group></check>");

			Assert.Equal(0, Run(ddt, rep));

			XElement target = Target(ddt);
			XElement checks = Assert.Single(target.Elements(XName.Get("Checks", Ns)));
			// The old Checks element must be replaced, not kept beside the new one, and moved to
			// the front.
			Assert.Same(checks, target.Elements().First());
			Assert.Equal("2.1", checks.Attribute("Version").Value);
			Assert.Matches(@"^\d{8}T\d{6}$", checks.Attribute("Date").Value);
			// Counts gather across nesting: the two DDT2000 warnings give "2 0", and types inside
			// group appear with an -ODX suffix.
			Assert.Equal(
				new[] { "DDT2000 2 0", "CPDD 0 1", "DAIMLER-ODX 0 1", "ALLIANCE-ODX 1 1" },
				checks.Elements().Select(c => $"{c.Attribute("Type").Value} {c.Attribute("Warning").Value} {c.Attribute("Error").Value}"));
		}

		[Fact]
		public void Version_is_NA_without_CheckerVersion()
		{
			string ddt = Write("ECU.xml", Ddt);

			// Rep has no CheckerVersion child.
			Assert.Equal(0, Run(ddt, Write("ECU.xml.report.xml", Rep)));
			Assert.Equal("N/A", Target(ddt).Element(XName.Get("Checks", Ns)).Attribute("Version").Value);
		}

		//	args: "{d}" は DDT、"{r}" は REP のパス、"|" で区切る
		[Theory]
		[InlineData("{d}",          Ddt,      "ECU.xml.report.xml", Rep,         -1)]
		[InlineData("http:{d}|{r}", Ddt,      "ECU.xml.report.xml", Rep,         -3)]
		[InlineData("file:{d}|{r}", Ddt,      "ECU.xml.report.xml", Rep,         -3)]
		[InlineData("{d}|{r}",      Ddt,      "Other.report.xml",   Rep,         -5)]
		[InlineData("{d}|{r}",      "<xml/>", "ECU.xml.report.xml", Rep,         -2)]
		[InlineData("{d}|{r}",      "no xml", "ECU.xml.report.xml", Rep,         -2)]
		[InlineData("{d}|{r}",      Ddt,      "ECU.xml.report.xml", null,        -4)]
		[InlineData("{d}|{r}",      Ddt,      "ECU.xml.report.xml", "<report/>", -4)]
		public void Refusals_give_their_code_and_leave_the_ddt_file_unchanged(
			string args, string ddtText, string repName, string repText, int code)
		{
			string ddt = Write("ECU.xml", ddtText);
			string rep = Write(repName, repText);

			// "{d}" alone yields one argument and -1; a report named other than the DDT path plus
			// ".report.xml" yields -5.
			Assert.Equal(code, Run(args.Replace("{d}", ddt).Replace("{r}", rep).Split('|')));
			// Comparing raw text shows a refusal never rewrites the file.
			Assert.Equal(ddtText, File.ReadAllText(ddt));
		}
	}
}
