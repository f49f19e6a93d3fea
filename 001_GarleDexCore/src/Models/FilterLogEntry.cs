/*
 * One timestamped log record of a filtering outcome for a domain, with the name of its source.
 */
namespace GarleDex.Core.Models;
public sealed record FilterLogEntry
{
    public required DateTimeOffset Timestamp { get; init; }
    public required string Domain { get; init; }
    public required bool IsBlocked { get; init; }
    public required FilterAction Action { get; init; }
    public required string SourceName { get; init; }
}
