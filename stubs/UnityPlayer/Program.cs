// Stand-in for the game engine's player (not the engine): it loads the scene (Scene.Load) and
// runs frames at Application.targetFrameRate until the game calls Application.Quit, the input
// ends or Ctrl+C is pressed, then quits (OnApplicationQuit, then every object is destroyed).
// The game reads its own arguments (-uohost, -uoconnect, -shard host:port, -uoshot file.png
// [seconds]) from the command line. The console is the keyboard: each key typed (or character
// piped in) presses its key for one frame, and reaches OnGUI as a KeyDown event. A line that
// starts with ':' is the mouse instead: ":click X Y" clicks the left button at the point (X, Y),
// in GUI points (screen pixels from the top-left, before the game's UI scale).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UOClone.UnityPlayer;

static class Program
{
    /// <summary>What the console has given, one input a frame; null when the input has ended.</summary>
    static readonly ConcurrentQueue<Action> Input = new();

    public static void Main()
    {
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; Application.Quit(); };
        new Thread(ReadConsole) { IsBackground = true }.Start();
        Scene.Load();
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!EngineLoop.QuitRequested)
        {
            int rate = Application.targetFrameRate;
            while (rate > 0 && clock.Elapsed.TotalSeconds < last + 1.0 / rate) Thread.Sleep(1);
            if (Input.TryDequeue(out var input))
                if (input == null) break;
                else input();
            double now = clock.Elapsed.TotalSeconds;
            // As in the engine, a long frame counts as a third of a second at most.
            EngineLoop.Frame((float)Math.Min(now - last, 1 / 3.0));
            last = now;
        }
        EngineLoop.Shutdown();
    }

    /// <summary>Keys from the terminal, or characters from piped input, until the input ends.</summary>
    static void ReadConsole()
    {
        string line = null;
        bool lineStart = true;
        while (true)
        {
            char c;
            Key key = Key.None;
            if (Console.IsInputRedirected)
            {
                int read = Console.In.Read();
                if (read < 0) break;
                c = (char)read;
            }
            else
            {
                var k = Console.ReadKey(true);
                c = k.Key == ConsoleKey.Enter ? '\n' : k.KeyChar;
                if (c == '\0') Enum.TryParse(k.Key.ToString(), out key);   // arrows, F1..F12
            }
            if (line != null)
            {
                if (c != '\n') line += c;
                else { string command = line; Input.Enqueue(() => Command(command)); line = null; }
            }
            else if (lineStart && c == ':') line = "";
            else if (c != '\0') Input.Enqueue(() => EngineLoop.TypeText(c.ToString()));
            else if (key != Key.None) Input.Enqueue(() => EngineLoop.PressKey(key));
            lineStart = c == '\n';
        }
        Input.Enqueue(null);
    }

    /// <summary>A console line after ':': "click X Y".</summary>
    static void Command(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 3 && w[0] == "click" && float.TryParse(w[1], out float x) && float.TryParse(w[2], out float y))
            EngineLoop.Click(new Vector2(x, Screen.height - y));
        else
            Console.Error.WriteLine($"UnityPlayer: unknown command ':{line}' (try :click X Y)");
    }
}
