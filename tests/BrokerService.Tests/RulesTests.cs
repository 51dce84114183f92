using System;
using System.Linq;
using System.Xml.Linq;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Config;
using Xunit;

namespace Obrotro.Cds.CdsController.Tests
{
    /// <summary>
    /// The rules the configure jobs rest on: the command-line parser and the config merge.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void OptionsMatchAnyCaseEitherPrefixAndTheirAlternatives()
        {
            ushort port = 0;
            var help = 0;
            var options = new CommandLineOptions()
                .Add("?|Help", () => help++, "help")
                .Add<ushort>("SdkPort", "port", p => port = p, "sdk");

            options.Parse(new[] { "/help", "-?", "-sdkport", "8080" });

            Assert.Equal(2, help);
            Assert.Equal(8080, port);
            Assert.True(options.Present("SDKPORT"));
            Assert.True(options.Present("?"));
        }

        [Fact]
        public void AnUnknownOptionOrABadValueIsNamedInTheError()
        {
            var options = new CommandLineOptions().Add<ushort>("SdkPort", "port", p => { }).Add("Show", () => { });

            Assert.Contains("'Other'", Assert.Throws<ArgumentException>(() => options.Parse(new[] { "Other" })).Message);
            Assert.Contains("-SdkPort", Assert.Throws<ArgumentException>(() => options.Parse(new[] { "-SdkPort", "70000" })).Message);
            Assert.Contains("-SdkPort", Assert.Throws<ArgumentException>(() => options.Parse(new[] { "-SdkPort" })).Message);
            Assert.False(options.Present("Show"));
        }

        [Fact]
        public void UsageListsOptionsWithHelpEachAfterTheOneItFollows()
        {
            var usage = new CommandLineOptions { UsageHeader = "Header" }
                .Add<ushort>("SdkPort", "port", p => { }, "sdk")
                .Add("Quiet", () => { }, "quiet")
                .Add<ushort>("VdaPort", "port", p => { }, "vda", moveAfterOption: "SdkPort")
                .Add<ushort>("XmlPort", "port", p => { }, "xml", moveAfterOption: "VdaPort")
                .Add<ushort>("WiPort", "port", p => { })
                .UsageText();

            var lines = usage.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToList();
            Assert.Equal("Header", lines[0]);
            Assert.Equal(new[] { "-SdkPort", "-VdaPort", "-XmlPort", "-Quiet" }, lines.Skip(1).Select(l => l.Split(' ')[0]));
            Assert.DoesNotContain("WiPort", usage);
        }

        [Fact]
        public void UpgradeKeepsTheCustomersValuesInTheTemplatesStructure()
        {
            var existing = XDocument.Parse(
                "<configuration><appSettings><add key='A' value='mine' /><add key='Gone' value='1' /><add key='A' value='again' /></appSettings>" +
                "<services><service name='S'><endpoint contract='C' address='http://h:9090/' /></service></services></configuration>");
            var template = XDocument.Parse(
                "<configuration><appSettings><add key='A' value='new' /><add key='B' value='added' /></appSettings>" +
                "<services><service name='S'><endpoint contract='C' address='http://h:80/' binding='b' /></service></services></configuration>");

            var merged = ConfigUpgrade.Upgrade(existing, template, deprecateElementNotPresentInSource: true, deprecateMultipleOccurrences: true);

            var adds = merged.Element("appSettings").Elements("add").ToList();
            Assert.Equal(new[] { "A=mine", "B=added" }, adds.Select(a => (string)a.Attribute("key") + "=" + (string)a.Attribute("value")));
            var deprecated = merged.Element("appSettings").Nodes().OfType<XComment>().Select(c => c.Value).ToList();
            Assert.Equal(2, deprecated.Count);
            Assert.Contains(deprecated, c => c.Contains("again"));
            Assert.Contains(deprecated, c => c.Contains("Gone"));
            var endpoint = merged.Descendants("endpoint").Single();
            Assert.Equal("http://h:9090/", (string)endpoint.Attribute("address"));
            Assert.Equal("b", (string)endpoint.Attribute("binding"));

            var kept = ConfigUpgrade.Upgrade(existing, template, deprecateElementNotPresentInSource: false, deprecateMultipleOccurrences: false);
            Assert.Equal(4, kept.Element("appSettings").Elements("add").Count());
        }
    }
}
