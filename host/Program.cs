using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BravelandOnline.Core;
using UnityEngine;

namespace GameHost
{
	/// <summary>Runs the game in real time and takes typed commands: look, tap NAME, type NAME TEXT, wait SECONDS,
	/// quit. --data DIR: the player's data folder; --server URL: a server stand-in started alone with --serve.</summary>
	static class Program
	{
		static void Main(string[] args)
		{
			if (args.Contains("--serve"))
			{
				// Start returns the server's address, which a second process can be given through
				// --server.
				Console.WriteLine(new GameServer.Server().Start());
				while (Console.ReadLine() != null) { }
				return;
			}
			// The relative default "playerdata" is made absolute against the current directory.
			using var host = new Host(Path.GetFullPath(Setting(args, "--data") ?? "playerdata"));
			// Host's constructor already pointed serverUrl at its own server; --server overrides
			// that, though Host's server keeps running.
			GameConfig.serverUrl = Setting(args, "--server") ?? GameConfig.serverUrl;
			var lines = new BlockingCollection<string>();
			new Thread(() =>
			{
				for (string line; (line = Console.ReadLine()) != null;)
					lines.Add(line);
				lines.CompleteAdding();
			}) { IsBackground = true }.Start();
			Console.WriteLine("commands: look, tap NAME, type NAME TEXT, wait SECONDS, quit");
			float waitUntil = 0f;
			while (true)
			{
				host.Frame();
				// Sleeping one simulated frame's length keeps frames close to real time; a
				// deltaTime of 0.02 gives 20 ms.
				Thread.Sleep((int)(Engine.deltaTime * 1000));
				if (Time.realtimeSinceStartup < waitUntil)
					continue;
				// IsCompleted turns true only once the reader thread has called CompleteAdding and
				// every queued line has been taken, so queued commands still run after input ends.
				if (!lines.TryTake(out string command))
				{
					if (lines.IsCompleted)
						return;
					continue;
				}
				// The limit of three keeps spaces inside typed text: "type name hello world" gives
				// "type", "name" and "hello world". A blank line gives one empty word, which
				// matches case "".
				string[] words = command.Trim().Split(' ', 3);
				switch (words[0])
				{
					case "look":
						Console.Write(host.Look());
						break;
					case "tap" when words.Length > 1:
						Console.WriteLine(host.Tap(words[1]));
						break;
					case "type" when words.Length > 1:
						Console.WriteLine(host.Type(words[1], words.Length > 2 ? words[2] : ""));
						break;
					// The invariant culture makes "1.5" parse the same on every locale; a wait
					// that doesn't parse falls to default and prints the help.
					case "wait" when words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
						waitUntil = Time.realtimeSinceStartup + seconds;
						break;
					case "quit":
						return;
					case "":
						break;
					default:
						Console.WriteLine("commands: look, tap NAME, type NAME TEXT, wait SECONDS, quit");
						break;
				}
			}
		}

		static string Setting(string[] args, string name)
		{
			int i = Array.IndexOf(args, name);
			// Returns null when the flag is absent or is the last argument.
			return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
		}
	}
}
