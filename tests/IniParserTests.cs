/*
 * Checks IniParser on text and on a stream: section and property counts, lookup by method and by
 * indexer, comment stripping and the failure cases. One more test checks AssemblyUtilities'
 * versionless resolver.
 */
using System.Reflection;
using System.Text;
using AlbeRo.LumenX.Utilities.Parsers;
using AlbeRo.LumenX.Utilities.Reflection;
using Xunit;

namespace Tests;

public class IniParserTests
{
    /// <summary>
    /// Holds a full-line comment, a blank line, an inline comment after a value and an empty value.
    /// The last two must come out as "30" and an empty string.
    /// </summary>
    private const string Text =
        "; leading comment\n" +
        "[General]\n" +
        "Name = Socket station 1\n" +
        "\n" +
        "Timeout = 30 ; seconds\n" +
        "[Network]\n" +
        "Gateway =\n";

    [Fact]
    public void ParsesSectionsAndPropertiesFromTextAndStream()
    {
        var ini = new IniParser(Text);

        Assert.Equal(2, ini.SectionCount);
        Assert.Equal(3, ini.PropertyCount);
        Assert.Equal("Socket station 1", ini.GetProperty("General", "Name"));
        Assert.Equal("30", ini["General"]["Timeout"]);
        Assert.Equal(string.Empty, ini["Network"]["Gateway"]);
        Assert.Equal("30", new IniParser(new MemoryStream(Encoding.UTF8.GetBytes(Text))).GetProperty("General", "Timeout"));
        // Brackets inside a value do not start a section.
        Assert.Equal("Mask[0]", new IniParser("[General]\nName = Mask[0]\n").GetProperty("General", "Name"));
    }

    [Fact]
    public void ErrorPaths()
    {
        Assert.ThrowsAny<Exception>(() => new IniParser("Name = no section\n"));

        var ini = new IniParser(Text);
        // GetProperty gives an empty string for an unknown key or section, while the indexer
        // throws for an unknown section.
        Assert.Equal(string.Empty, ini.GetProperty("General", "Missing"));
        Assert.Equal(string.Empty, ini.GetProperty("Unknown", "Name"));
        Assert.Throws<KeyNotFoundException>(() => ini["Unknown"]);
    }

    [Fact]
    public void ResolverLoadsAnAssemblyWhoseAskedVersionIsNotInstalled()
    {
        var asked = new AssemblyName("Microsoft.Extensions.Logging.Abstractions, Version=99.9.9.9");

        Assembly assembly = AssemblyUtilities.VersionlessAssemblyResolver(asked);

        Assert.Equal("Microsoft.Extensions.Logging.Abstractions", assembly.GetName().Name);
        Assert.NotEqual(new Version(99, 9, 9, 9), assembly.GetName().Version);
    }
}
