/*
 * Record with the same progress fields as IJobProgress plus Kind and StartedUtc; Step may be
 * omitted.
 */
namespace LanriDor.Contracts;

public record JobDto(
    string Kind,
    DateTimeOffset StartedUtc,
    int Done,
    int Total,
    string Current,
    string? Step = null);
