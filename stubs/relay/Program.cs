// Starts the stand-in relay: dotnet run --project stubs/relay -- [port]  (default 3550, on 127.0.0.1)
using System;
using System.Net;
using System.Threading;
using ELTARO.Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 3550;
using var relay = new RelayServer(IPAddress.Loopback, port);
relay.Start();
Console.WriteLine("Stand-in relay listening on 127.0.0.1:" + relay.Port + " (self-signed TLS). Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);
