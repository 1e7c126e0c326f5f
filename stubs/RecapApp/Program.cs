// Stand-in for the Recap app: starts its local sidecar endpoint and serves until stopped.
// Usage: dotnet run --project stubs/RecapApp [port]   (port 8765 when none is given)

using RecapApp;

int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
var endpoint = new SidecarEndpoint(port);
endpoint.Start();
Console.WriteLine("Recap stand-in listening on " + endpoint.BaseUrl + "; token written to " + endpoint.DiscoveryFile);
Thread.Sleep(Timeout.Infinite);
