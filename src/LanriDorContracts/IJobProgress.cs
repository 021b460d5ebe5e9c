/*
 * Read-only progress view where implementers must supply Done, Total and Current, while Step
 * defaults to null.
 */
namespace LanriDor.Contracts;

public interface IJobProgress
{
    int Done { get; }
    int Total { get; }
    string Current { get; }
    string? Step => null;
}
