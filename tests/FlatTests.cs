/*
 * Drives the plug-in's notching commands on flat panels and a thin slab through Host.Run,
 * answering each prompt in order, and checks both the printed messages and the resulting areas or
 * volumes. Each test starts from a cleared document, usually after TNDemo has laid out the sample
 * side panel, top panel, six frames and guide curve. Edge picks are written as name@x,y,z, a point
 * on the panel edge that the notches go along. A notch of radius 5 removes a half disc of 12.5π
 * mm², so six of them take 75π from a panel's area.
 */
using System;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Xunit;

namespace TopNotch.Tests
{
    public class FlatTests
    {
        /// <summary>
        /// Six half discs of R5: 6 × π × 5² / 2 = 75π mm².
        /// </summary>
        static readonly double Notches6 = 75 * Math.PI;
        public FlatTests() { Host.Start(); Host.Clear(); }
        static void Demo() => Host.Run("TNDemo", "");
        /// <summary>
        /// Pick points for the six sample frames at x = 25, 55, …, 175, which is where the six
        /// notches fall.
        /// </summary>
        static string[] Frames(double y = 50) => Enumerable.Range(0, 6).Select(i => $"示例骨架_{i + 1}@{25 + 30 * i},{y},50").ToArray();
        static void SrfPt(string name, params string[] corners) => Host.Run("SrfPt", corners.Concat(new[] { name }).ToArray());
        /// <summary>
        /// A 100 mm tall frame plane at x, running from y = gap to 120, so its near edge stays gap
        /// short of a panel lying in y = 0.
        /// </summary>
        static void Frame(string name, double x, double gap) => SrfPt(name, $"{x},{gap},0", $"{x},120,0", $"{x},120,100", $"{x},{gap},100");
        /// <summary>
        /// Writes the allowed gap straight into the plug-in's settings; those settings are shared
        /// between tests, so callers must put the default of 2 back.
        /// </summary>
        static void SetGap(double gap) => PlugIn.Find(new Guid("7ebd38cf-e537-4db1-acd9-198a69376b4e")).Settings.SetDouble("MaximumGapMm", gap);

        [Fact]
        public void DkCutsSixNotchesOnEachPickedEdgeAndBacksUpTheOriginals()
        {
            Demo();
            // Answers: select all, end selection, pick the upper edge of each panel, end picking,
            // then accept the default output choice.
            var output = Host.Run("DK", "all", "", "示例侧板@100,0,100 示例顶板@100,0,100", "", "");
            Assert.Contains("预览：2 张板，共 12 处板面切口", output);
            Assert.Contains("完成：2 张板，12 处板面缺口，半径 R5 mm；跳过 0 张。", output);
            // The side panel is 200 × 40 = 8000 mm² and the top panel 24000 mm² before cutting.
            Assert.Equal(8000 - Notches6, Host.Area("示例侧板"), 1);
            Assert.Equal(24000 - Notches6, Host.Area("示例顶板"), 1);
            var backups = Host.Doc.Objects.Where(o => o.Attributes.Name?.StartsWith("原板备份") == true).ToList();
            Assert.Equal(2, backups.Count);
            // Backups must sit on hidden layers so only the cut panels stay in view.
            Assert.All(backups, b => Assert.False(Host.Doc.Layers[b.Attributes.LayerIndex].IsVisible));
            Assert.Contains("框选开孔：R5 mm", Host.Run("TNNotch"));
            Assert.Contains("框选开孔：R5 mm", Host.Run("TNGap"));
        }

        [Fact]
        public void CirclesWritesTwelveCirclesAndEscapeLeavesTheDocument()
        {
            Demo();
            Assert.Contains("已生成 12 个定位圆，板材未切割。", Host.Run("DK", "all", "", "示例侧板@100,0,100 示例顶板@100,0,100", "", "Circles"));
            int layer = Host.Doc.Layers.FindByFullPath("上口开孔_定位圆", -1);
            Assert.Equal(12, Host.Doc.Objects.Count(o => o.Attributes.LayerIndex == layer && o.Geometry is Curve));
            int count = Host.Doc.Objects.Count();
            // Esc at the last prompt must abandon the run: the object count and the panel's area
            // stay as they were.
            Host.Run("DK", "all", "", "示例侧板@100,0,100", "", "Esc");
            Assert.Equal(count, Host.Doc.Objects.Count());
            Assert.Equal(8000, Host.Area("示例侧板"), 6);
        }

        [Fact]
        public void DkRefusesOneObjectAndAnEdgeOnEveryObject()
        {
            Demo();
            Assert.Contains("至少选择一张板材和一个骨架", Host.Run("DK", "示例侧板", ""));
            // Picking an edge on every selected object leaves no frame to locate notches from, so
            // the run is refused.
            Assert.Contains("请保留至少一个未点选边线的骨架", Host.Run("DK", "示例侧板 示例骨架_1", "", "示例侧板@100,0,100 示例骨架_1@25,50,100", ""));
        }

        [Fact]
        public void AFrameWithinTheAllowedGapGetsItsNotchUnlessTheGapIsZero()
        {
            SrfPt("panel", "0,0,60", "200,0,60", "200,0,100", "0,0,100");
            // near leaves a 1.5 mm gap, inside the default 2 mm, while far's 2.1 mm is outside, so
            // only one notch of 12.5π mm² is cut.
            Frame("near", 100, 1.5); Frame("far", 150, 2.1);
            Assert.Contains("共 1 处板面切口", Host.Run("DK", "panel near far", "", "panel@100,0,100", "", ""));
            Assert.Equal(8000 - 12.5 * Math.PI, Host.Area("panel"), 2);
            Host.Clear();
            SrfPt("panel", "0,0,60", "200,0,60", "200,0,100", "0,0,100"); Frame("near", 100, 1.5);
            // With a zero allowed gap even the 1.5 mm frame no longer counts; finally restores 2
            // for the other tests.
            SetGap(0);
            try { Assert.Contains("没有可生成的缺口", Host.Run("DK", "panel near", "", "panel@100,0,100", "")); }
            finally { SetGap(2); }
        }

        [Fact]
        public void CurveCommandsCutTheSameTwelveNotchesAlongTheGuide()
        {
            foreach (var command in new[] { "TNCurve", "TNGapCurve" })
            {
                // Each command runs on a fresh demo, since the first pass has already cut the
                // panels.
                Host.Clear(); Demo();
                // Answers: panels, end, the six frame picks, end, the guide curve, end, default
                // choice.
                Assert.Contains("完成：2 张板，12 处板面缺口", Host.Run(command, "示例侧板 示例顶板", "", string.Join(" ", Frames()), "", "示例上口定位曲线", "", ""));
                Assert.Equal(24000 - Notches6, Host.Area("示例顶板"), 1);
            }
        }

        [Fact]
        public void AutoNotchesTheSidePanelsUpperEdgeAndSkipsTheTopPanel()
        {
            Demo();
            var output = Host.Run("TNAuto", "示例侧板 示例顶板", "", string.Join(" ", Frames()), "", "");
            // The top panel lies parallel to the up direction, so TNAuto skips it with this
            // message and cuts only the side panel.
            Assert.Contains("：该板平行于向上方向，请使用框选开孔或曲线定位模式。", output);
            Assert.Contains("完成：1 张板，6 处板面缺口，半径 R5 mm；跳过 1 张。", output);
            Assert.Equal(8000 - Notches6, Host.Area("示例侧板"), 1);
            Assert.Equal(24000, Host.Area("示例顶板"), 6);
        }

        [Fact]
        public void ASlabLosesAHalfCylinderAtEachNotchAndAnotherDkAddsNone()
        {
            // A 200 × 2 × 40 box of 16000 mm³ whose y = 0 face carries the picked edge.
            Host.Run("Box", "0,-2,60", "200,0,100", "slab");
            Frame("a", 25, 0); Frame("b", 55, 0);
            Assert.Contains("完成：1 张板，2 处板面缺口", Host.Run("DK", "slab a b", "", "slab@100,0,100", "", ""));
            var slab = (Brep)Host.Named("slab").Geometry;
            Assert.True(slab.IsSolid);
            // Each notch goes right through the 2 mm thickness, removing a half cylinder of 12.5π
            // × 2 = 25π mm³; two give 50π.
            Assert.Equal(16000 - 50 * Math.PI, VolumeMassProperties.Compute(slab).Volume, 1);
            // Re-picking the notched edge finds both notches already there, so nothing new is cut.
            Assert.Contains("没有可生成的缺口", Host.Run("DK", "slab a b", "", "slab@25,0,95 slab@40,0,100", "", ""));
        }

        [Fact]
        public void CommitSkipsALockedPanelAndStillCutsTheOthers()
        {
            Demo();
            // Locking the side panel makes the commit step skip it while the top panel is still
            // cut and counted.
            Host.Doc.Objects.Lock(Host.Named("示例侧板").Id, true);
            var output = Host.Run("DK", "all", "", "示例侧板@100,0,100 示例顶板@100,0,100", "", "");
            Assert.Contains("源对象不可编辑，跳过", output);
            Assert.Contains("完成：1 张板，6 处板面缺口，半径 R5 mm；跳过 1 张。", output);
            Assert.Equal(8000, Host.Area("示例侧板"), 6);
            Assert.Equal(24000 - Notches6, Host.Area("示例顶板"), 1);
        }

        [Fact]
        public void CirclesWritesACircleThatTwoPlansShareOnce()
        {
            SrfPt("left", "0,0,60", "100,0,60", "100,0,100", "0,0,100");
            SrfPt("right", "100,0,60", "200,0,60", "200,0,100", "100,0,100");
            // The frame sits on the seam at x = 100 where both panels end, so each panel's plan
            // holds a circle at the same spot and only one is written.
            Frame("seam", 100, 0);
            Assert.Contains("已生成 1 个定位圆", Host.Run("DK", "left right seam", "", "left@50,0,100 right@150,0,100", "", "Circles"));
        }
    }
}
