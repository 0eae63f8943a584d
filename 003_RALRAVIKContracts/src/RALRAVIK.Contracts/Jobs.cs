/*
 * Groups one slice job's results into a single record.
 */
namespace RALRAVIK.Contracts;
public record SliceJobResult(SlicedModel Model, MotionResult Motion, PrintEstimate Estimate,
    IReadOnlyList<string> Warnings, string GCodePath);
