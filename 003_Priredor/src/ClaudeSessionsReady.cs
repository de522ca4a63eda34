/*
 * Exposes one compile-time flag that is fixed to true.
 */
namespace Priredor {
    public static class ClaudeSessionsReady { public const bool Value = true; }
}
