/*
 * Holds the home card's display values; Actions and Code start empty rather than null, while Trail
 * starts null.
 */
namespace Priredor
{
    /// <summary>What the home card shows.</summary>
    public sealed class StatusLook
    {
        public StatusKind Kind;
        public string Pill;
        public string Big;
        public string Desc;
        public StepState[] Trail;
        public NextAction[] Actions = new NextAction[0];
        public string Code = "";
    }
}
