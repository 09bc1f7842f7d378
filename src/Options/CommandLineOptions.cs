/*
 * Declares a required hostname argument, given as -h or --hostname, for the CommandLine parser.
 */
using CommandLine;

namespace SmartNodeOps.Options;

public class CommandLineOptions
{
    [Option('h', "hostname", Required = true, HelpText = "The hostname or IP address.")]
    public string Hostname { get; set; }
}
