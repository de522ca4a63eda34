/*
 * Keeps the last status the server confirmed and builds its title and remaining-time text on
 * demand.
 */
using System;
using System.Collections.Generic;
namespace Priredor {
public sealed class AccountStatus {
    Dictionary<string,object> confirmed;
    public Dictionary<string,object> Confirmed { get { return this.confirmed; } private set { this.confirmed = value; } }
    public void Confirm(Dictionary<string,object> status) { Confirmed = status; }
    public void Unconfirmed() { Confirmed = null; }
    /// <summary>
    /// Returns false with null outputs until Confirm stores a status, and again after Unconfirmed.
    /// Both texts use the same now.
    /// </summary>
    public bool TryDisplay(DateTimeOffset now, out string title, out string remaining) {
        title = null; remaining = null;
        if (Confirmed == null) return false;
        title = AccountPolicy.Title(Confirmed, now);
        remaining = AccountPolicy.Duration(AccountPolicy.Remaining(Confirmed, now));
        return true;
    }
}
}
