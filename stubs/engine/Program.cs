// Stand-in for the sing-box tunnel engine that TunnelHost starts (TunnelHost.EnginePath), for
// machines without it. Started as `sing-box run -c <config>`: it reads the config, refuses one the
// real engine would reject (no tun inbound, no outbound) with a message and exit code 1, prints
// that it started, and runs until it is killed or its input is closed. It creates no adapter and
// carries no traffic.
using System.Text.Json.Nodes;

var config = JsonNode.Parse(File.ReadAllText(args[Array.IndexOf(args, "-c") + 1]))!;
if (config["inbounds"]?.AsArray().Any(i => (string?)i?["type"] == "tun") != true)
{
    Console.Error.WriteLine("FATAL[0000] stand-in engine: the config has no tun inbound");
    return 1;
}
if (config["outbounds"]?.AsArray().Count is not > 0)
{
    Console.Error.WriteLine("FATAL[0000] stand-in engine: the config has no outbound");
    return 1;
}

Console.Error.WriteLine("INFO[0000] sing-box started (stand-in engine)");
Console.In.ReadToEnd();
return 0;
