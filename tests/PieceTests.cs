/*
 * Exercises DKPieces and DK on doubly curved panels made of several untrimmed pieces, checking the
 * message, the face count, the area taken out and what happens to attributes and backups. Corners
 * come from P, which puts each point on the saddle z = 0.0025·x·y, so neighbouring pieces share
 * their edges exactly. Pieces lays three such pieces side by side from x = 0 to 300, adds a copy
 * of p1 lifted 1 mm that must stay untouched, and a frame plane at x = 100 on the p1–p2 seam.
 */
using System;
using System.Linq;
using Rhino.Geometry;
using Xunit;

namespace TopNotch.Tests
{
    public class PieceTests
    {
        public PieceTests() { Host.Start(); Host.Clear(); }
        /// <summary>
        /// For example P(100, 80) gives 100,80,20; lift raises the point without changing the
        /// shape.
        /// </summary>
        static string P(double x, double y, double lift = 0) => $"{x},{y},{0.0025 * x * y + lift}";
        static void SrfPt(string name, params string[] corners) => Host.Run("SrfPt", corners.Concat(new[] { name }).ToArray());
        static void Pieces()
        {
            for (int i = 0; i < 3; i++) SrfPt("p" + (i + 1), P(100 * i, 0), P(100 * i + 100, 0), P(100 * i + 100, 80), P(100 * i, 80));
            SrfPt("lifted", P(0, 0, 1), P(100, 0, 1), P(100, 80, 1), P(0, 80, 1));
            SrfPt("frame", "100,-20,-50", "100,120,-50", "100,120,100", "100,-20,100");
        }
        /// <summary>
        /// The picks lie on each piece's y = 80 edge: P(50, 80) has z = 10, P(150, 80) z = 30 and
        /// P(250, 80) z = 50.
        /// </summary>
        static string DkPieces(string choice) => Host.Run("DKPieces", "p1 p2 p3 lifted", "", "frame", "", "p1@50,80,10 p2@150,80,30 p3@250,80,50", "", choice);

        [Fact]
        public void DkCutsACurvedPanelAlongTheLocalNormals()
        {
            // Only the 200,80,40 corner is raised, so the panel twists and the picked edge runs
            // from 0,80,0 up to 200,80,40 through 100,80,20.
            SrfPt("curved", "0,0,0", "200,0,0", "200,80,40", "0,80,0");
            foreach (var x in new[] { 25, 100, 175 }) SrfPt("f" + x, $"{x},-20,-50", $"{x},120,-50", $"{x},120,100", $"{x},-20,100");
            double before = Host.Area("curved");
            Assert.Contains("完成：1 张板，3 处板面缺口", Host.Run("DK", "curved f25 f100 f175", "", "curved@100,80,20", "", ""));
            var result = (Brep)Host.Named("curved").Geometry;
            Assert.True(result.IsValid && result.Faces.Count == 1);
            // Three R5 half discs are 3 × 12.5π ≈ 117.8 mm²; the range allows for the curvature.
            Assert.InRange(before - Host.Area("curved"), 117, 119);
        }

        [Fact]
        public void KeepPiecesCutsTheTwoPiecesUnderTheNotchAndKeepsTheirAttributes()
        {
            Pieces();
            var p1 = Host.Named("p1"); p1.Attributes.SetUserString("材料", "铝板"); p1.Attributes.ObjectColor = System.Drawing.Color.Orange;
            double p3 = Host.Area("p3"), lifted = Host.Area("lifted"), before = Host.Area("p1") + Host.Area("p2");
            var output = DkPieces("KeepPieces");
            // The frame on the p1–p2 seam puts one hole across two pieces.
            Assert.Contains("预览：1 组板材，1 个孔位，影响 2 个独立板片。", output);
            Assert.Contains("完成：1 处 R5 mm 缺口；保留独立板片", output);
            var cut = Host.Named("p1");
            Assert.Equal("铝板", cut.Attributes.GetUserString("材料"));
            Assert.Equal(System.Drawing.Color.Orange.ToArgb(), cut.Attributes.ObjectColor.ToArgb());
            Assert.Equal(0, cut.Attributes.LayerIndex);
            // About 12.5π ≈ 39.3 mm² split between the two pieces.
            Assert.InRange(before - Host.Area("p1") - Host.Area("p2"), 38, 43);
            Assert.Equal(new[] { "原板备份 p1", "原板备份 p2" }, Host.Doc.Objects.Where(o => o.Attributes.Name?.StartsWith("原板备份") == true).Select(o => o.Attributes.Name).OrderBy(n => n));
            Assert.Equal(p3, Host.Area("p3"), 9);
            Assert.Equal(lifted, Host.Area("lifted"), 9);
        }

        [Fact]
        public void CirclesOnlyWritesTheCircle()
        {
            Pieces();
            Assert.Contains("已生成 1 个定位圆，板材未切割。", DkPieces("Circles"));
            // Five objects from Pieces plus the one circle.
            Assert.Equal(6, Host.Doc.Objects.Count());
        }

        [Fact]
        public void DkPiecesRefusesAClosedPieceAndIgnoresAnInnerSeam()
        {
            Pieces();
            Host.Run("Box", "400,0,0", "410,10,10", "closed");
            Assert.Contains("碎面开孔请选择无厚度的曲面板片", Host.Run("DKPieces", "closed p1", ""));
            // p1@100,40,10 lies on the p1–p2 seam (z = 0.0025 × 100 × 40 = 10), an inner edge, so
            // it is ignored and no hole remains.
            var output = Host.Run("DKPieces", "p1 p2 p3", "", "frame", "", "p1@100,40,10", "");
            Assert.Contains("已忽略内部拼缝或已有缺口边，请选择整板外沿。", output);
            Assert.Contains("没有可用孔位", output);
        }

        [Fact]
        public void AGroupThatCannotBeRebuiltBlocksOnlyTheSingleSheetPath()
        {
            // top and side meet at a right angle along y = 80, so the pair cannot become one face.
            SrfPt("top", "0,0,0", "100,0,0", "100,80,0", "0,80,0"); SrfPt("side", "0,80,0", "100,80,0", "100,80,-50", "0,80,-50");
            SrfPt("frame", "50,-20,-50", "50,120,-50", "50,120,100", "50,-20,100");
            var output = Host.Run("DKPieces", "top side", "", "frame", "", "top@50,0,0", "", "");
            Assert.Contains("该组不能保形重建单面：", output);
            Assert.Contains("本次未切割：有板材无法保形重建单面。", output);
            Assert.Equal(8000, Host.Area("top"), 6);
            // KeepPieces bypasses the rebuild and cuts the one notch straight into top, leaving
            // 8000 − 12.5π.
            Assert.Contains("保留独立板片", Host.Run("DKPieces", "top side", "", "frame", "", "top@50,0,0", "", "KeepPieces"));
            Assert.Equal(8000 - 12.5 * Math.PI, Host.Area("top"), 2);
        }

        [Fact]
        public void AutoRefusesACurvedPanel()
        {
            SrfPt("curved", "0,0,0", "200,0,0", "200,80,40", "0,80,0");
            SrfPt("frame", "25,-20,-50", "25,120,-50", "25,120,100", "25,-20,100");
            Assert.Contains("双曲板请使用框选开孔，点选实际板边定位。", Host.Run("TNAuto", "curved", "", "frame", "", ""));
        }
    }
}
