// The stand-in game's console program (see Game.cs): starts the mod in the stand-in game and
// plays a script of what the game paints and what the player presses, printing what the mod says.
//   dotnet run --project stubs/Injustice2 -- SCRIPT      (no SCRIPT: standard input)
// Script lines (paths hold no spaces, TEXT is the rest of the line, # starts a comment):
//   text PATH TEXT | grid ID CELLPATH ... (- an empty slot) | focus ID INDEX | focusat ID X Y
//   state PATH STATE | localize SECTION KEY TEXT | key F1 ... F12 | pad | wait MS
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AccessKit;

namespace Injustice2;

public static class Program
{
    public static int Main(string[] args)
    {
        TextReader script = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        var game = new Game();
        game.Said += (text, interrupt) => Console.WriteLine((interrupt ? "say: " : "say (queued): ") + text);
        if (!Mod.Start(game, game.Module, game.ModuleSize))
        {
            Console.WriteLine("mod did not install");
            return 1;
        }
        game.Start();
        string? line;
        while ((line = script.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string Rest(int from) => string.Join(' ', word.Skip(from));
            switch (word[0])
            {
                case "text": game.SetText(word[1], Rest(2)); break;
                case "grid": game.Grid(word[1], word.Skip(2).Select(c => c == "-" ? null : c).ToArray()); break;
                case "focus": game.Focus(word[1], int.Parse(word[2])); break;
                case "focusat": game.FocusAt(word[1], int.Parse(word[2]), int.Parse(word[3])); break;
                case "state": game.SetState(word[1], word[2]); break;
                case "localize": game.Localize(word[1], word[2], Rest(3)); break;
                // F1 is virtual key 112, F12 is 123.
                case "key": game.Press(111 + int.Parse(word[1].Substring(1))); break;
                case "pad": game.PadRepeat(); break;
                case "wait": Thread.Sleep(int.Parse(word[1])); break;
                default: Console.Error.WriteLine("unknown script line: " + line); break;
            }
        }
        Thread.Sleep(1000);
        Mod.Stop();
        return 0;
    }
}
