/*
 * Progress reporting contract: work reports a stage and fraction and polls a token that never
 * cancels by default or in the shared null sink.
 */
namespace RALRAVIK.Contracts;

public interface IProgressSink
{
    void Report(string stage, double fraction, string? detail = null);
    CancellationToken Token => CancellationToken.None;
}

/// <summary>Null progress sink for batch CLI and tests.</summary>
public sealed class NullProgress : IProgressSink
{
    /// <summary>
    /// One shared instance is enough because the sink holds no state.
    /// </summary>
    public static readonly NullProgress Instance = new();
    public void Report(string stage, double fraction, string? detail = null) { }
    public CancellationToken Token => CancellationToken.None;
}
