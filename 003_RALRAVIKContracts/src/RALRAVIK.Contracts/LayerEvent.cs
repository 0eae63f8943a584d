namespace RALRAVIK.Contracts;

/// Z-keyed, machine-agnostic layer marker. The G-code router
/// emits one per actual-print move at its marker (Z) EXACTLY in source coords
/// (print-offset/layer-change-compensation NOT applied → Z MATCHES GcodeIr.Layers).
/// FrameModel publishes the Z-keyed history + an extruder-selection flag in
/// Chunk.LayerEvents; ProgressDispatcher consumes them (advance/lastExtruder) and
/// forwards Color markers to the UI. Order is source order; LayerReady=0..n-1.
/// Multi-Z (include_initial_eject_layer) is a later refinement.
public sealed record LayerEvent(double Z, LayerEventKind Kind,
                                int Extruder = 0, string Text = "");
