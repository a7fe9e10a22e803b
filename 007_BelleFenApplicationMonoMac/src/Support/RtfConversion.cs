/*
 * Converts an RTF string to plain text in two passes. The parser builds a group tree, then the
 * interpreter walks that tree into a text converter whose output is returned.
 */
using Itenso.Rtf;
using Itenso.Rtf.Parser;
using Itenso.Rtf.Support;
using Itenso.Rtf.Converter.Text;
using BelleFen.Application;
using BelleFen.Application.MonoMac;
using BelleFen.Util.Extensions;

namespace BelleFen.Application.MonoMac.Support
{
	public static class RtfConversion
	{
		public static string RtfToPlainText(string rtf)
		{
			// create a RtfParser listener that creates an IRtfGroup structure
			var interpreter = new Itenso.Rtf.Parser.RtfParserListenerStructureBuilder();
			var rtfParser = new Itenso.Rtf.Parser.RtfParser(new IRtfParserListener[] { interpreter });
			// Anything after the closing brace of the root group is skipped.
			rtfParser.IgnoreContentAfterRootGroup = true;

			var source = new RtfSource(rtf);
			rtfParser.Parse(source);

			// convert the parser structure into plain text
			var settings = new RtfTextConvertSettings();
			// Hidden text is kept in the output.
			settings.IsShowHiddenText = true;
			RtfTextConverter textConverter = new RtfTextConverter((RtfTextConvertSettings)settings);
			RtfInterpreterTool.Interpret(interpreter.StructureRoot, new IRtfInterpreterListener[] { textConverter });
			return textConverter.PlainText;
		}
	}
}
