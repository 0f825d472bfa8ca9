/*
 * The example: one game of the level, with the plug-in loaded. Without options it runs commands from
 * a script file or standard input in single-player; --host PORT first waits for a second game to
 * join on that loopback port; --join PORT is that second game. Each reads its config under the
 * folder it runs in.
 */
using System;
using System.IO;
using Stubs;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Engine.Shown += line => Console.WriteLine($"[{Time.time,6:0.00}] {line}");
            string script = null;
            int host = 0, join = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--host") host = int.Parse(args[++i]);
                else if (args[i] == "--join") join = int.Parse(args[++i]);
                else script = args[i];
            }

            using var game = new Game(Environment.CurrentDirectory);
            if (join > 0)
            {
                Engine.Show($"joining the game on port {join}");
                game.Join(join);
                return 0;
            }
            if (host > 0)
            {
                Engine.Show($"waiting for a second game on port {host}");
                game.Host(host);
                Engine.Show("a second game has joined");
            }
            using TextReader input = script != null ? File.OpenText(script) : Console.In;
            game.RunScript(input);
            return 0;
        }
    }
}
