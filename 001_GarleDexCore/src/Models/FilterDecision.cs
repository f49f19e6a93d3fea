/*
 * Result of filtering one domain: whether it is blocked, the action taken, a reason, and
 * optionally the matching rule or list and category.
 */
namespace GarleDex.Core.Models;
public sealed record FilterDecision
{
    public required string Domain { get; init; }
    public required bool IsBlocked { get; init; }
    public required FilterAction Action { get; init; }
    public string? MatchedRuleOrListId { get; init; }
    public string? MatchedRuleOrListName { get; init; }
    public BlocklistCategory? Category { get; init; }
    public required string Reason { get; init; }
}
