/*
 * Builds a floating Rhino tool window of command buttons with icons drawn at runtime, a display
 * conduit that previews planned cuts, and the command classes those buttons launch. ShowToolbar
 * creates one form on first use, draws each button's icon through ToolbarImages.Create, and wires
 * each click to QueueCommand, which hands the command name to Rhino on its next idle moment. The
 * registered commands are thin entry points: three forward to Workflow.WindowAndEdge and three to
 * Workflow.SeparateSelections, so several command names share one behaviour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;
using Command = Rhino.Commands.Command;
using Plane = Rhino.Geometry.Plane;
using Point = System.Drawing.Point;

namespace TopNotch
{
    internal static class ToolbarImages
    {
        /// <summary>
        /// Returns a new square bitmap that the caller must dispose. Icons are designed on a
        /// 48-unit grid and scaled to the requested size, so a size of 32 gives a scale of 32/48 ≈
        /// 0.667.
        /// </summary>
        public static Bitmap Create(int index, int size)
        {
            var bitmap = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Pen beam = new Pen(Color.FromArgb(24,140,145), 3))
            using (Pen cut = new Pen(Color.DarkOrange, 3))
            using (Pen outline = new Pen(Color.SlateGray, 3))
            using (Brush fill = new SolidBrush(Color.FromArgb(38,180,178)))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.ScaleTransform(size / 48f, size / 48f);
                if (index == 0)
                {
                    g.FillRectangle(fill, 6, 17, 36, 26); g.FillEllipse(Brushes.Transparent, 17, 10, 14, 14);
                    g.DrawLine(outline, 24, 4, 24, 36); g.DrawLine(cut, 6, 17, 17, 17); g.DrawArc(cut, 17, 10, 14, 14, 0, 180); g.DrawLine(cut, 31, 17, 42, 17);
                }
                else if (index == 1)
                {
                    // Draws three vertical strokes, at x = 9, 24 and 39.
                    for (int x = 9; x < 45; x += 15) g.DrawLine(beam, x, 7, x, 42);
                    g.DrawBezier(cut, 3, 30, 17, 5, 30, 5, 45, 20); g.FillEllipse(Brushes.DarkOrange, 20, 10, 8, 8);
                }
                else if (index == 2)
                {
                    // Draws three rows, at y = 10, 24 and 38. The dot on each row alternates
                    // between x = 10 and x = 27, depending on whether the row index is even or
                    // odd.
                    for (int i = 0; i < 3; i++) { float y = 10 + i * 14; g.DrawLine(outline, 5, y, 43, y); g.FillEllipse(fill, 10 + (i % 2) * 17, y - 5, 10, 10); }
                }
                else if (index == 3)
                {
                    g.FillRectangle(fill, 4, 7, 17, 34); g.FillRectangle(fill, 27, 7, 17, 34);
                    g.DrawLine(cut, 12, 24, 36, 24); g.DrawLines(cut, new[]{new Point(17,19), new Point(22,24), new Point(17,29)});
                    g.DrawLines(cut, new[]{new Point(31,19), new Point(26,24), new Point(31,29)});
                }
                else if (index == 5)
                {
                    g.FillRectangle(fill, 5, 15, 38, 28);
                    g.DrawLine(outline, 24, 15, 24, 43); g.DrawLine(outline, 5, 31, 43, 31);
                    g.FillEllipse(Brushes.White, 16, 7, 16, 16); g.DrawArc(cut, 16, 7, 16, 16, 0, 180);
                    g.DrawLine(cut, 5, 15, 16, 15); g.DrawLine(cut, 32, 15, 43, 15);
                }
                else
                {
                    g.DrawEllipse(outline, 5, 5, 38, 38);
                    using (Font font = new Font("Arial", 27f, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString("?", font, fill, 14, 8);
                }
            }
            return bitmap;
        }
    }

    internal static class ToolbarPalette
    {
        /// <summary>
        /// Holds the one shared form, which is reused across calls until it is disposed.
        /// </summary>
        private static Form window;

        internal static void HideToolbar()
        {
            if (window != null && !window.IsDisposed) window.Hide();
        }

        internal static void ShowToolbar()
        {
            // Builds the form only when it does not exist yet or has been disposed, so repeated
            // calls just re-show it.
            if (window == null || window.IsDisposed)
            {
                window = new Form { Text = "打孔插件", FormBorderStyle = FormBorderStyle.FixedToolWindow, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, ClientSize = new Size(720, 78), AutoScaleMode = AutoScaleMode.Dpi };
                var rhinoScreen = Screen.FromHandle(RhinoApp.MainWindowHandle()).WorkingArea;
                // Places the window relative to the working area of the monitor that shows Rhino's
                // main window.
                window.Location = new Point(rhinoScreen.Left + 150, rhinoScreen.Top + 160);
                var toolStrip = new ToolStrip { Dock = DockStyle.Fill, GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = new Size(28,28), AutoSize = false, LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow };
                // These three arrays are read by the same index. The loop runs to commands.Length,
                // so labels and icons need at least as many entries as commands. Several buttons
                // can share one icon; index 3 is used twice.
                string[] labels = {"框选开孔","碎面开孔","开放多重曲面转单面","曲面内缩9mm","曲线定位","参数","帮助"};
                string[] commands = {"DK","DKPieces","DKRebuild","DKInset9","TNGapCurve","TNGapSettings","TNHelp"};
                int[] icons = { 0,5,3,3,1,2,4 };
                for (int i = 0; i < commands.Length; i++)
                {
                    // Copies the name into a local so each click handler captures its own value.
                    // The loop variable i is a single shared variable, and after the loop it would
                    // read 7, which is past the end of commands.
                    string command = commands[i];
                    // The third button is 156 pixels wide for its longer label; every other button
                    // is 88.
                    var button = new ToolStripButton(labels[i], ToolbarImages.Create(icons[i], 32)) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, TextImageRelation = TextImageRelation.ImageAboveText, AutoSize = false, Size = new Size(i == 2 ? 156 : 88, 70), ToolTipText = i == 2 ? "开放多重曲面（含双曲面）生成 1 张单面曲面；断开时按 0.1 mm 最大偏差拟合" : (i == 0 ? "框选骨架和板材，再选边；允许间隙默认 2 mm，可在参数中调整" : labels[i]) };
                    button.Click += (sender, e) => QueueCommand(command);
                    toolStrip.Items.Add(button);
                }
                window.Controls.Add(toolStrip);
                // A close by the user is turned into a hide, so the form and its buttons survive
                // for the next ShowToolbar call. Closes for any other reason go ahead normally.
                window.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; window.Hide(); } };
            }
            if (!window.Visible) window.Show(new RhinoOwner());
            window.BringToFront();
        }

        private static void QueueCommand(string command)
        {
            EventHandler start = null;
            // The handler unsubscribes itself before running, so each queued command runs once. In
            // a Rhino script, "!" cancels any command already in progress and "_" selects the
            // English command name.
            start = (sender, e) => { RhinoApp.Idle -= start; RhinoApp.RunScript("! _" + command, false); };
            RhinoApp.Idle += start;
        }
    }

    internal sealed class Preview : DisplayConduit
    {
        /// <summary>
        /// Keeps a reference to the caller's list, so changes made to that list later show up on
        /// the next redraw.
        /// </summary>
        private readonly IList<CutPlan> plans;
        private readonly double radius;

        internal Preview(IList<CutPlan> plans,double radius)
        {
            this.plans = plans;
            this.radius = radius;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Adds each panel's original geometry to the scene bounds so the preview is not
            // clipped when the view computes its extents.
            foreach (CutPlan plan in plans) e.IncludeBoundingBox(plan.Panel.Original.GetBoundingBox(true));
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (CutPlan plan in plans)
            {
                foreach (Brep result in plan.Results) e.Display.DrawBrepWires(result, Color.LimeGreen, 2);
                foreach (Point3d point in plan.Centers)
                {
                    // Every hole circle uses the single radius passed to the constructor and is
                    // drawn on the plane the panel gives for that centre point.
                    e.Display.DrawCircle(new Circle(plan.Panel.HolePlane(point), radius), Color.DarkOrange, 3);
                    e.Display.DrawPoint(point, PointStyle.ActivePoint, 4, Color.OrangeRed);
                }
            }
        }
    }

    /// <summary>
    /// The fixed Guid gives the command a stable identity across sessions.
    /// </summary>
    [System.Runtime.InteropServices.Guid("bce1d54b-8756-4624-bbef-f461a021e68b")]
    public sealed class NotchCommand:Command
    {
        public override string EnglishName { get { return "TNNotch"; } }
        /// <summary>
        /// TNNotch, DK and TNGap all run the same WindowAndEdge workflow.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { return Workflow.WindowAndEdge(doc); }
    }

    [System.Runtime.InteropServices.Guid("96ca8975-5ec1-4f04-8a40-d7c7215a63cf")]
    public sealed class DkCommand:Command
    {
        public override string EnglishName { get { return "DK"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { return Workflow.WindowAndEdge(doc); }
    }

    [System.Runtime.InteropServices.Guid("2bbc9bf0-97c0-4103-b250-a105cdbd391b")]
    public sealed class GapNotchCommand:Command
    {
        public override string EnglishName { get { return "TNGap"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { return Workflow.WindowAndEdge(doc); }
    }

    [System.Runtime.InteropServices.Guid("cf61fdc6-e35f-47f0-991e-582ac5cc0088")]
    public sealed class GapCurveCommand:Command
    {
        public override string EnglishName { get { return "TNGapCurve"; } }
        /// <summary>
        /// TNGapCurve and TNCurve both call SeparateSelections with false.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { return Workflow.SeparateSelections(doc,false); }
    }

    [System.Runtime.InteropServices.Guid("ff152739-7ce9-4f44-88d4-a33e3a11a127")]
    public sealed class CurveCommand:Command
    {
        public override string EnglishName { get { return "TNCurve"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { return Workflow.SeparateSelections(doc,false); }
    }

    [System.Runtime.InteropServices.Guid("cd0ad880-57b8-46cb-902f-aee9d1fb82af")]
    public sealed class AutoCommand:Command
    {
        public override string EnglishName { get { return "TNAuto"; } }
        /// <summary>
        /// This is the only command that passes true to SeparateSelections.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { return Workflow.SeparateSelections(doc,true); }
    }
}
