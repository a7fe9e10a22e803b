using System;
using System.IO;
using Mortis.src;
using Xunit;

namespace Mortis.Tests
{
    public class LevelLoaderTests
    {
        private const string ObjectStart = "<level>\n<interactiveObjects>\n<interactiveObject>\n<key>a</key>\n<texture>t</texture>\n";
        private const string States = "<states>\n<sheet_width>1</sheet_width>\n<sheet_height>1</sheet_height>\n</states>\n";
        private const string ObjectEnd = "</interactiveObject>\n</interactiveObjects>\n</level>\n";

        [Theory]
        [InlineData("<trigger type=\"NoSuchTrigger\"/>")]
        [InlineData("<response type=\"NoSuchResponse\"/>")]
        [InlineData("<response type=\"MoveToTargetResponse\" moveToTargetType=\"MoveToTargetVector\" x=\"5\"/>")]
        [InlineData("<response type=\"MoveToTargetResponse\" moveToTargetType=\"Elsewhere\"/>")]
        [InlineData("<wait/>")]
        public void BadBehaviorsAreLevelFormattingErrors(string child)
        {
            string behaviors = "<behaviors>\n<behavior requireAll=\"true\">\n" + child + "\n</behavior>\n</behaviors>\n";
            Assert.Throws<LevelFormattingException>(() => Load(ObjectStart + States + behaviors + ObjectEnd));
        }

        [Theory]
        [InlineData("<states>\n<alive_state>\n</alive_state>\n<sheet_width>1</sheet_width>\n<sheet_height>1</sheet_height>\n</states>\n")]
        [InlineData("<states>\n<sheet_width>1</sheet_width>\n<sheet_height>1</sheet_height>\n<asleep_state>\n</asleep_state>\n</states>\n")]
        [InlineData("<states>\n<sheet_width>1</sheet_width>\n<sheet_height>1</sheet_height>\n<dead_state>\n<speed>1</speed>\n</dead_state>\n</states>\n")]
        [InlineData(States + "<colour>red</colour>\n")]
        [InlineData(States + "<behaviors>\n<trigger type=\"LifeTrigger\"/>\n</behaviors>\n")]
        public void BadObjectsAreLevelFormattingErrors(string body)
        {
            Assert.Throws<LevelFormattingException>(() => Load(ObjectStart + body + ObjectEnd));
        }

        private static void Load(string xml)
        {
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mortis-" + Guid.NewGuid().ToString("N"));
            string levels = System.IO.Path.Combine(root, "Resources", "Content", "Assets", "level_xml");
            Directory.CreateDirectory(levels);
            Directory.CreateDirectory(System.IO.Path.Combine(root, "bin"));
            File.WriteAllText(System.IO.Path.Combine(levels, "bad.xml"), xml);
            Directory.SetCurrentDirectory(System.IO.Path.Combine(root, "bin"));
            try
            {
                new LevelLoader(null, "bad.xml").GetInteractiveMortisObjects();
            }
            finally
            {
                Directory.SetCurrentDirectory(System.IO.Path.GetTempPath());
                Directory.Delete(root, true);
            }
        }
    }
}
