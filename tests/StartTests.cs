/*
 * Covers start-up and the plug-in's user interface: the toolbar shown on load, the fallback
 * palette when the toolbar file is missing, the settings and help dialogs, the demo layout, the
 * host's own input commands and how Options loads and checks stored values. Dialogs are driven by
 * Host.WhenShown, registered before the command that opens the form with that title. The plug-in's
 * settings are shared by all tests in the run, so tests that change them put the defaults back
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Runtime;
using Xunit;

namespace TopNotch.Tests
{
    public class StartTests
    {
        public StartTests() { Host.Start(); }
        /// <summary>
        /// The plug-in is found by its id, the same one FlatTests uses.
        /// </summary>
        static PersistentSettings Settings => PlugIn.Find(new Guid("7ebd38cf-e537-4db1-acd9-198a69376b4e")).Settings;
        /// <summary>
        /// The defaults the other tests assume: R5, a 2 mm gap, backups on and the first up
        /// direction.
        /// </summary>
        static void Defaults() { Settings.SetDouble("RadiusMm", 5); Settings.SetDouble("MaximumGapMm", 2); Settings.SetBool("Backup", true); Settings.SetInteger("UpIndex", 0); }

        [Fact]
        public void LoadOpensTheToolbarOnTheFirstIdleAndTheCommandsReopenIt()
        {
            // The message comes from the output captured during start-up, before any command ran.
            Assert.True(Host.StartOutput.Contains("原生打孔插件工具栏已显示"), Host.StartOutput);
            Assert.Contains("原生打孔插件工具栏已显示", Host.Run("TNToolbar"));
            Assert.Contains("原生打孔插件工具栏已显示", Host.Run("TNDockToolbar"));
        }

        [Fact]
        public void WithoutTheToolbarFileThePaletteOpensAndItsButtonsRunTheirCommands()
        {
            string rui = Path.Combine(Host.Dir, "TopNotch154.rui");
            // Moving the toolbar file away makes TNToolbar fall back to the palette; finally moves
            // it back even if the assertion fails.
            File.Move(rui, rui + ".away");
            try { Assert.Contains("请把 TopNotch154.rui 与 TopNotch.rhp 放在同一文件夹", Host.Run("TNToolbar")); }
            finally { File.Move(rui + ".away", rui); }
            var palette = Application.OpenForms.Cast<Form>().Single(f => f.Text == "打孔插件" && f.Visible);
            var buttons = palette.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().ToList();
            Assert.Equal(new[] { "框选开孔", "碎面开孔", "开放多重曲面转单面", "曲面内缩9mm", "曲线定位", "参数", "帮助" }, buttons.Select(b => b.Text));
            // The first button's command output shows up in the next Host.Run, here given an empty
            // command.
            buttons[0].PerformClick();
            Assert.Contains("框选开孔：R5 mm", Host.Run(""));
            // With the toolbar file back, TNToolbar no longer leaves the palette visible.
            Host.Run("TNToolbar");
            Assert.False(palette.Visible);
        }

        [Fact]
        public void SettingsSaveStoresTheValuesAndCancelKeepsThem()
        {
            Defaults();
            // The first NumericUpDown is the radius and the last the allowed gap.
            Host.WhenShown("打孔插件 · 参数", f => { f.Controls.OfType<NumericUpDown>().First().Value = 6; f.Controls.OfType<NumericUpDown>().Last().Value = 1.5m; Host.Click(f, "保存"); });
            Assert.Contains("打孔插件：半径 R6 mm，允许间隙 1.5 mm。", Host.Run("TNSettings"));
            // Cancel must leave R6 and 1.5 in place, as the DK prompt then shows.
            Host.WhenShown("打孔插件 · 参数", f => { f.Controls.OfType<NumericUpDown>().First().Value = 8; Host.Click(f, "取消"); });
            string cancelled = Host.Run("TNGapSettings");
            Assert.DoesNotContain("打孔插件：R", cancelled);
            Assert.Contains("框选开孔：R6 mm，允许间隙 1.5 mm。", Host.Run("DK"));
            // Puts back R5 and 2 for the other tests.
            Host.WhenShown("打孔插件 · 参数", f => { f.Controls.OfType<NumericUpDown>().First().Value = 5; f.Controls.OfType<NumericUpDown>().Last().Value = 2; Host.Click(f, "保存"); });
            Assert.Contains("打孔插件：R5 mm，允许间隙 2 mm。", Host.Run("TNGapSettings"));
        }

        [Fact]
        public void HelpShowsTheHelpText()
        {
            string shown = null;
            Host.WhenShown("打孔插件 · 使用说明", f =>
            {
                // The help text is read from the form's non-public instance string fields and
                // matched against HelpCommand.HelpText.
                shown = f.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Select(x => x.GetValue(f) as string).FirstOrDefault(s => s == HelpCommand.HelpText);
                Host.Click(f, null);
            });
            Host.Run("TNHelp");
            Assert.Equal(HelpCommand.HelpText, shown);
        }

        [Fact]
        public void DemoPutsTheSampleAtTheOriginOrAtTheTypedPoint()
        {
            Defaults();
            Assert.Contains("示例已创建", Host.Run("TNDemo", ""));
            var list = Host.Run("List").Split('\n');
            // The trailing space stops one name from matching a longer one; Last takes the newest
            // line when a name repeats.
            string Line(string name) => list.Last(l => l.Contains("name=" + name + " "));
            Assert.Contains("::侧板_选上沿 shown faces=1 area=8000", Line("示例侧板"));
            Assert.Contains("::顶板_选前沿 shown faces=1 area=24000", Line("示例顶板"));
            Assert.Contains("::定位曲线_可选 shown length=200", Line("示例上口定位曲线"));
            for (int i = 1; i <= 6; i++) Assert.Contains("::骨架_仅定位 shown faces=1 area=12000", Line("示例骨架_" + i));
            // A second sample at 500,0,0 shifts everything by that point, so the newest side
            // panel's lowest corner moves from 0,0,60 to 500,0,60.
            Host.Run("TNDemo", "500,0,0");
            var side = Host.Doc.Objects.Last(o => o.Attributes.Name == "示例侧板");
            Assert.Equal(new Point3d(500, 0, 60), side.Geometry.GetBoundingBox(true).Min);
        }

        [Fact]
        public void HostCommandsMakeAndListInput()
        {
            Host.Run("SrfPt", "0,0,0", "10,0,0", "10,10,0", "0,10,0", "sq");
            Host.Run("Box", "0,0,0", "10,20,30", "bx");
            Host.Run("Line", "0,0,0", "3,4,0", "ln");
            var list = Host.Run("List");
            // Expected values: 10 × 10 = 100, 10 × 20 × 30 = 6000 and the 3-4-5 line of length 5.
            Assert.Contains("brep name=sq layer=Default shown faces=1 area=100", list);
            Assert.Contains("brep name=bx layer=Default shown solid faces=6 volume=6000", list);
            Assert.Contains("curve name=ln layer=Default shown length=5", list);
        }

        [Fact]
        public void LoadBringsStoredValuesOutsideTheirRangesBackToTheDefaults()
        {
            // A radius of 0, a gap over 1000 and an UpIndex of 4 all fall outside the accepted
            // ranges and are replaced by 5, 2 and 0.
            Settings.SetDouble("RadiusMm", 0); Settings.SetDouble("MaximumGapMm", 1001); Settings.SetInteger("UpIndex", 4);
            var o = Options.Load();
            Assert.Equal((5.0, 2.0, 0), (o.RadiusMm, o.MaximumGapMm, o.UpIndex));
            // NaN and negative values are replaced the same way.
            Settings.SetDouble("RadiusMm", double.NaN); Settings.SetDouble("MaximumGapMm", -1); Settings.SetInteger("UpIndex", -1);
            o = Options.Load();
            Assert.Equal((5.0, 2.0, 0), (o.RadiusMm, o.MaximumGapMm, o.UpIndex));
            // Restores the defaults for the other tests.
            Defaults();
        }

        [Fact]
        public void ModelRadiusRefusesADocumentWithoutUnitsAndATooLargeTolerance()
        {
            using (var doc = RhinoDoc.CreateHeadless(null))
            {
                // A headless document is in millimetres with a 0.001 tolerance, so the 5 mm radius
                // comes back unchanged.
                Assert.Equal(5, new Options().ModelRadius(doc));
                doc.ModelUnitSystem = UnitSystem.None;
                // Without a model unit system, ModelRadius throws instead of returning a radius.
                Assert.Contains("模型单位", Assert.Throws<InvalidOperationException>(() => new Options().ModelRadius(doc)).Message);
                // A 0.5 tolerance is refused as too large.
                doc.ModelUnitSystem = UnitSystem.Millimeters; doc.ModelAbsoluteTolerance = 0.5;
                Assert.Contains("公差过大", Assert.Throws<InvalidOperationException>(() => new Options().ModelRadius(doc)).Message);
            }
        }
    }
}
