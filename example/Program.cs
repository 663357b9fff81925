// Example host: starts the plug-in the way BepInEx and the game do, then reads commands.
//   dotnet run --project example -- <game folder>
using System;
using LLLEditor.Example;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <game folder>");
    return 1;
}
var host = new Host(args[0]);
Console.WriteLine(Host.Help);
string line;
while ((line = Console.ReadLine()) != null)
{
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    if (!host.Execute(line)) break;
}
return 0;
