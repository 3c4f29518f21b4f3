/*
 * Checks the sheet tools: DKRebuild merging pieces into one face, DKInset9 moving an edge inward,
 * the default single-sheet path of DKPieces and the built-in self test. Results are judged by face
 * count, bounding box and exact area, and by how many hidden backups the command left. Each test
 * starts from a cleared document, and one test clears again midway to reuse names.
 */
using System;
using System.Linq;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

namespace TopNotch.Tests
{
    public class SheetTests
    {
        public SheetTests() { Host.Start(); Host.Clear(); }
        static void SrfPt(string name, params string[] corners) => Host.Run("SrfPt", corners.Concat(new[] { name }).ToArray());
        static Brep Geometry(string name) => (Brep)Host.Named(name).Geometry;
        /// <summary>
        /// Counts backups only when their layer is hidden, so a visible copy would not be counted.
        /// </summary>
        static int Backups() => Host.Doc.Objects.Count(o => o.Attributes.Name?.StartsWith("原板备份") == true && !Host.Doc.Layers[o.Attributes.LayerIndex].IsVisible);

        [Fact]
        public void RebuildMergesPiecesIntoOneFaceOrFitsOneAndRefusesWhatItCannot()
        {
            SrfPt("a", "0,0,0", "100,0,0", "100,80,0", "0,80,0"); SrfPt("b", "100,0,0", "200,0,0", "200,80,0", "100,80,0");
            Assert.Contains("完成：保形合并为 1 张单面曲面", Host.Run("DKRebuild", "a b", ""));
            // Two flat 100 × 80 pieces merge into one face of 16000 mm² with a backup of each.
            Assert.Equal(1, Geometry("a").Faces.Count); Assert.Equal(16000, Host.Area("a"), 6); Assert.Equal(2, Backups());
            SrfPt("s1", "0,0,100", "100,0,100", "100,80,120", "0,80,100"); SrfPt("s2", "100,0,100", "200,0,100", "200,80,140", "100,80,120");
            double saddle = Host.Area("s1") + Host.Area("s2");
            Assert.Contains("完成：保形合并为 1 张单面曲面", Host.Run("DKRebuild", "s1 s2", ""));
            Assert.Equal(1, Geometry("s1").Faces.Count); Assert.Equal(saddle, Host.Area("s1"), 6);
            // The merged saddle keeps the raised corner of s2 as its highest point.
            Assert.Equal(new Point3d(200, 80, 140), Geometry("s1").GetBoundingBox(true).Max);
            // g2 starts at x = 101, leaving a 1 mm gap, so the pieces cannot merge and are fitted
            // instead; the fitted plane covers 201 × 80 mm².
            SrfPt("g1", "0,0,300", "100,0,300", "100,80,300", "0,80,300"); SrfPt("g2", "101,0,300", "201,0,300", "201,80,300", "101,80,300");
            Assert.Contains("完成：拟合为 1 张单面曲面", Host.Run("DKRebuild", "g1 g2", ""));
            Assert.True(Geometry("g1").Faces[0].TryGetPlane(out _, 0.1)); Assert.Equal(201 * 80, Host.Area("g1"), 3);
            Assert.Contains("所选对象已经是单张曲面。", Host.Run("DKRebuild", "g1", ""));
            SrfPt("top", "0,0,500", "100,0,500", "100,80,500", "0,80,500"); SrfPt("side", "0,80,500", "100,80,500", "100,80,550", "0,80,550");
            // Pieces at a right angle cannot become one face, and both keep their 8000 and 5000
            // mm².
            Assert.Contains("单面曲面生成失败，原对象保持不变", Host.Run("DKRebuild", "top side", ""));
            Assert.Equal(8000, Host.Area("top"), 6); Assert.Equal(5000, Host.Area("side"), 6);
        }

        [Fact]
        public void InsetMovesThePickedSideInByNineAcrossSeams()
        {
            SrfPt("panel", "0,0,0", "200,0,0", "200,100,0", "0,100,0");
            // The first answer is the inset distance: 0 is refused and the empty answer then keeps
            // the default of 9.
            var output = Host.Run("DKInset9", "0", "", "panel", "", "panel@0,50,0", "");
            Assert.Contains("The number must be greater than 0.001.", output);
            Assert.Contains("已沿 1 条所选边所在侧边的连续全长向板内缩 9 mm", output);
            var box = Geometry("panel").GetBoundingBox(true);
            Assert.Equal((9.0, 200.0, 0.0, 100.0), (Math.Round(box.Min.X, 6), Math.Round(box.Max.X, 6), Math.Round(box.Min.Y, 6), Math.Round(box.Max.Y, 6)));
            // Moving the x = 0 side in by 9 leaves 191 × 100 = 19100 mm².
            Assert.Equal(19100, Host.Area("panel"), 6);
            Host.Clear();
            SrfPt("l", "0,0,0", "100,0,0", "100,100,0", "0,100,0"); SrfPt("r", "100,0,0", "200,0,0", "200,100,0", "100,100,0");
            // The pick at x = 100 lands on the seam between l and r, which is refused.
            Assert.Contains("选择中包含非外边；请避开碎片内部拼缝。", Host.Run("DKInset9", "", "l r", "", "r@100,50,0", ""));
            // The y = 100 edge runs along both pieces, so the whole 200 mm side moves to y = 91,
            // leaving one object of 200 × 91 = 18200 mm².
            Host.Run("DKInset9", "", "l r", "", "r@150,100,0", "");
            Assert.Single(Host.Doc.Objects);
            Assert.Equal(new Point3d(200, 91, 0), Geometry("r").GetBoundingBox(true).Max);
            Assert.Equal(18200, Host.Area("r"), 6);
            // t is a trapezoid of 30000 mm² whose short 100 mm side at y = 150 is the one picked,
            // with a distance of 10.
            SrfPt("t", "0,0,300", "300,0,300", "200,150,300", "100,150,300");
            Host.Run("DKInset9", "10", "t", "", "t@150,150,300", "");
            Assert.InRange(Host.Area("t"), 28999.95, 29000.05);
        }

        [Fact]
        public void PiecesDefaultCutsOneSeamlessSheetWithItsIsocurvesOff()
        {
            string P(double x, double y) => $"{x},{y},{0.0025 * x * y}";
            for (int i = 0; i < 3; i++) SrfPt("p" + (i + 1), P(100 * i, 0), P(100 * i + 100, 0), P(100 * i + 100, 80), P(100 * i, 80));
            SrfPt("frame", "100,-20,-50", "100,120,-50", "100,120,100", "100,-20,100");
            double before = Host.Area("p1") + Host.Area("p2") + Host.Area("p3");
            Assert.Contains("已生成无拼缝的单张曲面", Host.Run("DKPieces", "p1 p2 p3", "", "frame", "", "p1@50,80,10 p2@150,80,30 p3@250,80,50", "", ""));
            var sheet = Host.Named("p1");
            Assert.Equal(1, ((Brep)sheet.Geometry).Faces.Count);
            // A wire density of −1 is what turns the isocurves off.
            Assert.Equal(-1, sheet.Attributes.WireDensity);
            // One R5 notch, about 12.5π ≈ 39.3 mm², on the saddle at x = 100.
            Assert.InRange(before - Host.Area("p1"), 38, 43);
            Assert.Equal(3, Backups());
        }

        [Fact]
        public void SelfTestPassesEveryCheck()
        {
            Result result = Result.Nothing;
            // Runs the command directly, not through Host.Run, so both its printed text and its
            // Result can be checked.
            var output = Host.Capture(() => result = HostUtils.RunCommand("TNSelfTest"));
            Assert.DoesNotContain("FAIL", output);
            // The pattern needs a pass count from 100 to 199 and no failure.
            Assert.Matches("TNSelfTest：1[0-9]{2} 通过，0 失败。", output);
            Assert.Equal(Result.Success, result);
        }
    }
}
