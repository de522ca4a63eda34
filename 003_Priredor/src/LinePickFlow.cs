using System;
using System.Threading.Tasks;

namespace Priredor
{
    /// <summary>
    /// One pick of a line from the list: the list is refreshed first (briefly), the pick is judged
    /// on it, and then it is either refused, made the chosen line, or — with a session up — the
    /// live session is moved there. The window hands in every step.
    /// </summary>
    public sealed class LinePickFlow
    {
        public Func<Task> Refresh;
        // A reason the line can't be had, or null.
        public Func<string, string> Judge;
        public Func<bool> Connected;
        public Func<string> Current;
        public Func<string, bool> ConfirmLeave;
        // Moves the live session; it asks for its own confirmation.
        public Func<string, Task> Switch;
        public Action<string, string> Refuse;
        public Action<string> Choose;
        // On while the refresh runs, off after.
        public Action<bool> Checking;

        public async Task Pick(string line)
        {
            // The line already chosen only closes the list.
            if (line == Current()) { Choose(line); return; }
            Checking(true);
            try { await Refresh(); }
            finally { Checking(false); }
            string why = Judge(line);
            if (why != null) { Refuse(line, why); return; }
            if (Connected()) { await Switch(line); return; }
            if (ConfirmLeave(line)) Choose(line);
        }

        /// <summary>
        /// Waits for the work at most the given time; past it, tells the caller and goes on
        /// while the work finishes on its own.
        /// </summary>
        public static async Task Briefly(Task work, int milliseconds, Action late)
        {
            if (await Task.WhenAny(work, Task.Delay(milliseconds)) != work) late();
        }
    }
}
