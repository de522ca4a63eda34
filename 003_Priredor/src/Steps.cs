/*
 * Declares the shared state, step and choice enums; several include alias members that reuse an
 * earlier member's value instead of adding a new state.
 */
namespace Priredor {
    public enum ClaudeStepState { Waiting, Now, Done, Hold, Bad }

    /// <summary>
    /// Each alias equals its target, so Active == Connected, and a switch can't list both as
    /// separate cases.
    /// </summary>
    public enum UIPhase { Inactive, Idle, Connecting, Connected, Fault,
        // The names UI.Phase gives the same states.
        Active = Connected, Probing = Connecting, Ready = Idle, NeedActivate = Inactive }
    public enum MainTab { Connect, Claude, Phone, Account }
    public enum CountryBarMode { Buttons, Scroll, Menu }
    /// <summary>
    /// Retry and TryAgain are other names for Reconnect and compare equal to it.
    /// </summary>
    public enum NextAction { Reconnect, Report, Renew, Disconnect, Open, SwitchLine,
        Retry = Reconnect, TryAgain = Reconnect,
        RepairNetwork, ReopenAI, Login, ChooseLine, Recover, Extras, ActivateKey, Settings, Cancel }

    public enum LinesStep { None, Minute, Adopt, Fetch, Patch, Refresh }

    public enum RecoveryTrigger { Wake, Network, Heartbeat }
    public enum ReconnectStep { Backoff, WaitForNetwork, Stop }

    /// <summary>
    /// Expiring is the same value as Warn.
    /// </summary>
    public enum DaysLevel { Ok, Warn, Dead, Unknown, Expiring = Warn }

    public enum DirectBarKind { None, Full, Offer, Guide, Hint, Confirm }

    public enum CheckState { Ok, Warn, Fail }
    public enum LatencyTone { Good, Fair, Slow, Medium = Fair, High = Slow }
    public enum LineBadge { None, Recommended, Full, Roomiest }
    public enum LinePick { Connect, Gone, Unlisted,
        // Pick's names: None = the list came without the line, Hold = the list hasn't come yet.
        None = Gone, Hold = Unlisted }
    public enum StatusKind { Idle, Busy, On, Fallback, Bad, Expired }
    public enum StepState { Wait, Now, Done, Failed }
    public enum Transport { Hy2, Reality, Carrier, CdnWs }
}
