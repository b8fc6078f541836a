// Stands in for FXServer: loads the resource from the current directory, raises its events from
// typed commands and prints everything it sends.
using CitizenFX.Core;
using System.Text.Json;

// The folder's name becomes the resource name, which LoadResourceFile needs to match before it
// reads anything from that folder.
Host.ResourcePath = Directory.GetCurrentDirectory();
Host.ResourceName = Path.GetFileName(Host.ResourcePath);
// A null target prints as "event", "-1" as "all <-" and any other handle as "client <handle> <-",
// followed by the event name and the arguments as JSON.
Host.Sent = (target, eventName, args) => Console.WriteLine(
    $"{(target == null ? "event" : target == "-1" ? "all <-" : $"client {target} <-")} {eventName} {JsonSerializer.Serialize(args)}");
Host.Scripts.Add(new Server.Main());
Host.Raise(null, "onServerResourceStart", Host.ResourceName);

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "join" && words.Length >= 3)
    {
        // Words after the name become identifiers, or none with three words, and a handle already
        // joined is replaced.
        Host.Players[words[1]] = new Player(words[1], words[2], words[3..]);
        Host.Raise(Host.Players[words[1]], "playerJoining");
    }
    else if (words[0] is not ("ace" or "event" or "drop") || words.Length < (words[0] == "drop" ? 2 : 3))
        Console.WriteLine($"unknown command: {line}");
    else if (!Host.Players.TryGetValue(words[1], out Player player))
        Console.WriteLine($"unknown player: {words[1]}");
    else if (words[0] == "ace")
        Host.Aces.Add((words[1], words[2]));
    else if (words[0] == "event")
        Host.Raise(player, words[2], words[3..]);
    else
    {
        // The player is removed only after the handlers ran, so they can still look up the
        // player's identifiers.
        Host.Raise(player, "playerDropped", string.Join(' ', words[2..]));
        Host.Players.Remove(words[1]);
    }
}
