// The start: does the host's part of Unity and no more. It registers the two scenes, loads
// InitalScene, runs the frame loop in real time and reads a person's typed input from standard
// input (see README).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Application.persistentDataPath = args.Length > 0 ? args[0] : "data";
            bool quit = false;
            Application.onQuit = () => quit = true;
            Scenes.Register();
            EngineLoop.loadScene("InitalScene");

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            double last = 0, nextInput = 0;
            while (!quit)
            {
                double now = clock.Elapsed.TotalSeconds;
                EngineLoop.step((float)(now - last));
                last = now;
                if (now >= nextInput && lines.TryTake(out var input))
                {
                    Console.WriteLine("> " + input);
                    if (input.Trim() == "quit")
                        break;
                    nextInput = now + Commands.Run(input);
                }
                else if (lines.IsCompleted && now >= nextInput)
                    break;
                Thread.Sleep(15);
            }
            // The player ends its process on quit, whatever its threads (the Connector's reader) do.
            Environment.Exit(0);
        }
    }
}
