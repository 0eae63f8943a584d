using System.Runtime.CompilerServices;
using RALRAVIK.Contracts;

namespace RALRAVIK.Motion;

/// <summary>A layer event held at a planned pose; PrevTool is the tool in use before it.</summary>
public sealed record PlannedEvent(int Pose, int Layer, LayerEvent Event, int PrevTool);

/// <summary>What the planner knows about each pose, layer and travel beside the poses themselves, attached to its
/// <see cref="MotionResult"/> for the G-code writer and the travel check.</summary>
public sealed class MotionTrace
{
    private static readonly ConditionalWeakTable<MotionResult, MotionTrace> Traces = new();

    /// <summary>The trace attached to a result, or null.</summary>
    public static MotionTrace? Of(MotionResult r) => Traces.TryGetValue(r, out var t) ? t : null;

    public static void Attach(MotionResult r, MotionTrace t) => Traces.AddOrUpdate(r, t);

    // per pose
    public int[] PoseLayer { get; init; } = [];
    public float[] PoseWidth { get; init; } = [];
    public float[] PoseHeight { get; init; } = [];
    /// <summary>Index of the path in its layer, -1 for travels.</summary>
    public int[] PosePath { get; init; } = [];
    /// <summary>Number of the travel the pose belongs to, -1 outside travels.</summary>
    public int[] PoseTravel { get; init; } = [];
    /// <summary>Object block of the pose (cancel-safe labels), -1 outside blocks.</summary>
    public int[] PoseBlock { get; init; } = [];
    public int[] ResyncPoses { get; init; } = [];
    public (int Pose, int Layer)[] PausePoses { get; init; } = [];
    public PlannedEvent[] EventPoses { get; init; } = [];

    // per tool
    public double[] FilamentByTool { get; init; } = [];
    public double[] TimeByTool { get; init; } = [];
    public double ToolChangeTimeS { get; init; }
    public double ColorChangeTimeS { get; init; }

    // per layer
    /// <summary>First pose of each layer, -1 for a layer without poses.</summary>
    public int[] LayerStart { get; init; } = [];
    public double[] LayerTime { get; init; } = [];
    public double[] LayerSlowdown { get; init; } = [];
    public double[] LayerDwell { get; init; } = [];

    // travels, exits and branches
    public int CancelSafeExits { get; init; }
    public int[] ExitTravels { get; init; } = [];
    public double ExitLiftMm { get; init; }
    public int BranchFlips { get; init; }
    public int[] FlipTravels { get; init; } = [];
    public double FlipTurnDeg { get; init; }
    public int BranchFailures { get; init; }
    public int VerticalReroutes { get; init; }
    public int[] RerouteTravels { get; init; } = [];
    public int ObjectTurns { get; init; }
    public int[] ObjectTurnTravels { get; init; } = [];
    public double ObjectTurnDeg { get; init; }
    public double[] ObjectCOffsets { get; init; } = [];
    public int ObjectCTiltedPaths { get; init; }
    public int Retractions { get; init; }
    public int Travels { get; init; }
    public int SafeTravels { get; init; }
    public int LiftedTravels { get; init; }
    public int VerifyRounds { get; init; }
    public int UnsafeTravelPoses { get; init; }

    // timing
    public double UntimedS { get; init; }
    public double RetimedS { get; init; }
    public int RetimeIterations { get; init; }
    public double RetimeWorstRatio { get; init; }
    public string TimeModel { get; init; } = "";
    public int DetuneSplits { get; init; }
    public double F1 { get; init; }
    public double PlanMs { get; init; }
    public double VerifyMs { get; init; }

    public List<string> Notes { get; } = new();
}
