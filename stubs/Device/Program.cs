// The stand-in device's console: starts the app, prints its screen, reads one input a line (terminal or pipe).
using Caldarix.Device;

var folder = Environment.GetEnvironmentVariable("CALDARIX_DEVICE") ?? Path.Combine(Directory.GetCurrentDirectory(), ".device");
var link = args.SkipWhile(a => a != "--link").Skip(1).FirstOrDefault();
var phone = Phone.Start(folder, link);
Console.WriteLine("Inputs: type TEXT | key backspace|left|right|enter | tap TEXT | hold TEXT | row N | insert N | enter NAME TEXT");
Console.WriteLine("        down|move|up X Y [ID] | pinch SCALE | canvastap | color NAME | answer BUTTON|TEXT | say WORDS");
Console.WriteLine("        link URL | home | back | sleep | resume | wait MS | quit");
Console.Write(phone.Screen());
while (Console.ReadLine() is { } line)
{
	// Piped input is echoed so the transcript shows each input before its screen.
	if (Console.IsInputRedirected)
		Console.WriteLine("> " + line);
	try
	{
		if (!phone.Do(line))
			break;
	}
	catch (Exception e)
	{
		Console.WriteLine("! " + (e.InnerException ?? e).Message);
	}
	Console.Write(phone.Screen());
}
