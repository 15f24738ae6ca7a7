// dotnet run --project example -- [lll|dawn] [ship fire-exit doors, default 1] [interior fire exits, default 2]
var host = new Host();
host.Load(Host.Plugins);
host.Build(args.Length > 1 ? int.Parse(args[1]) : 1, args.Length > 2 ? int.Parse(args[2]) : 2);
host.Land(args.Length > 0 && args[0] == "dawn");
System.Console.WriteLine("Landed:");
host.Report();
host.Round.ShipHasLeft();
System.Console.WriteLine("After the ship left:");
host.Report();
