/*
 * Checks that command-line parsing reads the hostname from both its short and long option names,
 * and that arguments without a hostname fail to parse.
 */
using CommandLine;
using SmartNodeOps.Options;
using Xunit;

namespace SmartNodeOps.Tests;

public class CommandLineOptionsTests
{
    [Theory]
    [InlineData("-h")]
    [InlineData("--hostname")]
    public void HostnameIsReadFromEitherName(string name)
    {
        // Each InlineData name is paired with the same value, so both spellings must land in
        // Hostname.
        var result = new Parser().ParseArguments<CommandLineOptions>(new[] { name, "node.example" });

        Assert.Equal("node.example", Assert.IsType<Parsed<CommandLineOptions>>(result).Value.Hostname);
    }

    [Fact]
    public void ArgumentsWithoutHostnameDoNotParse()
    {
        var result = new Parser().ParseArguments<CommandLineOptions>(Array.Empty<string>());

        Assert.IsType<NotParsed<CommandLineOptions>>(result);
    }
}
