/*
 * Builds the viewport's overlay panels (legend, layer range slider, move slider, stats text,
 * simulation bar), loads a machine model, and plays back a recorded list of machine poses.
 * LoadSimulation turns the poses into a non-decreasing time table and a bead toolpath.
 * SeekSimulation interpolates a pose at a given time, drives the rig, trims the bead and writes
 * the time back into dependency properties and the scrub bar. Playback runs on
 * CompositionTarget.Rendering through SimTick, which advances by elapsed wall-clock time times the
 * speed. ApplyMachineVisibility decides what is shown whenever the machine or the recording
 * changes, and guard flags such as syncingSliders, syncingSim and syncingSpeed are raised around
 * writes whose change events would otherwise call back in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using RALRAVIK.Contracts;
using RALRAVIK.Core;
using RALRAVIK.Viewer.Rendering;
using SharpDX;
using Key = System.Windows.Input.Key;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using RALRAVIK.Viewer.Machine;
using Conv = RALRAVIK.Viewer.Internal.Conv;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using Color = System.Windows.Media.Color;
using LineGeometry3D = HelixToolkit.SharpDX.Core.LineGeometry3D;
using PointGeometry3D = HelixToolkit.SharpDX.Core.PointGeometry3D;
using Vector3Collection = HelixToolkit.SharpDX.Core.Vector3Collection;

namespace RALRAVIK.Viewer;

public sealed partial class RALRAVIKViewport : UserControl
{
  /// <summary>
  /// Travel goes through the ShowTravel property. Other roles go straight to the preview, and the
  /// legend and stats are then rebuilt so the checkboxes and visible-segment counts match.
  /// </summary>
  public void SetRoleVisible (PathRole role, bool visible)
  {
    if (role == PathRole.Travel) {
      ShowTravel = visible;
    } else {
      preview.SetRoleVisible (role, visible);
      RebuildLegend ();
      UpdateStats ();
    }
  }
  #region overlays
  void BuildOverlays ()
  {
    legendBox.Child = legendStack;
    layout.Children.Add (legendBox);

    // Labels are 1-based: slider value 0 shows "1" plus two spaces and LayerLabel[0] when the
    // preview has that layer, and just the number when it does not.
    layerSlider.LabelFor = v => preview.Data is { } d && v < d.LayerCount ? $"{v + 1}  {d.LayerLabel[v]}" : (v + 1).ToString ();
    layerSlider.RangeChanged += (_, _) => {
      if (syncingSliders) return;
      // This is compared before the properties are written, because afterwards LayerHigh already
      // equals the slider's upper value. ApplyRange then runs once, after both writes, with
      // suppressRange cleared.
      bool upperMoved = layerSlider.UpperValue != LayerHigh;
      suppressRange = true;
      SetCurrentValue (LayerLowProperty, layerSlider.LowerValue);
      SetCurrentValue (LayerHighProperty, layerSlider.UpperValue);
      suppressRange = false;
      ApplyRange (upperMoved);
    };
    // Kind 1 maps to Pause, 2 to Custom, and any other value to ColorChange.
    layerSlider.AddRequested += (_, e) => AddLayerEvent (e.Layer
      , e.Kind == 1 ? LayerEventKind.Pause
      : e.Kind == 2 ? LayerEventKind.Custom : LayerEventKind.ColorChange);
    layerSlider.MarkerClicked += (_, layer) => RemoveLayerEvent (layer);
    layout.Children.Add (layerSlider);

    var moveRow = new DockPanel ();
    DockPanel.SetDock (moveLabel, Dock.Right);
    moveRow.Children.Add (moveLabel);
    moveRow.Children.Add (moveSlider);
    moveBar.Child = moveRow;
    moveSlider.ValueChanged += (_, e) => {
      if (syncingSliders) return;
      int v = (int)Math.Round (e.NewValue);
      // A value at or past MoveCount is stored as -1. For example, with MoveCount 500 a slider
      // value of 500 gives -1, and 499 gives 499.
      MoveLimit = v >= MoveCount ? -1 : v;
    };
    layout.Children.Add (moveBar);
    layout.Children.Add (statsText);
    BuildSimBar ();
    UpdateOverlayVisibility ();
  }

  void StyleOverlays (bool dark)
  {
    // Both panel backgrounds are semi-transparent: alpha 0xD0 when dark, 0xD8 when light.
    panelBg = new SolidColorBrush (dark ? Color.FromArgb (0xD0, 0x22, 0x26, 0x2C) : Color.FromArgb (0xD8, 0xFF, 0xFF, 0xFF));
    panelFg = dark ? Brushes.Gainsboro : new SolidColorBrush (Color.FromRgb (0x20, 0x24, 0x28));
    legendBox.Background = moveBar.Background = simBar.Background = panelBg;
    moveLabel.Foreground = statsText.Foreground = simLabel.Foreground = panelFg;
    // The legend's text blocks take panelFg when they are created, so they are rebuilt to pick up
    // the new brush.
    RebuildLegend ();
  }

  void UpdateOverlayVisibility ()
  {
    bool hasPreview = preview.Data is { LayerCount: > 0 };
    // Layer overlays need preview data with at least one layer and ShowPreview. While the machine
    // is visible with a recording loaded, they also need ShowPreviewDuringSimulation.
    bool showPreviewLayers = hasPreview && ShowPreview && (!MachineVisible || simData is null || ShowPreviewDuringSimulation);
    legendBox.Visibility = ShowLegend && showPreviewLayers ? Visibility.Visible : Visibility.Collapsed;
    layerSlider.Visibility = ShowSliders && showPreviewLayers ? Visibility.Visible : Visibility.Collapsed;
    // The move bar is hidden whenever a recording is shown on the machine, whatever
    // ShowPreviewDuringSimulation says.
    moveBar.Visibility = ShowSliders && showPreviewLayers && (!MachineVisible || simData is null) ? Visibility.Visible : Visibility.Collapsed;
    statsText.Visibility = ShowStats ? Visibility.Visible : Visibility.Collapsed;
    simBar.Visibility = simData is not null && MachineVisible && ShowSimulationControls ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// The legend is rebuilt from scratch on each call. Entries with a role get a checkbox wired to
  /// SetRoleVisible, and entries without a role get only a swatch and a label.
  /// </summary>
  void RebuildLegend ()
  {
    legendStack.Children.Clear ();
    legendStack.Children.Add (new TextBlock {
      Text = preview.LegendTitle, FontWeight = FontWeights.SemiBold,
      Foreground = panelFg, Margin = new Thickness (0, 0, 0, 4),
    });
    foreach (var entry in preview.Legend) {
      var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness (0, 1, 0, 1) };
      if (entry.Role is { } role) {
        // IsChecked is set before the handlers are attached, so the initial state does not call
        // SetRoleVisible.
        var cb = new CheckBox { IsChecked = IsRoleVisible (role), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness (0, 0, 4, 0) };
        cb.Checked += (_, _) => SetRoleVisible (role, true);
        cb.Unchecked += (_, _) => SetRoleVisible (role, false);
        row.Children.Add (cb);
      }
      row.Children.Add (new System.Windows.Shapes.Rectangle {
        Width = 14, Height = 12, Fill = new SolidColorBrush (entry.Color),
        Stroke = Brushes.Gray, StrokeThickness = 0.5, Margin = new Thickness (0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
      });
      row.Children.Add (new TextBlock { Text = entry.Label, Foreground = panelFg, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
      legendStack.Children.Add (row);
    }
  }

  void UpdateStats ()
  {
    // When stats are hidden the text is not updated, so it keeps old values until the next call
    // made while ShowStats is true.
    if (!ShowStats) return;
    var p = GetPreviewStats ();
    var f = GetFrameStats ();
    statsText.Text =
      $"layers {p.Layers}  segments {p.VisibleSegments:N0}/{p.Segments:N0}  chunks {p.Chunks}  tubes {p.TubeSegmentsBuilt:N0}\n" +
      $"build {p.BuildMs:0} ms  upload {p.UploadMs:0} ms  range {p.LastIndexUpdateMs:0.0} ms  colour {p.LastColorUpdateMs:0} ms  frame {f.AvgMs:0.0} ms";
  }
  #endregion
  #region machine + pose playback

  /// <summary>Show the loaded geometry in place of the build-volume table, or restore the table.</summary>
  public bool MachineVisible { get => (bool)GetValue (MachineVisibleProperty); set => SetValue (MachineVisibleProperty, value); }
  /// <summary>Seek the simulation to a specific time. Two-way: reflects playback progress.</summary>
  public double SimulationTime { get => (double)GetValue (SimulationTimeProperty); set => SetValue (SimulationTimeProperty, value); }
  public double SimulationSpeed { get => (double)GetValue (SimulationSpeedProperty); set => SetValue (SimulationSpeedProperty, value); }
  public bool IsSimulationPlaying { get => (bool)GetValue (IsSimulationPlayingProperty); set => SetValue (IsSimulationPlayingProperty, value); }
  public bool SimulationLoop { get => (bool)GetValue (SimulationLoopProperty); set => SetValue (SimulationLoopProperty, value); }
  public bool ShowSimulationControls { get => (bool)GetValue (ShowSimulationControlsProperty); set => SetValue (ShowSimulationControlsProperty, value); }
  public bool ShowPreviewDuringSimulation { get => (bool)GetValue (ShowPreviewDuringSimulationProperty); set => SetValue (ShowPreviewDuringSimulationProperty, value); }
  public double SimulationDuration => (double)GetValue (SimulationDurationProperty);
  public int SimulationPoseIndex => (int)GetValue (SimulationPoseIndexProperty);
  public bool IsAtCollision => (bool)GetValue (IsAtCollisionProperty);
  public MachineDefinition? Machine => rig?.Def;
  public double SimulationMaxTipError { get; private set; }

  /// <summary>
  /// Load the machine geometry named by the printer profile. Paths inside the profile are
  /// resolved against <paramref name="searchDirs"/> and upward from the running directory.
  /// </summary>
  public bool LoadMachine (ConfigSet printer, params string[] searchDirs)
  {
    // The search order is the caller's directories first, then the base directory and each
    // ancestor, each one followed by its "profiles" subfolder. The first existing file wins.
    var dirs = new List<string> (searchDirs);
    for (var d = new DirectoryInfo (AppContext.BaseDirectory); d != null; d = d.Parent) {
      dirs.Add (d.FullName);
      dirs.Add (Path.Combine (d.FullName, "profiles"));
    }

    string? Setting (string key) => printer.Raw (key);

    string? Resolve (string? profilePath, string fallbackName)
    {
      // Backslashes become forward slashes, and an empty or missing setting falls back to the
      // default file name. Path.Combine returns a rooted name unchanged, so absolute paths are
      // checked as given.
      string name = (profilePath ?? "").Replace ('\\', '/').Trim ();
      if (name.Length == 0) name = fallbackName;
      foreach (string dir in dirs) {
        string path = Path.Combine (dir, name);
        if (File.Exists (path)) return path;
      }
      return null;
    }

    string? geometryPath = Resolve (Setting ("machine_geometry_file"), "geometry.json");
    // A missing head file is not an error here: null is passed on to the loader.
    string? headPath = Resolve (Setting ("head_geometry_file"), "head_geometry.json");
    if (geometryPath is null) {
      Diagnostic?.Invoke (this, "machine: machine_geometry_file '" + (Setting ("machine_geometry_file") ?? "(empty)") + "' not found");
      return false;
    }

    return LoadMachine (geometryPath, headPath);
  }

  public bool LoadMachine (string geometryJson, string? headGeometryJson = null)
  {
    try {
      // If Load or the MachineRig constructor throws, rig and machineRoot keep their earlier
      // contents and the failure goes to Diagnostic.
      var def = MachineDefinition.Load (geometryJson, headGeometryJson);
      foreach (string note in def.Notes) Diagnostic?.Invoke (this, "machine: " + note);
      rig = new MachineRig (def) { ThrowShadows = ShowShadows };
      machineRoot.Children.Clear ();
      machineRoot.Children.Add (rig.Root);
      ApplyMachineVisibility ();
      // The new rig is re-seeked to the current time so it takes up the current pose at once.
      if (simPoses is not null) SeekSimulation (SimulationTime);
      return true;
    } catch (Exception ex) {
      Diagnostic?.Invoke (this, "machine: cannot load " + geometryJson + ": " + ex.Message);
      return false;
    }
  }

  /// <summary>Toggle between the linear build-volume table and the machine model.</summary>
  public void SetMachineVisible (bool visible)
    => MachineVisible = visible;

  void ApplyMachineVisibility ()
  {
    // The machine counts as live only when it is requested and a rig has actually loaded.
    bool live = MachineVisible && rig is not null;
    machineRoot.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
    bed.ShowTable = !live; // the model has its own bed/gantry
    bool hasRecording = simData is not null;   // a recording exists for this print
    bool showSim = live && hasRecording;        // ...and we are inspecting the machine
    bead.Root.Visibility = showSim ? Visibility.Visible : Visibility.Collapsed;
    // While a recording is shown, beadHead keeps whatever SeekSimulation last set; otherwise it is
    // forced hidden.
    beadHead.Visibility = showSim ? beadHead.Visibility : Visibility.Collapsed;
    preview.Root.Visibility = ShowPreview && (!showSim || ShowPreviewDuringSimulation) ? Visibility.Visible : Visibility.Collapsed;
    // The build plate belongs to the table: a model of the printer puts its own bed in place.
    bool plateVisible = !live && plateOutlines.Geometry is LineGeometry3D g && g.Positions?.Count > 0;
    // The plate is shown only with the table and only when its outline geometry has points.
    plateOutlines.Visibility = plateLabels.Visibility = plateVisible ? Visibility.Visible : Visibility.Collapsed;

    // With the machine on, the print is carried along with the machine's table.
    if (live)
      partFrame.Transform = new MatrixTransform3D (rig!.TableWorld);
    else
      partFrame.Transform = Transform3D.Identity;
    // These follow the visibility changes because anti-aliasing, overlays and gizmo placement
    // depend on what is now shown.
    ApplyAntiAliasing ();
    UpdateOverlayVisibility ();
    UpdateGizmoPlacement ();
  }
  #endregion

  #region simulation
  /// <summary>
  /// Hand the viewport a recorded (or planned) motion and build the coloured bead it deposits.
  /// </summary>
  public void LoadSimulation (IReadOnlyList<MachinePose> poses)
  {
    // The clock is stopped first so SimTick does not run while the pose arrays are being replaced.
    StopClock ();
    simPoses = poses;
    simT = new double[poses.Count];
    // simT is a running maximum that starts at no less than 0, so it never decreases, which the
    // binary searches in SeekSimulation rely on. For example, pose times 0, 2, 1, 3 give 0, 2, 2,
    // 3.
    for (int i = 0; i < poses.Count; i++) simT[i] = Math.Max (poses[i].T, i > 0 ? simT[i - 1] : 0);

    // With fewer than two poses there is no bead toolpath, and simData stays null.
    simData = poses.Count > 1
      ? ToolpathData.FromPoses (poses, Kinematics)
      : null;

    // The bead root is added to partFrame only once, so it follows the table transform applied to
    // partFrame.
    if (!beadAdded) {
      partFrame.Children.Add (bead.Root);
      beadAdded = true;
    }
    bead.Clear ();
    if (simData is not null) {
      bead.SetColorMode (PreviewColorMode.FeatureRole);
      // Above 2,000,000 segments the bead switches from tubes to the Fast3D style.
      bead.Style = simData.SegmentCount > 2_000_000 ? PreviewRenderStyle.Fast3D : PreviewRenderStyle.Tubes;
      bead.Attach (ToolpathRenderer.Prepare (simData));
    }

    // Duration is the last entry of simT, or 0 when empty. The scrub maximum is kept at least 1e-6
    // so the slider always has a nonzero range.
    SetValue (SimulationDurationKey, simT.Length == 0 ? 0 : simT[^1]);
    simScrub.Maximum = Math.Max (1e-6, SimulationDuration);

    // Tip error and collision markers reset on each load, which is why the MotionResult overload
    // applies its collisions afterwards.
    SimulationMaxTipError = 0;
    SetCollisionPoses (Array.Empty<int> ());
    ApplyMachineVisibility ();
    SeekSimulation (0);
  }

  public void LoadSimulation (MotionResult motion)
  {
    LoadSimulation (motion.Poses);
    if (motion.CollisionPoses.Count > 0)
      SetCollisionPoses (motion.CollisionPoses);
  }

  /// <summary>Load, rewind and play a motion.</summary>
  public void PlaySimulation (MotionResult motion)
  {
    LoadSimulation (motion);
    PlaySimulation ();
  }

  /// <summary>Play from the current time (or from the start if the action has finished).</summary>
  public void PlaySimulation (IReadOnlyList<MachinePose>? poses = null)
  {
    if (poses is not null) LoadSimulation (poses);
    // Playback needs at least two poses. From the end it restarts at 0, otherwise it resumes from
    // the current time.
    if (simPoses is null || simPoses.Count < 2) return;
    if (SimulationTime >= SimulationDuration) SeekSimulation (0);
    IsSimulationPlaying = true;
  }

  public void PauseSimulation () => IsSimulationPlaying = false;

  public void StopSimulation ()
  {
    IsSimulationPlaying = false;
    SeekSimulation (0);
  }

  /// <summary>Mark the pose indices at which a collision occurs.</summary>
  public void SetCollisionPoses (IEnumerable<int> poseIndices)
  {
    // Out-of-range indices stay in the set but are not drawn: the uint cast filters out both
    // negatives and indices at or past the count.
    collisionSet = poseIndices.ToHashSet ();
    var positions = new Vector3Collection ();
    if (simPoses is not null)
      foreach (int i in collisionSet.Where (i => (uint)i < simPoses.Count).OrderBy (i => i)) {
        var p = simPoses[i];
        // Each marker sits at the tool tip given by forward kinematics for that pose's axes.
        positions.Add (Conv.V (Kinematics.Forward (p.X, p.Y, p.Z, p.B, p.C).P));
      }
    collisionMarkers.Geometry = new PointGeometry3D { Positions = positions };
    collisionMarkers.Visibility = positions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>Move the machine and the bead to time <paramref name="t"/> (seconds).</summary>
  public void SeekSimulation (double t)
  {
    if (simPoses is null || simPoses.Count == 0) return;
    double duration = simT[^1];
    // Seeks outside [0, duration] are clamped, so callers may pass any time.
    t = Math.Clamp (t, 0, duration);

    // the pose being shown
    int n = simPoses.Count;
    int lower = 0;
    {
      // The search finds the last index lo with simT[lo] <= t. For simT 0, 1, 3, 6 and t = 4 it
      // goes lo=1, then lo=2, stops, and gives lower 2; a single pose gives 0.
      int lo = 0, up = n - 1;
      while (up - lo > 1) {
        int mid = (lo + up) >> 1;
        if (simT[mid] <= t) lo = mid; else up = mid;
      }
      lower = n > 1 ? lo : 0;
    }
    int a = lower;
    var pa = simPoses[a];
    var pb = simPoses[Math.Min (n - 1, a + 1)];
    double span = simT[Math.Min (n - 1, a + 1)] - simT[a];
    // The fraction runs between the bracketing poses; for t = 4 between times 3 and 6, f = 1/3. A
    // zero-length span from repeated times jumps straight to the later pose.
    double f = span > 1e-12 ? Math.Clamp ((t - simT[a]) / span, 0, 1) : 1;
    // All five axes, including the B and C angles, are interpolated linearly with the same
    // fraction.
    double x = pa.X + (pb.X - pa.X) * f;
    double y = pa.Y + (pb.Y - pa.Y) * f;
    double z = pa.Z + (pb.Z - pa.Z) * f;
    double b = pa.B + (pb.B - pa.B) * f;
    double c = pa.C + (pb.C - pa.C) * f;

    if (rig is not null) {
      rig.SetPose (x, y, z, b, c);
      // The tip error keeps the largest value seen across every seek since the last load.
      SimulationMaxTipError = Math.Max (SimulationMaxTipError, rig.TipError (Kinematics));
      if (MachineVisible) partFrame.Transform = new MatrixTransform3D (rig.TableWorld);
      // A collision is flagged when either pose bracketing the current time is in the collision
      // set.
      bool collision = collisionSet.Count > 0 && (collisionSet.Contains (a) || collisionSet.Contains (a + 1));
      rig.Collision = collision;
      SetValue (IsAtCollisionKey, collision);
    }

    // the trail deposited so far, and the nozzle's current position on it
    if (simData is { SegEndTime: { } segEnd }) {
      // The search counts the segments that end at or before t, so upTo segments are drawn in
      // full.
      int upTo = 0, end = segEnd.Length;
      while (upTo < end) {
        int mid = (upTo + end) >> 1;
        if (segEnd[mid] <= t) upTo = mid + 1; else end = mid;
      }
      bead.SetRange (0, upTo);
      // If the next segment has already started, a line is drawn from its start vertex to the
      // interpolated tip, showing the part of the bead being laid down.
      if (upTo < segEnd.Length && simData.SegStartTime[upTo] < t && rig is not null) {
        var from = simData.Vertex (simData.SegStart[upTo]);
        var to = Kinematics.Forward (x, y, z, b, c).P;
        ((LineGeometry3D)beadHead.Geometry!).Positions = new() { Conv.V (from), Conv.V (to) };
        beadHead.Visibility = bead.Root.Visibility;
      }
      else beadHead.Visibility = Visibility.Collapsed;
    }

    // SetCurrentValue updates the time without replacing a binding, and settingTime is raised
    // around the write.
    settingTime = true;
    SetCurrentValue (SimulationTimeProperty, t);
    settingTime = false;
    SetValue (SimulationPoseIndexKey, a);
    // syncingSim keeps the scrub bar's ValueChanged handler from calling SeekSimulation again.
    syncingSim = true;
    simScrub.Value = t;
    syncingSim = false;
    simLabel.Text = $"{t,7:0.0} / {duration:0.0} s   X {x,7:0.00}  Y {y,7:0.00}  Z {z,7:0.00}  B {b,6:0.0}  C {c,7:0.0}"
      + (IsAtCollision ? "   COLLISION" : "");
  }

  void StartClock ()
  {
    // With no poses loaded, the playing flag is turned back off and no clock starts.
    if (simPoses is null) { SetCurrentValue (IsSimulationPlayingProperty, false); return; }
    // The stopwatch restarts and simLastTick is zeroed, so the first tick's dt is measured from
    // this moment.
    simClock.Restart ();
    simLastTick = 0;
    // The handler is removed before it is added, so it is never attached twice.
    CompositionTarget.Rendering -= SimTick;
    CompositionTarget.Rendering += SimTick;
    simPlay.IsChecked = true;
    simPlay.Content = "❚❚";
  }

  void StopClock ()
  {
    CompositionTarget.Rendering -= SimTick;
    simClock.Stop ();
    // The property is written only when it is true, which avoids an extra change notification.
    if (IsSimulationPlaying) SetCurrentValue (IsSimulationPlayingProperty, false);
    simPlay.IsChecked = false;
    simPlay.Content = "▶";
  }

  /// <summary>Reflect a speed in the combo box, adding it to the list if it is not there yet.</summary>
  void SyncSpeedCombo (double x)
  {
    // Selecting an item raises SelectionChanged, which would write SimulationSpeed back; the flag
    // blocks that.
    if (syncingSpeed) return;
    syncingSpeed = true;
    // An existing item matches within 1e-9. Otherwise a new one is appended, for example "1.5x"
    // for 1.5.
    var item = simSpeed.Items.OfType<ComboBoxItem> ().FirstOrDefault (i => Math.Abs ((double)i.Tag - x) < 1e-9);
    if (item is null) {
      item = new ComboBoxItem { Content = $"{x:0.##}x", Tag = x };
      simSpeed.Items.Add (item);
    }
    simSpeed.SelectedItem = item;
    syncingSpeed = false;
  }

  void SimTick (object? sender, EventArgs e)
  {
    double now = simClock.Elapsed.TotalSeconds;
    // Each tick advances simulation time by the real seconds since the last frame times the speed.
    // At speed 2, a 0.016 s frame moves 0.032 s.
    double dt = now - simLastTick;
    simLastTick = now;
    double nt = SimulationTime + dt * SimulationSpeed;
    // Reaching the end restarts at 0 when looping, dropping any overshoot. Otherwise it seeks the
    // exact end and stops the clock.
    if (nt >= SimulationDuration) {
      if (SimulationLoop)
        nt = 0;
      else {
        SeekSimulation (SimulationDuration);
        StopClock ();
        return;
      }
    }
    SeekSimulation (nt);
  }

  void BuildSimBar ()
  {
    var row = new DockPanel ();
    foreach (double s in new[] { 0.25, 0.5, 1.0, 2.0, 5.0, 10.0, 25.0, 50.0 })
      simSpeed.Items.Add (new ComboBoxItem { Content = $"{s}x", Tag = s });
    // Index 2 is the 1.0 entry, so playback starts at normal speed.
    simSpeed.SelectedIndex = 2;
    simSpeed.SelectionChanged += (_, _) => {
      if (!syncingSpeed && simSpeed.SelectedItem is ComboBoxItem item)
        SimulationSpeed = (double)item.Tag;
    };
    simPlay.Click += (_, _) => {
      // The toggle button's checked state decides whether a click plays or pauses.
      if (simPlay.IsChecked == true) PlaySimulation (); else PauseSimulation ();
    };
    simStop.Click += (_, _) => StopSimulation ();
    // Scrub changes made by SeekSimulation itself are ignored through syncingSim; only user drags
    // seek.
    simScrub.ValueChanged += (_, e) => { if (!syncingSim) SeekSimulation (e.NewValue); };
    DockPanel.SetDock (simPlay, Dock.Left);
    DockPanel.SetDock (simStop, Dock.Left);
    DockPanel.SetDock (simSpeed, Dock.Left);
    row.Children.Add (simPlay);
    row.Children.Add (simStop);
    row.Children.Add (simSpeed);
    row.Children.Add (simScrub);
    var col = new StackPanel ();
    col.Children.Add (row);
    col.Children.Add (simLabel);
    simBar.Child = col;
    layout.Children.Add (simBar);
  }
  #endregion
}
