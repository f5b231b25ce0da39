// Stand-in for the device: type commands on standard input, see each screen as text.
using WelbeLix.DeviceHost;

using var phone = new Phone();
Console.WriteLine(phone.Screen());
while (Console.ReadLine() is { } command && !command.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase))
{
    Console.WriteLine("> " + command);
    Console.WriteLine(phone.Run(command));
}
