// Stand-in for the game: the console (command registry, running a typed line, output lines).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(Terminal.ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    // A command registers itself under its name when made.
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public List<string> m_output = new List<string>();

    public void AddString(string text) { m_output.Add(text); }

    public void TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line ?? "", this);
        if (args.Length == 0) return;
        // Every registered command runs in this stub, while the game also refuses cheat-only
        // commands unless cheats are turned on with devcommands.
        if (commands.TryGetValue(args[0], out ConsoleCommand command)) command.RunAction(args);
        else AddString("Unknown command " + args[0]);
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
