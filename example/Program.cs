// Sends the requests named on the command line to the board and prints what comes back.
// Usage: dotnet run --project example -- PORT REQUEST...   (a REQUEST is NAME? or NAME=VALUE)
using System;
using System.Threading;
using ZentaRex;

var done = new ManualResetEventSlim();
var provider = new SerialProvider((data, type) => Console.WriteLine($"event {type}: {data}"),
                                  line => Console.WriteLine($"log: {line}"));
provider.ReceivedError += () => { Console.WriteLine("no answer came"); done.Set(); };
if (!provider.Connect(args[0]))
{
    Console.WriteLine($"could not open port {args[0]}");
    provider.Disconnect();
    return 1;
}
foreach (string request in args[1..])
{
    int split = request.IndexOfAny(new[] { '?', '=' });
    string command = split < 0 ? request : request[..split], arg = split < 0 ? "" : request[split..];
    provider.AddRequest(new SerialRequest(command, arg, (data, type) => Console.WriteLine($"{request} -> {type}: {data}")));
}
provider.AddRequest(new SerialRequest("NULL", "", (data, type) => done.Set()));
done.Wait();
provider.Disconnect();
return 0;
