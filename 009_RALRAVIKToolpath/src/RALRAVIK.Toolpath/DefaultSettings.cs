/*
 * Holds a fixed catalogue of toolpath setting entries, each built from a name, a default value as
 * text, a group label and a description, and sometimes further names. All exposes the entries in
 * declaration order, which the group comments lay out section by section. Find returns one entry
 * by exact name through a dictionary that is built from that same list the first time the class is
 * used. Defaults stay as plain strings, such as "85%", "arachne" or an empty string, and nothing
 * here parses or checks them, so turning them into numbers is left to the code that reads the
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALRAVIK.Toolpath;

/// <summary>
/// The Toolpath OWN settings catalogue: its generation-grade keys (Orca-equivalent coverage) - the
/// process defaults, the machine key nozzle_diameter (the base every '%' line width resolves against)
/// and the Engine's plate keys.
/// </summary>
/// <remarks>
/// Percent ('%') values reference siblings ("120%" = 1.2 x the sibling); line widths accept mm or
/// '%' of the nozzle diameter (Orca's form fields).
/// </remarks>
public static class ToolpathKeys
{
    /// <summary>The key by its name, or null.</summary>
    public static ToolpathKey? Find(string key) =>
        _byKey.TryGetValue(key, out ToolpathKey found) ? found : null;

    /// <summary>The catalogue, grouped like the Orca process page.</summary>
    public static readonly IReadOnlyList<ToolpathKey> All = new ToolpathKey[]
    {
        // Machine (the nozzle grid every '%' line width resolves against)
        new ToolpathKey("nozzle_diameter", "0.4", "Machine", "Nozzle diameter (mm). Base of every '%' line width. First " +
            "value used if a list."),

        // Resolution / line widths
        new ToolpathKey("resolution", "0.0125", "Precision", "Tolerance (mm) for simplifying generated loops / infill " +
            "polylines."),
        new ToolpathKey("line_width", "0.45", "Line width", "Default extrusion width (mm or % of nozzle)."),
        new ToolpathKey("first_layer_line_width", "0.5", "Line width", "Width of every extrusion on the first layer " +
            "(mm or % of nozzle; 0 = role width).", "initial_layer_line_width"),
        new ToolpathKey("external_perimeter_line_width", "0.42", "Line width", "Outer wall width (mm or % of nozzle; 0 " +
            "= line_width).", "outer_wall_line_width"),
        new ToolpathKey("perimeter_line_width", "0.45", "Line width", "Inner wall width (mm or % of nozzle; 0 = line_width).",
            "inner_wall_line_width"),
        new ToolpathKey("infill_line_width", "0.45", "Line width", "Sparse infill width (mm or % of nozzle; 0 = line_width).",
            "sparse_infill_line_width"),
        new ToolpathKey("solid_infill_line_width", "0.45", "Line width", "Internal solid / bottom / bridge width (mm or % " +
            "of nozzle; 0 = line_width).", "internal_solid_infill_line_width"),
        new ToolpathKey("top_solid_infill_line_width", "0.42", "Line width", "Top surface width (mm or % of nozzle; 0 = " +
            "line_width).", "top_surface_line_width"),

        // Walls
        new ToolpathKey("perimeters", "2", "Walls", "Number of wall loops.", "wall_loops"),
        new ToolpathKey("perimeter_generator", "arachne", "Walls", "classic | arachne. arachne: variable-width walls from " +
            "a skeletal trapezoidation (Voronoi skeleton of the outline) with beading strategies - bead count " +
            "and widths follow the local thickness (redistribute: outer walls nominal; distributed over " +
            "wall_distribution_count inner beads; widening below min_bead_width; limited to perimeters per " +
            "side, infill beyond); no gap fill. classic: constant-width loops + gap fill + thin walls.",
            "wall_generator"),
        new ToolpathKey("wall_transition_length", "100%", "Walls", "Arachne: length (mm or % of nozzle) over which bead " +
            "positions blend when the bead count changes along a feature."),
        new ToolpathKey("wall_transition_angle", "10", "Walls", "Arachne: skeleton parts whose two sides meet at more " +
            "than 2x this angle (corners) are not central: they take the bead count of the nearest central " +
            "part instead of their own thickness (deg)."),
        new ToolpathKey("wall_transition_filter_deviation", "25%", "Walls", "Arachne: bead-count changes are suppressed " +
            "while the beads stay within this of their nominal width (mm or % of nozzle) - no flickering " +
            "where the thickness hovers at a transition."),
        new ToolpathKey("wall_distribution_count", "1", "Walls", "Arachne: number of beads, counted from the centre, " +
            "that absorb the width deviation (the outer walls stay nominal)."),
        new ToolpathKey("wall_split_middle_threshold", "50", "Walls", "Arachne: an odd middle bead is split into two once " +
            "the thickness passes this % of the way to the next bead count's optimum."),
        new ToolpathKey("wall_add_middle_threshold", "75", "Walls", "Arachne: a middle bead is added between two once the " +
            "thickness passes this % of the way to the next bead count's optimum."),
        new ToolpathKey("first_layer_min_bead_width", "85%", "Walls", "Arachne: min_bead_width on the first layer (mm or % " +
            "of nozzle)."),
        new ToolpathKey("wall_sequence", "inner_outer", "Walls", "inner_outer | outer_inner | inner_outer_inner (Orca " +
            "order: 2nd wall, outer, rest)."),
        new ToolpathKey("infill_first", "0", "Walls", "Print infill before the walls of each island."),
        new ToolpathKey("wall_infill_order", "", "Walls", "Orca-style combined order; when set it overrides wall_sequence " +
            "+ infill_first: inner_outer_infill | outer_inner_infill | inner_outer_inner_infill | " +
            "infill_inner_outer | infill_outer_inner (Orca spellings like 'inner wall/outer wall/infill' " +
            "accepted)."),
        new ToolpathKey("wall_direction", "auto", "Walls", "auto (contours CCW, holes CW) | ccw | cw."),
        new ToolpathKey("alternate_extra_wall", "0", "Walls", "Add one extra wall loop on every odd layer (Orca)."),
        new ToolpathKey("only_one_wall_top", "0", "Walls", "Only the outer wall on top-surface areas; inner walls wrap the " +
            "non-top part only."),
        new ToolpathKey("top_surface_single_wall", "0", "Walls", "Like only_one_wall_top but only for the topmost surface " +
            "(area of the layer with nothing above it). NEW key (not in schema yet)."),
        new ToolpathKey("only_one_wall_first_layer", "0", "Walls", "Only one wall loop on the first layer."),
        new ToolpathKey("detect_thin_wall", "0", "Walls", "Classic generator: print areas too narrow for a loop as a " +
            "single variable-width medial-axis line."),
        new ToolpathKey("gap_fill_enabled", "1", "Walls", "Fill gaps between walls (and slivers too narrow for infill) " +
            "with variable-width medial-axis lines."),
        new ToolpathKey("gap_fill_min_length", "0.5", "Walls", "Drop gap-fill lines shorter than this (mm).",
            "filter_out_gap_fill"),
        new ToolpathKey("min_bead_width", "85%", "Walls", "Arachne: beads narrower than this are printed at this width " +
            "(widening strategy; mm or % of nozzle)."),
        new ToolpathKey("extra_perimeters_on_overhangs", "0", "Walls", "Overhang areas wider than two lines get extra " +
            "perimeter arcs grown from the supported edge (offsets of the layer below, ends anchored on the " +
            "walls) instead of bridge / solid infill; printed as OverhangPerimeter at the 75-100 % overhang " +
            "speed."),
        new ToolpathKey("slowdown_for_curled_perimeters", "0", "Walls", "Wall segments printed over a wall of the layer " +
            "below that overhung its own lower layer by >= 25 % of its width (where it curls up) run at the " +
            "25-50 % overhang speed."),
        new ToolpathKey("min_feature_size", "25%", "Walls", "Narrowest feature printed as a thin wall / gap fill (mm or " +
            "% of nozzle).", "min_wall_width"),
        new ToolpathKey("precise_outer_wall", "0", "Walls", "Space the first inner wall by (outer+inner)/2 widths instead " +
            "of flow spacings, so the outer wall is not pushed out."),
        new ToolpathKey("detect_overhang_wall", "1", "Walls", "Classify wall segments by the fraction of the bead hanging " +
            "over the previous layer."),
        new ToolpathKey("overhang_reverse", "0", "Walls", "Reverse loops that overhang more than overhang_reverse_threshold " +
            "on odd layers."),
        new ToolpathKey("overhang_reverse_threshold", "50%", "Walls", "Overhang distance (mm or % of " +
            "perimeter_line_width) that triggers overhang_reverse."),
        new ToolpathKey("enable_overhang_speed", "1", "Walls", "Apply the overhang_speed_* bins to overhanging wall " +
            "segments."),
        new ToolpathKey("overhang_speed_25", "100%", "Walls", "Speed for walls overhanging (5%,25%] of the width (mm/s " +
            "or % of external_perimeter_speed).", "overhang_1_4_speed"),
        new ToolpathKey("overhang_speed_50", "75%", "Walls", "Speed for walls overhanging (25%,50%].", "overhang_2_4_speed"),
        new ToolpathKey("overhang_speed_75", "50%", "Walls", "Speed for walls overhanging (50%,75%].", "overhang_3_4_speed"),
        new ToolpathKey("overhang_speed_100", "30%", "Walls", "Speed for walls overhanging (75%,100%] (also printed with " +
            "bridge_flow).", "overhang_4_4_speed"),
        new ToolpathKey("overhang_fan_threshold", "25", "Walls", "Overhang fraction (%) from which a wall segment gets the " +
            "OverhangPerimeter role (what the fan logic keys on)."),
        new ToolpathKey("first_layer_print_inner_first", "0", "Walls", "First layer: infill before walls."),

        // Seam
        new ToolpathKey("seam_position", "aligned", "Seam", "aligned | nearest | rear | back | random | sharpest_corner | " +
            "user_specified. rear = strict rear-most point (+Y, part frame); back = rear band with corner " +
            "preference."),
        new ToolpathKey("seam_corner_preference", "hide", "Seam", "none | hide (concave) | expose (convex) | " +
            "hide_or_expose | smart."),
        new ToolpathKey("seam_slope_type", "none", "Seam", "Scarf joint seam: none | external (outer walls) | all. The " +
            "loop starts at seam_slope_start_height and rises along the nozzle axis to the layer height over " +
            "seam_slope_length in seam_slope_steps steps (flow follows the bead height); at the end it runs " +
            "on over the ramp at full height with the flow falling to 0, so the joint is a long overlap " +
            "instead of a butt."),
        new ToolpathKey("seam_slope_start_height", "10%", "Seam", "Scarf: height of the ramp start (mm or % of the layer " +
            "height)."),
        new ToolpathKey("seam_slope_length", "20", "Seam", "Scarf: ramp length (mm)."),
        new ToolpathKey("seam_slope_steps", "10", "Seam", "Scarf: number of ramp steps (flow and speed constant per step, " +
            "height rising continuously)."),
        new ToolpathKey("seam_slope_conditional", "0", "Seam", "Scarf only on loops whose sharpest corner is blunter than " +
            "scarf_angle_threshold (a corner hides a normal seam)."),
        new ToolpathKey("seam_slope_entire_loop", "0", "Seam", "Scarf: ramp over the whole loop instead of " +
            "seam_slope_length."),
        new ToolpathKey("seam_slope_inner_walls", "0", "Seam", "Scarf: inner walls too (with seam_slope_type = external)."),
        new ToolpathKey("scarf_angle_threshold", "155", "Seam", "Conditional scarf: interior angle (deg) of the loop's " +
            "sharpest corner above which the loop counts as smooth."),
        new ToolpathKey("scarf_overhang_threshold", "40", "Seam", "No scarf on loops whose largest overhang exceeds this " +
            "% of the wall width."),
        new ToolpathKey("scarf_joint_speed", "100%", "Seam", "Speed of the ramp and overlap pieces (mm/s or % of the " +
            "wall's speed)."),
        new ToolpathKey("scarf_joint_flow_ratio", "1", "Seam", "Flow multiplier of the ramp and overlap pieces."),
        new ToolpathKey("seam_gap", "10%", "Seam", "Stop closed loops this far before the seam (mm or % of nozzle)."),
        new ToolpathKey("staggered_inner_seams", "0", "Seam", "Shift inner-wall seams along the loop by 2 nozzle diameters " +
            "per depth."),
        new ToolpathKey("seam_user_x", "0", "Seam", "user_specified seam target X (part frame, mm)."),
        new ToolpathKey("seam_user_y", "150", "Seam", "user_specified seam target Y (part frame, mm)."),
        new ToolpathKey("wipe_on_loops", "0", "Seam", "After an outer loop move a short way inward (Wipe path) before " +
            "leaving."),
        new ToolpathKey("wipe", "0", "Seam", "Before a retracting travel, retrace the last extrusion (Wipe path, Motion " +
            "retracts during it)."),
        new ToolpathKey("wipe_distance", "1", "Seam", "Wipe length (mm)."),
        new ToolpathKey("wipe_speed", "80%", "Seam", "Wipe speed (mm/s or % of travel_speed)."),

        // Infill
        new ToolpathKey("fill_density", "15", "Infill", "Sparse infill density, percent 0-100 ('%' suffix optional).",
            "sparse_infill_density"),
        new ToolpathKey("fill_pattern", "gyroid", "Infill", "rectilinear | aligned_rectilinear | zigzag | line | monotonic | " +
            "monotonic_line | grid | triangles | tri_hexagon | stars | cubic | adaptive_cubic | " +
            "quarter_cubic | octet | support_cubic | lightning | concentric | honeycomb | 3d_honeycomb | " +
            "gyroid | hilbert_curve | archimedean_chords | octagram_spiral | cross_hatch (cross_3d falls " +
            "back to cubic).", "sparse_infill_pattern"),
        new ToolpathKey("align_infill_to_model", "0", "Infill", "Rotate every fill direction (sparse, solid, top / bottom, " +
            "ironing) by the object's principal axis: the major axis of its footprint's second moments over " +
            "all layers, so the infill keeps its orientation relative to the part however it is placed on " +
            "the plate."),
        new ToolpathKey("small_area_infill_flow_compensation", "0", "Infill", "Infill paths (sparse and solid) shorter than " +
            "the model's last length get their flow scaled by the model (pressure lag over-extrudes short " +
            "lines)."),
        new ToolpathKey("small_area_infill_flow_compensation_model", "0,0;0.2,0.4444;0.4,0.6145;0.6,0.7059;0.8,0.7619;" +
            "1.5,0.8571;2,0.8889;3,0.9231;5,0.9520;10,1", "Infill", "Path length (mm), flow factor pairs " +
            "separated by ';' or new lines, interpolated linearly (OrcaSlicer's default model). NEW key."),
        new ToolpathKey("fill_angle", "45", "Infill", "Base direction of linear patterns in the layer's (u, v) frame " +
            "(deg).", "infill_direction"),
        new ToolpathKey("infill_angles", "", "Infill", "Optional comma list of angles (deg); layer i uses " +
            "angles[i % n] instead of fill_angle + 90 deg alternation. NEW key."),
        new ToolpathKey("infill_wall_overlap", "15", "Infill", "Sparse infill overlap into the innermost wall, % of the " +
            "infill line width.", "infill_overlap"),
        new ToolpathKey("infill_anchor", "400%", "Infill", "Length of the anchor added along the wall to an unconnected " +
            "infill line end (mm or % of infill_line_width).", "infill_anchor_length"),
        new ToolpathKey("infill_anchor_max", "20", "Infill", "Connect neighbouring infill line ends along the wall when the " +
            "connection is at most this long (mm). 0 = no connections."),
        new ToolpathKey("infill_connect_lines", "1", "Infill", "Master switch for connections and anchors."),
        new ToolpathKey("infill_every_layers", "1", "Infill", "Print sparse infill every N layers at N x height (planar " +
            "layers; combined height capped at the nozzle diameter)."),
        new ToolpathKey("infill_only_where_needed", "0", "Infill", "Sparse infill only under internal ceilings (projected " +
            "down, grown by one line spacing per layer)."),
        new ToolpathKey("solid_infill_below_area", "15", "Infill", "Sparse regions smaller than this (mm2) are printed " +
            "solid.", "solid_infill_threshold_area", "minimum_sparse_infill_area"),
        new ToolpathKey("solid_infill_every_layers", "0", "Infill", "Every N-th layer the sparse infill is printed solid " +
            "(0 = never)."),
        new ToolpathKey("gradual_infill_steps", "0", "Infill", "Halve the sparse density this many times further below top " +
            "surfaces (Cura gradual infill)."),
        new ToolpathKey("gradual_infill_step_height", "1.5", "Infill", "Height of each gradual infill step (mm)."),
        new ToolpathKey("lightning_prune_angle", "40", "Infill", "Lightning: leaf branches shrink by h*tan(angle) per " +
            "layer going down."),
        new ToolpathKey("lightning_straightening_angle", "40", "Infill", "Lightning: nodes move at most h*tan(angle) per " +
            "layer towards a straight branch."),
        new ToolpathKey("infill_multiplier", "1", "Infill", "Print each sparse infill line this many times side by side."),
        new ToolpathKey("infill_wall_count", "0", "Infill", "Extra loops around the sparse infill area."),
        new ToolpathKey("infill_randomize_start", "0", "Infill", "Start the infill of each layer at a pseudo-random line."),

        // Shells / solid infill
        new ToolpathKey("top_solid_layers", "4", "Shells", "Top shell layers (only used when no region classification " +
            "was supplied).", "top_shell_layers"),
        new ToolpathKey("bottom_solid_layers", "3", "Shells", "Bottom shell layers (fallback classification).",
            "bottom_shell_layers"),
        new ToolpathKey("top_fill_pattern", "monotonic_line", "Shells", "Visible top surface pattern: monotonic | " +
            "monotonic_line | rectilinear | aligned_rectilinear | concentric | hilbert_curve | " +
            "archimedean_chords | octagram_spiral.", "top_surface_pattern"),
        new ToolpathKey("bottom_fill_pattern", "monotonic", "Shells", "Visible bottom surface pattern (same values).",
            "bottom_surface_pattern"),
        new ToolpathKey("solid_infill_pattern", "rectilinear", "Shells", "Internal solid infill pattern (same values).",
            "internal_solid_infill_pattern"),
        new ToolpathKey("solid_infill_angle", "45", "Shells", "Solid infill base direction (deg).",
            "solid_infill_direction"),
        new ToolpathKey("solid_infill_rotate_per_layer", "90", "Shells", "Added to the solid direction every layer (deg)."),
        new ToolpathKey("top_surface_flow_ratio", "1", "Shells", "Flow factor of top surfaces.",
            "top_solid_infill_flow_ratio"),
        new ToolpathKey("bottom_surface_flow_ratio", "1", "Shells", "Flow factor of bottom surfaces.",
            "bottom_solid_infill_flow_ratio"),
        new ToolpathKey("top_bottom_infill_wall_overlap", "25", "Shells", "Solid / skin overlap into the innermost wall, " +
            "% of the solid line width."),
        new ToolpathKey("skin_remove_width", "0", "Shells", "Solid areas narrower than this (mm) are printed as sparse " +
            "infill instead."),
        new ToolpathKey("skin_outline_count", "0", "Shells", "Concentric loops around top/bottom/solid areas before their " +
            "pattern."),

        // Bridges
        new ToolpathKey("bridge_flow", "1", "Bridges", "Flow factor of bridges (and of 75-100% overhang walls).",
            "bridge_flow_ratio"),
        new ToolpathKey("bridge_density", "100", "Bridges", "Bridge line spacing = width / density%."),
        new ToolpathKey("bridge_angle", "0", "Bridges", "Fixed bridge direction (deg in (u, v)); 0 = detect from the " +
            "anchors."),
        new ToolpathKey("thick_bridges", "0", "Bridges", "Round bridge strands: width = height = nozzle*sqrt(bridge_flow), " +
            "flow factor 1."),
        new ToolpathKey("internal_bridge_mode", "limited", "Bridges", "disabled | limited | no_filter: solid areas resting " +
            "on sparse infill are printed as internal bridges (limited: only areas at least 2 infill spacings " +
            "across)."),

        // Speed
        new ToolpathKey("external_perimeter_speed", "40", "Speed", "Outer wall speed (mm/s).", "outer_wall_speed"),
        new ToolpathKey("perimeter_speed", "60", "Speed", "Inner wall speed (mm/s).", "inner_wall_speed"),
        new ToolpathKey("small_perimeter_speed", "50%", "Speed", "Loops with radius <= small_perimeter_threshold (mm/s or " +
            "% of external_perimeter_speed)."),
        new ToolpathKey("small_perimeter_threshold", "6.5", "Speed", "Small perimeter radius threshold (mm); loop length " +
            "<= 2*pi*r."),
        new ToolpathKey("infill_speed", "80", "Speed", "Sparse infill speed.", "sparse_infill_speed"),
        new ToolpathKey("solid_infill_speed", "70", "Speed", "Internal solid infill speed.", "internal_solid_infill_speed"),
        new ToolpathKey("top_solid_infill_speed", "40", "Speed", "Top surface speed.", "top_surface_speed"),
        new ToolpathKey("bottom_solid_infill_speed", "50", "Speed", "Bottom surface speed (layers above the first)."),
        new ToolpathKey("gap_fill_speed", "30", "Speed", "Gap fill / thin wall speed.", "gap_infill_speed"),
        new ToolpathKey("bridge_speed", "25", "Speed", "Bridge speed."),
        new ToolpathKey("internal_bridge_speed", "150%", "Speed", "Internal bridge speed (mm/s or % of bridge_speed)."),
        new ToolpathKey("travel_speed", "150", "Speed", "Travel speed."),
        new ToolpathKey("first_layer_speed", "25", "Speed", "First layer walls, gap fill, bridges.",
            "initial_layer_speed"),
        new ToolpathKey("first_layer_infill_speed", "40", "Speed", "First layer infill (solid and sparse).",
            "initial_layer_infill_speed"),
        new ToolpathKey("first_layer_travel_speed", "100", "Speed", "First layer travel speed (mm/s or % of travel_speed).",
            "initial_layer_travel_speed"),
        new ToolpathKey("slow_down_layers", "0", "Speed", "Ramp speeds linearly from the first-layer speeds to full over " +
            "this many layers."),
        new ToolpathKey("first_layer_flow_ratio", "1", "Speed", "Flow factor on the first layer.", "initial_layer_flow_ratio"),

        // Multi-material / prime tower
        new ToolpathKey("extruder_count", "1", "Multi-material", "Extruders / tools of the printer."),
        new ToolpathKey("perimeter_extruder", "0", "Multi-material", "Extruder (1-based) of walls; 0 = the region's " +
            "extruder (Slicing's segmentation, SliceRegion.Metrics extruder, 0-based)."),
        new ToolpathKey("infill_extruder", "0", "Multi-material", "Extruder (1-based) of sparse infill; 0 = the region's."),
        new ToolpathKey("solid_infill_extruder", "0", "Multi-material", "Extruder (1-based) of solid / top / bottom " +
            "infill, bridges and ironing; 0 = the region's."),
        new ToolpathKey("wipe_tower", "0", "Multi-material", "Prime / wipe tower for multi-tool plates (planar layers " +
            "only)."),
        new ToolpathKey("wipe_tower_x", "60", "Multi-material", "Tower position X (mm, part frame; the corner the tower " +
            "grows from)."),
        new ToolpathKey("wipe_tower_y", "60", "Multi-material", "Tower position Y (mm)."),
        new ToolpathKey("wipe_tower_width", "50", "Multi-material", "Tower width (mm); its depth follows from the " +
            "largest purge per layer."),
        new ToolpathKey("wipe_tower_rotation_angle", "0", "Multi-material", "Tower rotation about its corner (deg)."),
        new ToolpathKey("wipe_tower_brim_width", "2", "Multi-material", "Brim around the tower on the first layer (mm)."),
        new ToolpathKey("wipe_tower_no_sparse_layers", "0", "Multi-material", "Skip tower layers without a tool change (the " +
            "nozzle drops onto the last purged layer)."),
        new ToolpathKey("wipe_tower_extra_spacing", "100", "Multi-material", "Purge line spacing (% of the flow spacing; " +
            "sparse tower layers use 4x)."),
        new ToolpathKey("wipe_tower_extruder", "0", "Multi-material", "Extruder (1-based) printing the tower walls and " +
            "sparse layers; 0 = the active one."),
        new ToolpathKey("wipe_tower_wall_type", "rectangle", "Multi-material", "rectangle | rib: rib adds diagonal ribs from " +
            "the tower's corners outward on every layer (stiffer tall towers). NEW key."),
        new ToolpathKey("prime_volume", "45", "Multi-material", "Volume purged on the tower before each extruder's first " +
            "use (mm3)."),
        new ToolpathKey("flush_volumes_matrix", "", "Multi-material", "Purge volume per change (mm3), row = from, column = " +
            "to, n x n flattened; empty = flush_volume_default."),
        new ToolpathKey("flush_multiplier", "1", "Multi-material", "Scales the purge-volume matrix."),
        new ToolpathKey("flush_volume_default", "140", "Multi-material", "Purge volume (mm3) when the matrix is empty or " +
            "short."),
        new ToolpathKey("filament_minimal_purge_on_wipe_tower", "15", "Multi-material", "Smallest purge on the tower " +
            "(mm3)."),

        // Five-axis (non-planar) printing
        new ToolpathKey("nonplanar_infill_pattern", "concentric", "Five-axis", "Sparse infill pattern on tilted (conical / " +
            "curved) layers; 'same' = fill_pattern. Concentric rings follow the table rotation (one C turn " +
            "each, entered at the current table angle, radial hops). In the schema; 'same' is a Toolpath " +
            "extension."),
        new ToolpathKey("nonplanar_solid_infill_pattern", "concentric", "Five-axis",
            "Solid / top / bottom pattern on tilted layers; 'same' = the planar solid patterns. NEW key."),
        new ToolpathKey("plate_object_ids", "", "Engine", "Object Guids of the plate in plate order (comma separated), set " +
            "by the Engine: ExtrusionPath.ObjectIndex = position of LayerSlice.ObjectId in it; absent -> " +
            "objects numbered in the order of this call. Not a user setting. NEW key (Engine)."),
        new ToolpathKey("c_hold_max_tilt", "10", "Five-axis", "Tilted layers whose nozzle tilt stays below this (deg) are " +
            "printed with the table (C) held: per layer the axis keeps only its component in one vertical " +
            "plane (the principal direction of the tilts; B takes both signs) and drops the sideways one (an " +
            "error below this angle), so C does not follow an azimuth that small tilts swing around; the " +
            "layer is ordered like a planar one. 0 = never. NEW key."),
        new ToolpathKey("nonplanar_radial_lines", "1", "Five-axis", "On conical layers lay line patterns (rectilinear, " +
            "monotonic, grid, triangles ...) radially: the developed band in 15 deg sectors, lines along " +
            "each sector's centre ray (cone generators: constant nozzle azimuth, a few degrees of C per " +
            "line), the same family every layer, sector boundaries staggered layer to layer. 0 = one " +
            "parallel family across the development, alternating per layer (cross-hatched, but each line " +
            "sweeps the table across the band). NEW key."),

        // Fan
        new ToolpathKey("bridge_fan_speed", "100", "Fan", "FanPercent of Bridge paths (external and internal bridges)."),
        new ToolpathKey("enable_overhang_bridge_fan", "1", "Fan", "Give OverhangPerimeter paths the overhang fan speed."),
        new ToolpathKey("overhang_fan_speed", "100", "Fan", "FanPercent of OverhangPerimeter paths (overhang beyond " +
            "overhang_fan_threshold)."),
        new ToolpathKey("ironing_fan_speed", "-1", "Fan", "FanPercent of Ironing paths; -1 = no override (the layer's fan)."),

        // Ironing (top surface skin)
        new ToolpathKey("ironing_type", "no_ironing", "Ironing", "no_ironing | top | topmost | solid."),
        new ToolpathKey("ironing_pattern", "rectilinear", "Ironing", "rectilinear | concentric."),
        new ToolpathKey("ironing_flow", "10", "Ironing", "Ironing flow, % of a line of the ironing spacing."),
        new ToolpathKey("ironing_spacing", "0.15", "Ironing", "Ironing line spacing (mm)."),
        new ToolpathKey("ironing_speed", "20", "Ironing", "Ironing speed (mm/s)."),
        new ToolpathKey("ironing_angle", "-1", "Ironing", "Ironing direction (deg); -1 = perpendicular to the top lines."),
        new ToolpathKey("ironing_inset", "0", "Ironing", "Keep ironing this far from the top area edges (mm)."),

        // Fuzzy skin
        new ToolpathKey("fuzzy_skin", "none", "Fuzzy skin", "none | external (outer contour) | all (outer contour + holes) " +
            "| all_walls."),
        new ToolpathKey("fuzzy_skin_thickness", "0.3", "Fuzzy skin", "Maximum displacement either side of the wall (mm)."),
        new ToolpathKey("fuzzy_skin_point_distance", "0.8", "Fuzzy skin", "Mean distance between jittered points (mm).",
            "fuzzy_skin_point_dist"),
        new ToolpathKey("fuzzy_skin_first_layer", "0", "Fuzzy skin", "Also on the first layer."),
        new ToolpathKey("fuzzy_skin_noise_type", "classic", "Fuzzy skin", "classic | perlin | billow | ridged_multi | " +
            "voronoi (coherent noise evaluated at the 3D point)."),
        new ToolpathKey("fuzzy_skin_scale", "1", "Fuzzy skin", "Feature size of coherent noise (mm)."),
        new ToolpathKey("fuzzy_skin_octaves", "4", "Fuzzy skin", "Octaves of coherent noise."),
        new ToolpathKey("fuzzy_skin_persistence", "0.5", "Fuzzy skin", "Amplitude decay between octaves."),

        // Spiral vase
        new ToolpathKey("spiral_mode", "0", "Vase", "Spiral vase: after spiral_bottom_layers, one outer wall rising " +
            "continuously along the local nozzle axis.", "spiral_vase"),
        new ToolpathKey("spiral_mode_smooth", "1", "Vase", "Blend each spiral loop from the previous loop's outline."),
        new ToolpathKey("spiral_mode_max_xy_smoothing", "200%", "Vase", "Max blend distance (mm or % of nozzle)."),
        new ToolpathKey("spiral_bottom_layers", "3", "Vase", "Solid bottom layers before the spiral starts."),

        // Travel optimisation
        new ToolpathKey("avoid_crossing_perimeters", "0", "Travel", "Route travels between islands around other islands " +
            "(visibility graph) and leave/enter islands through their inside.", "reduce_crossing_wall"),
        new ToolpathKey("avoid_crossing_perimeters_max_detour", "0", "Travel", "Give up routing when the detour exceeds " +
            "this (mm or % of the direct distance); 0 = no limit.", "max_travel_detour_distance"),
        new ToolpathKey("combing_mode", "not_in_skin", "Travel", "off | all | not_in_skin | infill_only: keep travels " +
            "inside the island (visibility graph over the comb area)."),
        new ToolpathKey("reduce_infill_retraction", "1", "Travel", "No retraction for travels entirely inside sparse infill."),
        new ToolpathKey("travel_avoid_distance", "0.6", "Travel", "Comb area = island inset by this; obstacles grown by " +
            "this (mm)."),
        new ToolpathKey("retract_before_travel", "2", "Travel", "Travels shorter than this never request a retraction (mm).",
            "retraction_minimum_travel"),

        // Sequence
        new ToolpathKey("print_sequence", "by_layer", "Sequence", "by_layer: layers of all objects merged per surface; " +
            "by_object: objects one after another.")
    };

    /// <summary>
    /// Static field initializers run in textual order, so All must stay declared above this line;
    /// otherwise All would still be null here and the type would fail to initialize. The lookup
    /// uses only each entry's Key with ordinal, case-sensitive comparison, so Find("Line_Width")
    /// returns null while Find("line_width") returns the entry, and any further names passed to an
    /// entry are not matched. ToDictionary throws on a repeated Key, which would stop the class
    /// from initializing, so every Key in All must be unique. Find with a null name throws rather
    /// than returning null.
    /// </summary>
    private static readonly Dictionary<string, ToolpathKey> _byKey = All.ToDictionary(k => k.Key, k => k, StringComparer.Ordinal);
}
