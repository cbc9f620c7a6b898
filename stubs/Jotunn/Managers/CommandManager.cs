// Small working replacement of Jotunn (written from the mod's callers).
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>Console commands from mods, registered into the game console (Terminal.commands).</summary>
    public partial class CommandManager
    {
        private static CommandManager s_instance;
        public static CommandManager Instance => s_instance ?? (s_instance = new CommandManager());

        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();

        internal static void Reset() => s_instance = null;

        /// <summary>Adds the command to the game console. False if a mod already added one with that name.</summary>
        public bool AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name))
            {
                Logger.Warning("AddConsoleCommand: command without a name");
                return false;
            }
            if (CustomCommands.Exists(c => c.Name.ToLowerInvariant() == cmd.Name.ToLowerInvariant()))
            {
                Logger.Warning("AddConsoleCommand: a command called " + cmd.Name + " was already added");
                return false;
            }
            CustomCommands.Add(cmd);
            Register(cmd);
            return true;
        }

        /// <summary>Stand-in only: whether the game console currently holds the command.</summary>
        public bool IsRegistered(ConsoleCommand cmd) =>
            Terminal.commands != null && Terminal.commands.TryGetValue(cmd.Name.ToLowerInvariant(), out var held) && held != null && _held.Contains(held);

        private readonly HashSet<Terminal.ConsoleCommand> _held = new HashSet<Terminal.ConsoleCommand>();

        internal void SyncGame()
        {
            foreach (var cmd in CustomCommands)
                if (!IsRegistered(cmd)) Register(cmd);
        }

        private void Register(ConsoleCommand cmd)
        {
            var gameCommand = new Terminal.ConsoleCommand(cmd.Name, cmd.Help,
                args => cmd.Run(args.Args.Skip(1).ToArray()),
                isCheat: cmd.IsCheat, isNetwork: cmd.IsNetwork, onlyServer: cmd.OnlyServer, isSecret: cmd.IsSecret,
                optionsFetcher: () => cmd.CommandOptionList(), onlyAdmin: cmd.OnlyAdmin);
            _held.Add(gameCommand);
        }
    }
}
