/*
 * Holds a single public Browsable flag.
 */
namespace MineKnuckle
{
    internal sealed class InternalConfigVisibility
    {
        public bool Browsable;
    }
}
