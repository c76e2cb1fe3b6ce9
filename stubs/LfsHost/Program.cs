// Stand-in for a Live for Speed host's InSim port: listens on 127.0.0.1 (port 29999 unless given)
// and passes each typed line to the host as a command.
using LfsHost;

var host = new Host(args.Length > 0 ? int.Parse(args[0]) : 29999);
Console.WriteLine("Listening on 127.0.0.1:" + host.Port);
Console.WriteLine(Host.Usage);
string line;
while ((line = Console.ReadLine()) != null)
    host.Command(line);
