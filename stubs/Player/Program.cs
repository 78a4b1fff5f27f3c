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
            // With -autoshot the game needs no hands: no input is read, and frames run on until it quits, as the real player's would.
            bool autoshot = Array.IndexOf(Environment.GetCommandLineArgs(), "-autoshot") >= 0;
            var host = new Host(Console.Out);
            host.Boot();
            string line;
            while (!autoshot && !Application.quitting && (line = Console.ReadLine()) != null)
            {
                try { host.Run(line); }
                catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException)
                {
                    Console.WriteLine("? " + e.Message);     // a slip of the hands, not the game's: the session goes on
                }
            }
            if (autoshot)
                for (int i = 0; i < 1_000_000 && !Application.quitting; i++) host.Frame();
            return 0;
        }
    }
}
