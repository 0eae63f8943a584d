/*
 * Manages multi-plate projects: the active plate's objects become the scene, the other plates
 * appear as outlined, labelled squares, and a tab bar switches between plates. SetProject stores
 * the project, clears cached thumbnails and selects a plate. OnActivePlate then loads that plate's
 * objects and rebuilds the tab bar and outlines before raising ActivePlateChanged. Tab clicks set
 * ActivePlate, and the "+" button only raises AddPlateRequested for the host to handle.
 * RenderPlateThumbnailsAsync fills the per-plate thumbnail cache that the tab bar reads, then
 * restores the displayed scene.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HelixToolkit.Wpf.SharpDX;
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Internal;
using SDX = SharpDX;

namespace RALRAVIK.Viewer;

// Multi-plate project mode: the active plate's objects form the scene; the other plates are drawn as
// labelled outlines offset along X by PlatePitch.
public partial class RALRAVIKViewport
{
    public double PlatePitch { get; set; } = 180;

    public int ActivePlate { get => (int)GetValue(ActivePlateProperty); set => SetValue(ActivePlateProperty, value); }

    public Project? CurrentProject => project;

    public event EventHandler<int>? ActivePlateChanged;
    public event EventHandler? AddPlateRequested;

    public void SetProject(Project p, int active = 0)
    {
        project = p;
        plateThumbs.Clear();
        // Keeps the index within the plate list; with 3 plates a request of 5 becomes 2, and an
        // empty list yields 0.
        int i = Math.Clamp(active, 0, Math.Max(0, p.Plates.Count - 1));
        // Setting a dependency property to its current value raises no change, so the refresh is
        // called directly in that case.
        if (ActivePlate != i) SetCurrentValue(ActivePlateProperty, i); else OnActivePlate(i);
    }

    private void OnActivePlate(int i)
    {
        // Even without plates the bar is rebuilt, so it collapses instead of showing stale tabs.
        if (project == null || project.Plates.Count == 0) { RebuildPlateBar(); return; }
        i = Math.Clamp(i, 0, project.Plates.Count - 1);
        SetScene(project.Plates[i].Objects);
        RebuildPlateBar();
        RebuildPlateOutlines();
        ActivePlateChanged?.Invoke(this, i);
    }

    // ---- tab bar ----

    private void RebuildPlateBar()
    {
        plateBar.Children.Clear();
        if (project == null || project.Plates.Count < 1) { plateBar.Visibility = Visibility.Collapsed; return; }
        plateBar.Visibility = Visibility.Visible;

        for (int i = 0; i < project.Plates.Count; i++)
        {
            // The for-loop variable is shared across iterations, so each click handler captures
            // its own copy.
            int idx = i;
            var tabPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // SetProject clears the cache, so tabs show only text until thumbnails have been
            // rendered for the new project.
            if (plateThumbs.TryGetValue(i, out var src))
                tabPanel.Children.Add(new Image { Source = src, Width = 34, Height = 34, Margin = new Thickness(0, 0, 4, 0) });
            tabPanel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(project.Plates[i].Name) ? $"Plate {i + 1}" : project.Plates[i].Name,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var tab = new Button
            {
                Content = tabPanel,
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(6, 2, 6, 2),
                Tag = i,
                Background = i == ActivePlate ? new SolidColorBrush(Color.FromRgb(0xF5, 0x8A, 0x1F)) : panelBg,
                Foreground = i == ActivePlate ? Brushes.White : panelFg,
                ToolTip = $"{project.Plates[i].Objects.Count} objects",
            };
            // Assigning ActivePlate goes through the dependency property rather than calling
            // OnActivePlate directly.
            tab.Click += (_, _) => ActivePlate = idx;
            plateBar.Children.Add(tab);
        }

        var add = new Button
        {
            Content = "+",
            Margin = new Thickness(2, 0, 2, 0),
            Padding = new Thickness(8, 2, 8, 2),
            ToolTip = "Add a plate",
            Background = panelBg,
            Foreground = panelFg,
        };
        add.Click += (_, _) => AddPlateRequested?.Invoke(this, EventArgs.Empty);
        plateBar.Children.Add(add);
    }

    /// <summary>Display-only diagnostic: the number of children in the plate tab bar minus the trailing
    /// "+" add button.</summary>
    public int PlateTabCount => plateBar.Children.Count - 1;

    // ---- plate outlines + labels (other plates only; no geometry copies — just positioned lines + text) ----

    private void RebuildPlateOutlines()
    {
        var pos = new HelixToolkit.SharpDX.Core.Vector3Collection();
        var indices = new HelixToolkit.SharpDX.Core.IntCollection();
        var labels = new HelixToolkit.SharpDX.Core.BillboardText3D();
        if (project != null && project.Plates.Count > 1)
        {
            // Each outline is a square of side BedSize centred on its offset; h is the half side.
            float h = (float)bed.BedSize / 2;
            for (int i = 0; i < project.Plates.Count; i++)
            {
                if (i == ActivePlate) continue;
                // The offset is relative to the active plate, which stays at the origin; with
                // PlatePitch 180 and active plate 1, plate 3 sits at X = 360.
                float ox = (float)((i - ActivePlate) * PlatePitch);
                var corners = new[]
                {
                    new SDX.Vector3(ox - h, -h, 0f), new SDX.Vector3(ox + h, -h, 0f),
                    new SDX.Vector3(ox + h,  h, 0f), new SDX.Vector3(ox - h,  h, 0f),
                };
                for (int k = 0; k < 4; k++)
                {
                    // Each edge gets two new vertices instead of shared corners, giving a plain
                    // line list of 8 positions and 8 indices per plate.
                    indices.Add(pos.Count); pos.Add(corners[k]);
                    indices.Add(pos.Count); pos.Add(corners[(k + 1) % 4]);
                }
                // The label is centred under the plate's near edge, 12 units beyond the outline.
                labels.TextInfo.Add(new HelixToolkit.SharpDX.Core.TextInfo(
                    string.IsNullOrWhiteSpace(project.Plates[i].Name) ? $"Plate {i + 1}" : project.Plates[i].Name,
                    new SDX.Vector3(ox, -h - 12f, 0f))
                { Foreground = new SDX.Color4(0.35f, 0.42f, 0.50f, 1f), Scale = 1.2f });
            }
        }
        plateOutlines.Geometry = new HelixToolkit.SharpDX.Core.LineGeometry3D { Positions = pos, Indices = indices };
        // Outlines and labels are hidden when there is no other plate or when the machine is
        // shown.
        plateOutlines.Visibility = pos.Count > 0 && !MachineVisible ? Visibility.Visible : Visibility.Collapsed;
        plateLabels.Geometry = labels;
        plateLabels.Visibility = plateOutlines.Visibility;
    }

    // ---- per-plate thumbnails for the tab bar ----

    /// <summary>Renders every plate (of the loaded project) off-screen and caches a small bitmap per plate for
    /// the tab bar. Call once per project load; the actual per-tab image binding lives in <see cref="RebuildPlateBar"/>.</summary>
    public async Task<IReadOnlyList<byte[]>> RenderPlateThumbnailsAsync(int width, int height)
    {
        var list = new List<byte[]>();
        if (project == null) return list;
        bool previewWasShown = ShowPreview;
        ShowPreview = false;   // G-code preview would otherwise be baked into every thumbnail
        try
        {
            for (int i = 0; i < project.Plates.Count; i++)
            {
                // Each plate is loaded into the model layer only for the capture; sceneObjects is
                // left alone, so the finally block can rebuild from it.
                models.SetScene(project.Plates[i].Objects);
                var bytes = await RenderThumbnailPngAsync(width, height, CameraView.Iso);
                list.Add(bytes);
                // OnLoad decodes the whole image up front, so the cached frame does not depend on
                // the memory stream afterwards.
                var decoder = new PngBitmapDecoder(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                plateThumbs[i] = decoder.Frames[0];
            }
        }
        finally
        {
            RebuildModels();                 // restore the displayed scene
            ShowPreview = previewWasShown;
            // Rebuilding the bar makes the new thumbnails appear on the tabs right away.
            RebuildPlateBar();
        }
        return list;
    }
}
