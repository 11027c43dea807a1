// Host stand-in: starts the app as a MAUI platform host would and drives its page from standard input.
using SelsaLin.Host;

var dataDirectory = Environment.GetEnvironmentVariable("HOST_DATA_DIR") is { Length: > 0 } dir ? dir : Path.Combine(Path.GetTempPath(), "selsalin-host");
var session = new HostSession(dataDirectory, Console.Out);
session.Execute("activate");
while (Console.ReadLine() is { } line && session.Execute(line))
{
}
