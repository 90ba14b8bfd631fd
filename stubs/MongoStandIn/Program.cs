// A stand-in for a MongoDB server, not a MongoDB server: it keeps its data in memory and answers only
// what the stores of this package send. Usage: dotnet run --project stubs/MongoStandIn [port]
var server = new MongoStandIn.StandInServer(args.Length > 0 ? int.Parse(args[0]) : 27017);
server.Start();
Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
