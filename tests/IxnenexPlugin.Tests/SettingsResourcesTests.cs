/*
 * Loads the settings window's XAML and its resource dictionary as plain XML, because WPF cannot
 * run here. It checks that every StaticResource the window names, apart from the host's keys, is
 * defined in the dictionary, and that the dictionary defines nothing the window does not use. It
 * also checks that the window merges that dictionary, and that every translation key in the
 * code-behind equals one of the dictionary's English texts.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace IxnenexPlugin.Tests
{
    // WPF does not run here, so the settings window's resources are checked by reading its files.
    public class SettingsResourcesTests
    {
        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so src/UI is found
        /// relative to the tests folder, whatever the working directory.
        /// </summary>
        private static string Ui([CallerFilePath] string here = "")
            => Path.Combine(Path.GetDirectoryName(here), "..", "..", "src", "UI");

        // Supplied by SimHub, the host, at run time.
        private static readonly string[] HostKeys =
            { "BackgroundBrush", "SecondaryBackgroundBrush", "SHGroupBoxStackPanel", "SHGroupBoxTitle", "SHNote", "SHSectionTitle" };

        [Fact]
        public void Every_resource_the_window_reads_is_defined_and_every_German_key_is_a_resource_text()
        {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var window = XDocument.Load(Path.Combine(Ui(), "SettingsControl.xaml"));
            var dictionary = XDocument.Load(Path.Combine(Ui(), "SettingsResources.xaml"));
            // Keys come from x:Key and values are the element texts; a duplicate key would make
            // ToDictionary throw.
            var defined = dictionary.Root.Elements().ToDictionary(e => (string)e.Attribute(x + "Key"), e => e.Value);

            var read = window.Descendants().SelectMany(e => e.Attributes())
                .SelectMany(a => Regex.Matches(a.Value, @"StaticResource (\w+)").Select(m => m.Groups[1].Value))
                .Distinct().Except(HostKeys).ToList();
            Assert.Equal(177, read.Count);
            Assert.Empty(read.Except(defined.Keys));
            Assert.Empty(defined.Keys.Except(read));
            Assert.Contains(window.Descendants(), e => e.Name.LocalName == "ResourceDictionary"
                && ((string)e.Attribute("Source"))?.EndsWith("/UI/SettingsResources.xaml") == true);

            // Captures the quoted text inside each ["..."] = " entry in the code-behind, which is
            // the key of one translation.
            var german = Regex.Matches(File.ReadAllText(Path.Combine(Ui(), "SettingsControl.xaml.cs")), "\\[\"(.*?)\"\\] = \"")
                .Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(50, german.Count);
            Assert.Empty(german.Except(defined.Values));
            Assert.Equal("Show driver on idle screen", defined["ixnenexResSettingsHintIdleShowDriver"]);
        }
    }
}
