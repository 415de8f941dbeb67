// The start: the game's part, on typed lines. See README for the lines it takes.
using FallingTreeExample;

var game = new Game(configLib: args.Contains("--configlib"));
Console.WriteLine("Falling Tree loaded in the stand-in game. Lines: fill, chop, creature, tick, show, render, /command, configlib, unload");
string line;
while ((line = Console.ReadLine()) != null)
{
    try { Console.Write(game.Run(line)); }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is KeyNotFoundException) { Console.WriteLine("error: " + e.Message); }
}
game.Run("unload");
