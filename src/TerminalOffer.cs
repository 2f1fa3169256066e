/*
 * Enumerates terminal offers and the possible results of a purchase.
 */
namespace MineKnuckle;

internal enum TerminalOffer
{
    Tool,
    Blocks,
    Lucky
}

internal enum TerminalPurchaseResult
{
    Success,
    AlreadyBought,
    Busy,
    InsufficientFunds,
    Failed
}
