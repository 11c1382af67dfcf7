// The start: loads the plugin into the stand-in game server, then carries out one action a line
// from standard input, and unloads the plugin at the end of input.
GameServer server = new();
CrimsonAlliance.Plugin plugin = GameServer.LoadPlugin();
VAMP.Events.CoreLoaded();
while (Console.ReadLine() is { } line)
{
    try
    {
        server.Do(line);
    }
    catch (Exception e) when (e is KeyNotFoundException or IndexOutOfRangeException or FormatException)
    {
        Console.WriteLine($"Cannot do \"{line}\": {e.Message}");
    }
}
plugin.Unload();
