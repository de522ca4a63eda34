/*
 * Describes a desktop app that can be detected, quit within a timeout and opened.
 */
using System;

namespace Priredor {
    public interface IClaudeDesktop {
        bool Installed { get; }
        bool Running { get; }
        bool Quit(TimeSpan timeout);
        void Open();
    }
}
