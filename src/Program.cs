/*
 * Validates a source XML file and a report file given as two arguments, then rewrites the source
 * file in place so that its Target element holds a fresh Checks element with warning and error
 * counts taken from the report. Checks run in a fixed order: argument count and path form, then
 * folder and name matching, then source structure, then report structure. The first failure sets a
 * StateValue that skips every later step. The Checks block is built and saved only when all checks
 * pass, and the final state is returned as the process exit code, with zero meaning success.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Linq;

namespace CheckResultOnDdtFile
{
	class Program
	{
		#region DEFINITIONS

		/// <summary>
		/// Bound to the "ddt" prefix for XPath queries and used when creating the Checks and Ctrl
		/// elements, so the new elements share the namespace of the existing Target element.
		/// </summary>
		private static string DDT_NameSpace = "http://www-diag.renault.com/2002/ECU";

		/// <summary>引数列挙体</summary>
		private struct Arguments
		{
			/// <summary>
			/// Indexes of the two command-line arguments; Number is the exact argument count Main
			/// accepts.
			/// </summary>
			internal const int DDT_File = 0;
			internal const int REP_File = 1;
			internal const int Number = 2;
		}

		/// <summary>状態列挙体</summary>
		private enum StateValue : int
		{
			/// <summary>
			/// Each value becomes the process exit code: zero for success and a distinct negative
			/// number for each kind of failure.
			/// </summary>
			OK							 =  0,
			ArgumentError				 = -1,
			InvalidDdtFile				 = -2,
			UnchangeableDdtFile			 = -3,
			InvalidReportFile			 = -4,
			NotMachtingReportDdt		 = -5,
			AbnormalProgramTermination	 = -6,
		}

		#endregion

		#region MAIN PROCESS

		static int Main(string[] args)
		{
			XmlDocument	ddtDoc = null;		//	XMLドキュメント
			XDocument	repDoc = null;		//	XMLドキュメント
			StateValue	state = StateValue.OK;
			
			//	引数数チェック
			if ( args.Count() != Arguments.Number ) {
				state = StateValue.ArgumentError;					//	Argument error.
			}
			else if ( args[Arguments.DDT_File].StartsWith("http") ) {
				// Paths starting like URLs are refused before any FileInfo is built, since the
				// updated document is later saved back to this same path.
				state = StateValue.UnchangeableDdtFile;				//	Unchangeable file path.
			}
			else if ( args[Arguments.DDT_File].StartsWith("file:") ) {
				state = StateValue.UnchangeableDdtFile;				//	Unchangeable file path.
			}
			else {
				FileInfo	src = new FileInfo(args[Arguments.DDT_File]);
				FileInfo	rep = new FileInfo(args[Arguments.REP_File]);
				
				// Files in this folder are refused because they may be read-only, and the file is
				// saved back in place at the end. Windows paths ignore case, and so does the comparison.
				if ( String.Equals(src.DirectoryName, @"C:\DDT2000data\ecus", StringComparison.OrdinalIgnoreCase) ) {
					state = StateValue.UnchangeableDdtFile;			//	本体フォルダのDDTは、読み取り専用の可能性がある
				}
				//	REP名にDDT名が含まれていなければ不一致と判定
				else if ( !(rep.Name.Contains(src.Name)) ) {
					// The match is a substring test on file names only: a report named "a.xml.rep"
					// matches a source "a.xml", but a report named "a.rep" does not.
					state = StateValue.NotMachtingReportDdt;
				}
				else {
					XmlNamespaceManager	nsmgr = null;

					#region check source DDT file

					try {
						ddtDoc = new XmlDocument();
						ddtDoc.Load(src.FullName);

						nsmgr = new XmlNamespaceManager(ddtDoc.NameTable);
						nsmgr.AddNamespace("ddt", DDT_NameSpace);

						// The do/while(false) runs once, and break leaves it early after a failure
						// state is set.
						do {
							if ( ddtDoc.SelectSingleNode(@"/xml") == null ) {
								state = StateValue.InvalidDdtFile;
								break;
							}
							else if ( ddtDoc.SelectSingleNode(@"/xml/ddt:Target", nsmgr) == null ) {
								state = StateValue.InvalidDdtFile;
								break;
							}

							//	クリア
							while ( ddtDoc.SelectSingleNode(@"/xml/ddt:Target/ddt:Checks", nsmgr) != null ) {
								// Existing Checks elements are removed one at a time, re-querying
								// on each pass, so a file that was processed before ends up with
								// one replaced Checks block rather than an extra one.
								ddtDoc.SelectSingleNode(@"/xml/ddt:Target", nsmgr).RemoveChild(
									ddtDoc.SelectSingleNode(@"/xml/ddt:Target/ddt:Checks", nsmgr) );
							}
						} while ( false );
					}
					catch (System.IO.FileNotFoundException) {
						// A missing or malformed source file counts as InvalidDdtFile; any other
						// exception, such as an access error, falls through to the general handler
						// and gives AbnormalProgramTermination.
						state = StateValue.InvalidDdtFile;
	                }
					catch (XmlException) {
						state = StateValue.InvalidDdtFile;
					}
	                catch (Exception) {
						state = StateValue.AbnormalProgramTermination;
					}

					#endregion

					#region check report file

					if ( state == StateValue.OK ) {
						try {
							// The report is queried by unqualified names, so its elements must
							// have no namespace, and its root must be named "check".
							repDoc = XDocument.Load(rep.FullName);

							do {
								if ( repDoc.Element("check") == null ) {
									state = StateValue.InvalidReportFile;
									break;
								}
							} while ( false );
						}
						catch (System.IO.FileNotFoundException) {
							state = StateValue.InvalidReportFile;
						}
						catch (XmlException) {
							state = StateValue.InvalidReportFile;
						}
		                catch (Exception) {
							state = StateValue.AbnormalProgramTermination;
						}
					}

					#endregion

					if ( state == StateValue.OK ) {
						Int32		wC, eC;

						XmlElement	elemCtrl;

						XmlElement	elemChecks = ddtDoc.CreateElement("Checks", DDT_NameSpace);

						// Version copies the CheckerVersion text from the report root when present
						// and otherwise holds "N/A".
						if ( repDoc.Element("check").Element("CheckerVersion") != null ) {
							elemChecks.SetAttribute("Version", repDoc.Element("check").Element("CheckerVersion").Value);
						}
						else {
							elemChecks.SetAttribute("Version", @"N/A");
						}
						// Local time in the pattern yyyyMMddTHHmmss: date digits, a literal T,
						// then hours, minutes and seconds.
						elemChecks.SetAttribute("Date", DateTime.Now.ToString("yyyyMMddTHHmmss"));
						//
						//	DDT2000
						//
						wC = repDoc.Descendants("warning").Where(x => x.Attribute("type")?.Value == @"DDT2000").Count();
						eC = repDoc.Descendants("error").Where(x => x.Attribute("type")?.Value == @"DDT2000").Count();
						elemCtrl = ddtDoc.CreateElement("Ctrl", DDT_NameSpace);
						elemCtrl.SetAttribute("Type",    "DDT2000");
						elemCtrl.SetAttribute("Warning", wC.ToString());
						elemCtrl.SetAttribute("Error",   eC.ToString());
						elemChecks.AppendChild(elemCtrl);
						//
						//	CPDD
						//
						wC = repDoc.Descendants("warning").Where(x => x.Attribute("type")?.Value == @"CPDD").Count();
						eC = repDoc.Descendants("error").Where(x => x.Attribute("type")?.Value == @"CPDD").Count();
						elemCtrl = ddtDoc.CreateElement("Ctrl", DDT_NameSpace);
						elemCtrl.SetAttribute("Type",    "CPDD");
						elemCtrl.SetAttribute("Warning", wC.ToString());
						elemCtrl.SetAttribute("Error",   eC.ToString());
						elemChecks.AppendChild(elemCtrl);
						//
						//	DAIMLER-ODX
						//
						wC = repDoc.Descendants(@"warning").Where(x => x.Attribute("type")?.Value == @"DAIMLER").Count();
						eC = repDoc.Descendants(@"error").Where(x => x.Attribute("type")?.Value == @"DAIMLER").Count();
						elemCtrl = ddtDoc.CreateElement("Ctrl", DDT_NameSpace);
						elemCtrl.SetAttribute("Type",    "DAIMLER-ODX");
						elemCtrl.SetAttribute("Warning", wC.ToString());
						elemCtrl.SetAttribute("Error",   eC.ToString());
						elemChecks.AppendChild(elemCtrl);
						//
						//	ALLIANCE-ODX
						//
						wC = repDoc.Descendants(@"warning").Where(x => x.Attribute("type")?.Value == @"ALLIANCE").Count();
						eC = repDoc.Descendants(@"error").Where(x => x.Attribute("type")?.Value == @"ALLIANCE").Count();
						elemCtrl = ddtDoc.CreateElement("Ctrl", DDT_NameSpace);
						elemCtrl.SetAttribute("Type",    "ALLIANCE-ODX");
						elemCtrl.SetAttribute("Warning", wC.ToString());
						elemCtrl.SetAttribute("Error",   eC.ToString());
						elemChecks.AppendChild(elemCtrl);

						//	エレメント挿入
						ddtDoc.SelectSingleNode(@"/xml/ddt:Target", nsmgr).PrependChild(elemChecks);
						//	ファイル保存
						try {
							// PrependChild makes Checks the first child of Target, which the
							// earlier validation confirmed exists; saving then overwrites the
							// source file.
							ddtDoc.Save(src.FullName);
						}
						catch (Exception) {
							state = StateValue.AbnormalProgramTermination;
						}
					}
				}
			}

			// The enum cast gives the exit code seen by the caller.
			return (int)state;
		}

		#endregion
	}
}
