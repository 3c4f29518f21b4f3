/*
 * Provides a Rhino plug-in that loads at startup, opens its toolbar from an .rui file beside the
 * assembly, and keeps hole-cutting parameters in the plug-in's persistent settings. OnLoad only
 * hooks the Idle event. The first idle tick unhooks itself and calls OpenToolbar, which the
 * TNToolbar and TNDockToolbar commands also call. Options.Load reads the stored values and resets
 * any out-of-range value to its default. SettingsForm edits those values, and Apply writes them
 * back through Options.Save. Up and ModelRadius turn the stored choices into a direction vector
 * and a radius in model units.
 */
using System;
using System.IO;
using Rhino;
using Rhino.PlugIns;
using Rhino.Commands;
using System.Runtime.InteropServices;
namespace TopNotch {
    /// <summary>
    /// Options.StoredSettings repeats this same GUID for PlugIn.Find when Instance is not yet set.
    /// </summary>
    [Guid("7ebd38cf-e537-4db1-acd9-198a69376b4e")]
    public sealed class TopNotchPlugin : PlugIn {
        /// <summary>
        /// Set by the constructor, so it stays null until Rhino creates the plug-in;
        /// Options.StoredSettings falls back to PlugIn.Find in that case.
        /// </summary>
        public static TopNotchPlugin Instance { get; private set; }
        public TopNotchPlugin() { Instance = this; }
        /// <summary>
        /// AtStartup makes Rhino load the plug-in when it starts, so OnLoad and the toolbar opening
        /// run without any command being typed.
        /// </summary>
        public override PlugInLoadTime LoadTime { get { return PlugInLoadTime.AtStartup; } }
        /// <summary>
        /// Opening the toolbar is deferred to the first Idle event instead of being done here. Load
        /// reports success whether or not the toolbar later shows.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage) { RhinoApp.Idle += FirstIdle; return LoadReturnCode.Success; }
        /// <summary>
        /// Unsubscribes before calling OpenToolbar so the handler runs only once; the bool result
        /// is ignored here.
        /// </summary>
        void FirstIdle(object sender, EventArgs e) { RhinoApp.Idle -= FirstIdle; OpenToolbar(); }
        /// <summary>
        /// Returns true only when NativeToolbar.Show succeeds. Every failure path, including a
        /// caught exception, writes a command-line message and calls ToolbarPalette.ShowToolbar
        /// before returning false.
        /// </summary>
        internal static bool OpenToolbar() {
            try {
                // The path is built from the folder of the loaded assembly, so the .rui must sit
                // beside the .rhp.
                string rui = Path.Combine(Path.GetDirectoryName(typeof(TopNotchPlugin).Assembly.Location), "TopNotch154.rui");
                if (!File.Exists(rui)) { RhinoApp.WriteLine("请把 TopNotch154.rui 与 TopNotch.rhp 放在同一文件夹，再运行 TNToolbar。"); ToolbarPalette.ShowToolbar(); return false; }
                Guid id = new Guid("bd4949fb-03e7-4b09-a917-f83ac2fd1480");
                // Looks for an already-open toolbar file first by path, then by a matching Id
                // among all open files, and opens the .rui only when neither finds it, so repeated
                // calls reuse one open file.
                var file = RhinoApp.ToolbarFiles.FindByPath(rui);
                if (file == null) foreach (var item in RhinoApp.ToolbarFiles) if (item.Id == id) { file = item; break; }
                if (file == null) file = RhinoApp.ToolbarFiles.Open(rui);
                // HideLegacy and ToolbarPalette.HideToolbar run only after Show returns true; a
                // null file skips straight to the fallback message.
                if (file != null && NativeToolbar.Show(file)) { NativeToolbar.HideLegacy(file); ToolbarPalette.HideToolbar(); RhinoApp.WriteLine("原生打孔插件工具栏已显示，可拖动标题栏停靠到顶部或侧边。开孔命令 DK。"); return true; }
                RhinoApp.WriteLine("原生工具栏未能显示。请运行 ShowToolbar，选择打孔插件工具栏。"); ToolbarPalette.ShowToolbar(); return false;
            } catch (Exception ex) { RhinoApp.WriteLine("原生工具栏加载失败：{0}。可运行 ShowToolbar，选择打孔插件。", ex.Message); ToolbarPalette.ShowToolbar(); return false; }
        }
    }
    internal sealed class Options {
        /// <summary>
        /// Defaults are a 5 mm radius, a 2 mm gap, backup on and UpIndex 0; Load overwrites them
        /// from stored settings when those are available.
        /// </summary>
        public double RadiusMm = 5.0; public double MaximumGapMm = 2.0; public bool Backup = true; public int UpIndex;
        /// <summary>
        /// Null when neither Instance nor PlugIn.Find yields the plug-in; Load then keeps the
        /// defaults and Save throws.
        /// </summary>
        static Rhino.PersistentSettings StoredSettings {
            get {
                PlugIn plugin = TopNotchPlugin.Instance ?? PlugIn.Find(new Guid("7ebd38cf-e537-4db1-acd9-198a69376b4e"));
                return plugin == null ? null : plugin.Settings;
            }
        }
        public static Options Load() {
            Options o = new Options();
            if (StoredSettings != null) {
                Rhino.PersistentSettings settings = StoredSettings;
                o.RadiusMm = settings.GetDouble("RadiusMm", 5.0);
                o.MaximumGapMm = settings.GetDouble("MaximumGapMm", 2.0);
                o.Backup = settings.GetBool("Backup", true);
                o.UpIndex = settings.GetInteger("UpIndex", 0);
            }
            // Each value outside the range the dialog's controls accept is reset to its default:
            // radius 0.01–10000, gap 0–1000, UpIndex 0–3. A NumericUpDown or ComboBox given an
            // out-of-range value throws, so SettingsForm depends on these checks.
            if (double.IsNaN(o.RadiusMm) || double.IsInfinity(o.RadiusMm) || o.RadiusMm < 0.01 || o.RadiusMm > 10000) o.RadiusMm = 5.0;
            if (o.UpIndex < 0 || o.UpIndex > 3) o.UpIndex = 0;
            if (double.IsNaN(o.MaximumGapMm) || double.IsInfinity(o.MaximumGapMm) || o.MaximumGapMm < 0 || o.MaximumGapMm > 1000) o.MaximumGapMm = 2.0;
            return o;
        }
        /// <summary>
        /// Writes all four values under the same keys Load reads.
        /// </summary>
        public void Save() {
            Rhino.PersistentSettings settings = StoredSettings;
            if (settings == null) throw new InvalidOperationException("插件设置不可用。");
            settings.SetDouble("RadiusMm", RadiusMm); settings.SetDouble("MaximumGapMm", MaximumGapMm); settings.SetBool("Backup", Backup); settings.SetInteger("UpIndex", UpIndex);
        }
        /// <summary>
        /// Maps UpIndex to a direction: 1 gives world Y, 2 world X, and 3 the active construction
        /// plane's Y axis. Any other value gives world Z, and so does 3 when there is no active
        /// view.
        /// </summary>
        public Rhino.Geometry.Vector3d Up(RhinoDoc doc) {
            if (UpIndex == 1) return Rhino.Geometry.Vector3d.YAxis;
            if (UpIndex == 2) return Rhino.Geometry.Vector3d.XAxis;
            if (UpIndex == 3 && doc.Views.ActiveView != null) return doc.Views.ActiveView.ActiveViewport.ConstructionPlane().YAxis;
            return Rhino.Geometry.Vector3d.ZAxis;
        }
        /// <summary>
        /// Converts the millimetre radius to model units, rejecting documents with no standard unit
        /// system. Example: 5 mm in a centimetre model gives 5 × 0.1 = 0.5, so the absolute
        /// tolerance must be below 0.05.
        /// </summary>
        public double ModelRadius(RhinoDoc doc) {
            if (doc.ModelUnitSystem == Rhino.UnitSystem.None || doc.ModelUnitSystem == Rhino.UnitSystem.Custom) throw new InvalidOperationException("请先在文档属性中设置毫米、厘米、米等模型单位。");
            double radius = RadiusMm * Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, doc.ModelUnitSystem);
            // The !(a > b) form also rejects a NaN radius, not just one that is too small against
            // the tolerance.
            if (!(radius > doc.ModelAbsoluteTolerance * 10)) throw new InvalidOperationException("当前绝对公差过大：请将公差设为小于孔半径的 1/10。毫米模型建议 0.01 mm。");
            return radius;
        }
    }
    /// <summary>
    /// Supplies Rhino's main window handle as owner, so the modal dialog and message box stay in
    /// front of Rhino.
    /// </summary>
    internal sealed class RhinoOwner : System.Windows.Forms.IWin32Window { public IntPtr Handle { get { return RhinoApp.MainWindowHandle(); } } }
    /// <summary>
    /// Changes the Options passed in only when Apply is called; the constructor just copies the
    /// current values into the controls.
    /// </summary>
    internal sealed class SettingsForm : System.Windows.Forms.Form {
        readonly System.Windows.Forms.NumericUpDown radius; readonly System.Windows.Forms.NumericUpDown maximumGap; readonly System.Windows.Forms.CheckBox backup; readonly System.Windows.Forms.ComboBox up;
        public SettingsForm(Options options) {
            Text = "打孔插件 · 参数"; Font = new System.Drawing.Font("Microsoft YaHei UI", 9f); AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi; ClientSize = new System.Drawing.Size(510, 346); FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog; StartPosition = System.Windows.Forms.FormStartPosition.CenterParent; MaximizeBox = MinimizeBox = false;
            Controls.Add(new System.Windows.Forms.Label { Text = "框选骨架和板材 → 选择要开孔的边 → 回车生成", AutoSize = true, Location = new System.Drawing.Point(20, 20) });
            Controls.Add(new System.Windows.Forms.Label { Text = "缺口半径（mm）", AutoSize = true, Location = new System.Drawing.Point(20, 65) });
            // The double is cast to decimal and must lie within Minimum..Maximum, which
            // Options.Load ensures for the values it returns.
            radius = new System.Windows.Forms.NumericUpDown { DecimalPlaces = 2, Minimum = 0.01m, Maximum = 10000, Increment = 0.5m, Value = (decimal)options.RadiusMm, Location = new System.Drawing.Point(185, 60), Width = 130 }; Controls.Add(radius);
            Controls.Add(new System.Windows.Forms.Label { Text = "默认 R5，直径为 10 mm", AutoSize = true, Location = new System.Drawing.Point(325, 65) });
            Controls.Add(new System.Windows.Forms.Label { Text = "允许间隙（mm）", AutoSize = true, Location = new System.Drawing.Point(20, 108) });
            maximumGap = new System.Windows.Forms.NumericUpDown { DecimalPlaces = 2, Minimum = 0, Maximum = 1000, Increment = 0.5m, Value = (decimal)options.MaximumGapMm, Location = new System.Drawing.Point(185, 103), Width = 130 }; Controls.Add(maximumGap);
            Controls.Add(new System.Windows.Forms.Label { Text = "0 = 仅真实相交", AutoSize = true, Location = new System.Drawing.Point(325, 108) });
            backup = new System.Windows.Forms.CheckBox { Text = "保留原板备份（存入隐藏的备份图层）", Checked = options.Backup, AutoSize = true, Location = new System.Drawing.Point(20, 151) }; Controls.Add(backup);
            Controls.Add(new System.Windows.Forms.Label { Text = "自动识别模式的向上方向", AutoSize = true, Location = new System.Drawing.Point(20, 197) });
            up = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 195, Location = new System.Drawing.Point(245, 192) };
            // The four items follow UpIndex 0–3 in the same order Options.Up reads them; the index
            // from Load is already limited to that range.
            up.Items.AddRange(new object[] { "世界 +Z（默认）", "世界 +Y", "世界 +X", "当前工作平面 +Y" }); up.SelectedIndex = options.UpIndex; Controls.Add(up);
            Controls.Add(new System.Windows.Forms.Label { Text = "框选 / 曲线定位允许间隙；自动识别仍要求真实相交。\n仅切选中边线所属板材，骨架保持原样。", AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Location = new System.Drawing.Point(20, 238) });
            // Each button's DialogResult closes the dialog with OK or Cancel, and AcceptButton and
            // CancelButton bind Enter and Esc to them.
            var ok = new System.Windows.Forms.Button { Text = "保存", DialogResult = System.Windows.Forms.DialogResult.OK, Location = new System.Drawing.Point(302, 300), Width = 85 };
            var cancel = new System.Windows.Forms.Button { Text = "取消", DialogResult = System.Windows.Forms.DialogResult.Cancel, Location = new System.Drawing.Point(400, 300), Width = 85 };
            Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
        }
        /// <summary>
        /// Copies control values into options, converting decimals to doubles, then persists them.
        /// Save throws if plug-in settings are unavailable, after the fields have already been
        /// changed.
        /// </summary>
        public void Apply(Options options) { options.RadiusMm = (double)radius.Value; options.MaximumGapMm = (double)maximumGap.Value; options.Backup = backup.Checked; options.UpIndex = up.SelectedIndex; options.Save(); }
    }

    [Guid("40a35837-9f98-456d-b3bf-025ac8c28546")]
    public sealed class SettingsCommand : Command {
        public override string EnglishName { get { return "TNSettings"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            Options options = Options.Load();
            using (SettingsForm dialog = new SettingsForm(options)) {
                // Cancel or closing the window leaves stored settings untouched; only OK leads to
                // Apply and Save.
                if (dialog.ShowDialog(new RhinoOwner()) != System.Windows.Forms.DialogResult.OK) return Result.Cancel;
                dialog.Apply(options);
            }
            RhinoApp.WriteLine("打孔插件：半径 R{0:0.##} mm，允许间隙 {1:0.##} mm。", options.RadiusMm, options.MaximumGapMm); return Result.Success;
        }
    }

    [Guid("5baa72a8-45a3-4359-bb88-4f2a88c38f7a")]
    public sealed class ToolbarCommand : Command {
        public override string EnglishName { get { return "TNToolbar"; } }
        /// <summary>
        /// TNToolbar and TNDockToolbar both call OpenToolbar and map its result to Success or
        /// Failure in the same way.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { return TopNotchPlugin.OpenToolbar() ? Result.Success : Result.Failure; }
    }

    [Guid("be63d5ee-3666-473c-8aa9-dee333e080a9")]
    public sealed class DockToolbarCommand : Command {
        public override string EnglishName { get { return "TNDockToolbar"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { return TopNotchPlugin.OpenToolbar() ? Result.Success : Result.Failure; }
    }

    [Guid("b2558854-38f9-4cad-8783-b0ab6de85a11")]
    public sealed class HelpCommand : Command {
        /// <summary>
        /// Shown verbatim by TNHelp; being internal, it can also be read by other types in the
        /// assembly.
        /// </summary>
        internal const string HelpText = @"【框选开孔 DK】
1. 框选骨架和要开孔的板材，回车。
2. 点选要开孔的板材边线，可多选，回车。
   选不到边时，按住 Ctrl+Shift 再点选。
3. 预览橙色孔位和绿色切割轮廓，回车切割；Esc 取消。

边线所属板材会被切，其余模型只用于求交。
侧板和顶板用同一个按钮，切割方向自动跟随板面。
独立碎面拼成的板材请使用碎面开孔 DKPieces。
默认半径为 5 mm（直径 10 mm），可在参数中修改。

【曲线定位 TNCurve】先选目标板，再选骨架，最后选定位曲线。
【碎面开孔 DKPieces】框选全部板片（不选骨架）→选骨架→选外沿各段。
无需手动 Join，临时按文档公差拼接，跨缝缺口自动切相邻片。
回车默认先保形合并为单面后开孔；KeepPieces 保留独立碎面开孔。
【开放多重曲面转单面 DKRebuild】先尝试保形合并；断开时拟合成一张单面曲面，双曲面也支持。
拟合最大采样偏差 0.1 mm；超过上限或尺寸检查失败时保留原件。
合并对象属性取首片，默认隐藏备份全部原片。
【自动识别 TNAuto】先选侧板，再选骨架，自动取交接的上端。
【示例 TNDemo】在光标位置创建一组侧板、骨架、顶板。

支持平面、双曲单面、连续开放多面板、独立碎面及平板实体。
双曲板逐孔按局部法线用 R5 圆柱切割，骨架可以竖直或倾斜。
曲面橙圆为局部切线平面的定位圆，绿色轮廓才是实际切口。
碎面之间须在文档公差内接边，2mm只用于骨架间隙，不补板缝。
网格、块实例、弯曲实体板需先整理。
框选/曲线定位允许间隙，默认 2 mm；参数设 0 可只识别真实相交。
间隙模式把骨架副本临时平移到所选边定位，骨架原件不移动。
超过允许间隙的骨架跳过；自动识别模式仍要求真实相交。
可用 Ctrl+Z 撤销；原板保存在隐藏的上口开孔_备份图层。";
        public override string EnglishName { get { return "TNHelp"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            // Shows a modal message box owned by Rhino's main window; the command returns Success
            // however the box is closed.
            System.Windows.Forms.MessageBox.Show(new RhinoOwner(), HelpText, "打孔插件 · 使用说明", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return Result.Success;
        }
    }

    [Guid("8624065a-cf87-4510-8c22-8d6acf2d9cd5")]
    public sealed class GapSettingsCommand : Command {
        public override string EnglishName { get { return "TNGapSettings"; } }
        /// <summary>
        /// Follows the same load, edit and save-on-OK flow as TNSettings; only the command-line
        /// message differs.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            Options options = Options.Load();
            using (SettingsForm dialog = new SettingsForm(options)) {
                if (dialog.ShowDialog(new RhinoOwner()) != System.Windows.Forms.DialogResult.OK) return Result.Cancel;
                dialog.Apply(options);
            }
            RhinoApp.WriteLine("打孔插件：R{0:0.##} mm，允许间隙 {1:0.##} mm。", options.RadiusMm, options.MaximumGapMm); return Result.Success;
        }
    }
}
