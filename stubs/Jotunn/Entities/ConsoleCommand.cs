// Small working replacement of Jotunn (written from the mod's callers).
using System.Collections.Generic;

namespace Jotunn.Entities
{
    /// <summary>A console command a mod adds through CommandManager: the words after the name reach Run.</summary>
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool OnlyServer => false;
        public virtual bool IsSecret => false;
        public virtual bool OnlyAdmin => false;

        /// <summary>Runs the command; args are the words typed after its name.</summary>
        public abstract void Run(string[] args);

        /// <summary>Words offered for tab completion.</summary>
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}
