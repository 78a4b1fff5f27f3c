// A stand-in for Unity's player (Unity cannot be had here): it boots the game, runs its frames and takes a
// person's hands and eyes as typed lines on standard input. The end of input quits; so does Application.Quit.
using System;
using UnityEngine;

namespace TheGreatGame.Player
{
    public static class Program
    {
        public static int Main()
        {
            var host = new Host(Console.Out);
            host.Boot();
            string line;
            while (!Application.quitting && (line = Console.ReadLine()) != null)
            {
                try { host.Run(line); }
                catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException)
                {
                    Console.WriteLine("? " + e.Message);     // a slip of the hands, not the game's: the session goes on
                }
            }
            // With -autoshot the game needs no hands: frames run on until it quits, as the real player's would.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-autoshot") >= 0)
                for (int i = 0; i < 1_000_000 && !Application.quitting; i++) host.Frame();
            return 0;
        }
    }
}
