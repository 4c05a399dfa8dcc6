/*
 * Defines the drawing objects of a survey-plan canvas and draws them, together with the editing
 * overlays, in the canvas Paint handler. Every placeable object implements ILayerObject, which
 * gives it a group number, fill settings and a deep Clone used by copy and undo. Objects that can
 * be rotated use logical coordinates and keep an angle in degrees; hit tests turn a point into the
 * object's local frame before testing it against the object's extent. Canvas_Paint sets a
 * pan-then-zoom transform once, so every overlay after it is drawn in logical units. In SelectEdit
 * mode, ProcessCmdKey takes over the arrow, Delete, paging and copy/paste keys, moving or resizing
 * the selection in metre steps and recording an undo snapshot after each change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace かんたん地積測量図ver1_08
{
    public partial class MainForms : Form
    {
        // コントロールのダブルバッファリングを有効にしチラつきを防ぐパネル
        public class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                // DoubleBuffered is protected on Control, so only a subclass can set it; painting
                // then goes to an off-screen buffer first, which removes flicker during repeated
                // Invalidate calls while dragging.
                this.DoubleBuffered = true;
            }
        }
        #region データモデル定義 (クラス/列挙型)
        
        // ★ 頂点演算用の高精度座標クラス
        public class PointD 
        { 
            /// <summary>
            /// Logical canvas coordinates in double precision, with Y growing downward as on
            /// screen.
            /// </summary>
            public double X { get; set; }
            public double Y { get; set; }
            /// <summary>
            /// -1 means the point belongs to no group; other values link it to objects that share
            /// the same GroupId.
            /// </summary>
            public int GroupId { get; set; } = -1; 
            public PointD(double x, double y) { X = x; Y = y; } 
            /// <summary>
            /// Copies GroupId as well, so a cloned vertex stays in its group.
            /// </summary>
            public PointD Clone() => new PointD(X, Y) { GroupId = this.GroupId }; 
        }

        // --- 各オブジェクトのクラス定義 ---

        // 境界マーク
        public class CustomBoundaryMark : ILayerObject
        {
            /// <summary>
            /// Centre of the mark in logical units.
            /// </summary>
            public PointD Pos { get; set; }
            public Color Color { get; set; } = Color.Red;
            public double Size { get; set; } = 3.5;
            public int GroupId { get; set; } = -1;
            public Color FillColor { get; set; } = Color.Transparent;
            public FillType FillPattern { get; set; } = FillType.None;
            public float FillOpacity { get; set; } = 0.5f;

            public CustomBoundaryMark(PointD p) { Pos = p; }
            /// <summary>
            /// Clones Pos as well, so moving the copy's mark does not move the original's point
            /// object.
            /// </summary>
            public ILayerObject Clone() => new CustomBoundaryMark(Pos.Clone()) { Color = this.Color, Size = this.Size, GroupId = this.GroupId, FillColor = this.FillColor, FillPattern = this.FillPattern, FillOpacity = this.FillOpacity };
        }

        // 勾配線
        public class CustomSlope : ILayerObject
        {
            public PointD Start { get; set; }
            public PointD End { get; set; }
            public Color LineColor { get; set; } = Color.Black;
            public int Thickness { get; set; } = 1;
            public int GroupId { get; set; } = -1;
            /// <summary>
            /// Factor applied to the drawn slope symbol; 1.0 leaves its size unchanged.
            /// </summary>
            public double SymbolScale { get; set; } = 1.0; 
            public Color FillColor { get; set; } = Color.Transparent;
            public FillType FillPattern { get; set; } = FillType.None;
            public float FillOpacity { get; set; } = 0.5f;

            public CustomSlope(PointD s, PointD e) { Start = s; End = e; }
            /// <summary>
            /// Both endpoints are cloned, so the copy owns its own PointD objects.
            /// </summary>
            public ILayerObject Clone() => new CustomSlope(Start.Clone(), End.Clone()) { LineColor = this.LineColor, Thickness = this.Thickness, SymbolScale = this.SymbolScale, GroupId = this.GroupId, FillColor = this.FillColor, FillPattern = this.FillPattern, FillOpacity = this.FillOpacity };
        }

        // ★ 汎用線分オブジェクト
        public class CustomLine : ILayerObject
        {
            public PointD Start { get; set; }
            public PointD End { get; set; }
            public LineType Style { get; set; } = LineType.Solid;
            public Color LineColor { get; set; } = Color.Black;
            public int Thickness { get; set; } = 2;
            public int GroupId { get; set; } = -1;
            /// <summary>
            /// Marks lines that belong to a three-side area-calculation figure, as opposed to plain
            /// drawn lines.
            /// </summary>
            public bool IsSanshaBoundary { get; set; } = false;
            public Color FillColor { get; set; } = Color.Transparent;
            public FillType FillPattern { get; set; } = FillType.None;
            public float FillOpacity { get; set; } = 0.5f;

            public CustomLine(PointD s, PointD e, LineType style = LineType.Solid, Color color = default(Color), int thickness = 2)
            {
                // default(Color) is Color.Empty, not black, so the default argument is turned into
                // Color.Black here; a caller that passes Color.Empty also gets black.
                Start = s; End = e; Style = style; LineColor = (color == default(Color)) ? Color.Black : color; Thickness = thickness;
            }
            /// <summary>
            /// Style, colour and thickness go through the constructor; the remaining fields are
            /// copied by the initializer.
            /// </summary>
            public ILayerObject Clone() => new CustomLine(Start.Clone(), End.Clone(), this.Style, this.LineColor, this.Thickness) { GroupId = this.GroupId, IsSanshaBoundary = this.IsSanshaBoundary, FillColor = this.FillColor, FillPattern = this.FillPattern, FillOpacity = this.FillOpacity };
        }

        // ★ 円・楕円オブジェクト
        public class CustomEllipse : ILayerObject
        {
            /// <summary>
            /// Centre of the ellipse, the pivot for Angle and the origin of the local frame used by
            /// the methods below.
            /// </summary>
            public PointD Pos { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            /// <summary>
            /// Rotation in degrees; positive values turn clockwise on screen because Y points down.
            /// </summary>
            public float Angle { get; set; } = 0f; 
            public Color LineColor { get; set; } = Color.Black;
            public int Thickness { get; set; } = 2;
            public LineType Style { get; set; } = LineType.Solid;
            public int GroupId { get; set; } = -1;
            public Color FillColor { get; set; } = Color.Transparent;
            public FillType FillPattern { get; set; } = FillType.None;
            public float FillOpacity { get; set; } = 0.5f;

            public CustomEllipse(PointD p, double w, double h) { Pos = p; Width = w; Height = h; }
            public ILayerObject Clone() => new CustomEllipse(Pos.Clone(), Width, Height) { Angle = this.Angle, LineColor = this.LineColor, Thickness = this.Thickness, Style = this.Style, GroupId = this.GroupId, FillColor = this.FillColor, FillPattern = this.FillPattern, FillOpacity = this.FillOpacity };
            
            /// <summary>
            /// Takes the local point (0, -Height/2 - 30), 30 units beyond the top edge, and rotates
            /// it by Angle about Pos. With Height 40 and Angle 0 the handle is at (Pos.X, Pos.Y -
            /// 50); at Angle 90 it moves to (Pos.X + 50, Pos.Y).
            /// </summary>
            public PointD GetRotateHandlePoint()
            {
                double rad = Angle * Math.PI / 180.0;
                return new PointD(Pos.X - (-Height / 2.0 - 30) * Math.Sin(rad), Pos.Y + (-Height / 2.0 - 30) * Math.Cos(rad));
            }
            /// <summary>
            /// Rotates a local offset from the centre by Angle and adds Pos. For example, localX =
            /// Width/2 and localY = Height/2 gives the rotated bottom-right corner of the bounding
            /// box.
            /// </summary>
            public PointD GetCornerPoint(double localX, double localY)
            {
                double rad = Angle * Math.PI / 180.0;
                return new PointD(Pos.X + localX * Math.Cos(rad) - localY * Math.Sin(rad), Pos.Y + localX * Math.Sin(rad) + localY * Math.Cos(rad));
            }
            /// <summary>
            /// Rotates the point by -Angle into the ellipse's own axes, then applies the ellipse
            /// equation x²/a² + y²/b² ≤ 1 with a = Width/2 and b = Height/2.
            /// </summary>
            public bool ContainsPoint(PointD pt)
            {
                double rad = -Angle * Math.PI / 180.0;
                double rotatedX = (pt.X - Pos.X) * Math.Cos(rad) - (pt.Y - Pos.Y) * Math.Sin(rad);
                double rotatedY = (pt.X - Pos.X) * Math.Sin(rad) + (pt.Y - Pos.Y) * Math.Cos(rad);
                
                // Zero or negative sizes are rejected before the divisions below, which would
                // otherwise divide by zero.
                if (Width <= 0 || Height <= 0) return false;
                // Example: Width 100, Height 50, local offset (40, 10) gives 1600/2500 + 100/625 =
                // 0.64 + 0.16 = 0.8, so the point is inside.
                double normX = (rotatedX * rotatedX) / ((Width / 2.0) * (Width / 2.0));
                double normY = (rotatedY * rotatedY) / ((Height / 2.0) * (Height / 2.0));
                return (normX + normY) <= 1.0;
            }
        }

        // 文字オブジェクト
        public class CustomText : ILayerObject
        {
            public PointD Pos { get; set; }
            public string Text { get; set; }
            public Color TextColor { get; set; } = Color.Black;
            /// <summary>
            /// -1 means no per-object size is set for this text.
            /// </summary>
            public float LocalFontSize { get; set; } = -1f;
            public bool IsBold { get; set; } = false;
            public float Angle { get; set; } = 0f;
            public int GroupId { get; set; } = -1;

            // 寸法線状の面積注記テキストをラインごと一体移動させるためのリンク情報
            public bool IsSanshaDimension { get; set; } = false;
            /// <summary>
            /// Reference to the dimension line this text follows; Clone copies only the reference,
            /// so a copy stays linked to the same CustomLine object.
            /// </summary>
            public CustomLine ParentLine { get; set; } = null; 

            public Color FillColor { get; set; } = Color.Transparent;
            public FillType FillPattern { get; set; } = FillType.None;
            public float FillOpacity { get; set; } = 0.5f;

            /// <summary>
            /// Hit-test box size in logical units, centred on Pos; it is kept apart from the
            /// rendered text size.
            /// </summary>
            public double HitWidth { get; set; } = 40; 
            public double HitHeight { get; set; } = 20;  

            public CustomText(PointD p, string t, Color c, float size = -1f, bool isBold = false) { Pos = p; Text = t; TextColor = c; LocalFontSize = size; IsBold = isBold; }
            /// <summary>
            /// ParentLine is copied by reference, while Pos is cloned.
            /// </summary>
            public ILayerObject Clone() => new CustomText(Pos.Clone(), Text, TextColor, LocalFontSize, IsBold) { 
                Angle = this.Angle, GroupId = this.GroupId, 
                IsSanshaDimension = this.IsSanshaDimension, ParentLine = this.ParentLine, 
                FillColor = this.FillColor, FillPattern = this.FillPattern, FillOpacity = this.FillOpacity, HitWidth = this.HitWidth, HitHeight = this.HitHeight 
            };
            
            /// <summary>
            /// Rotates the fixed local offset (40, -20) by Angle about Pos. At Angle 0 the handle
            /// sits at (Pos.X + 40, Pos.Y - 20), whatever HitWidth and HitHeight are.
            /// </summary>
            public PointD GetHandlePoint()
            {
                double rad = Angle * Math.PI / 180.0;
                return new PointD(Pos.X + 40.0 * Math.Cos(rad) - (-20.0) * Math.Sin(rad), Pos.Y + 40.0 * Math.Sin(rad) + (-20.0) * Math.Cos(rad));
            }
            /// <summary>
            /// Rotates the point by -Angle into the text's frame, then tests it against the
            /// HitWidth by HitHeight box grown by padding on each side. With the defaults 40×20 and
            /// padding 5, a hit needs |x| ≤ 25 and |y| ≤ 15.
            /// </summary>
            public bool ContainsPoint(PointD pt, double padding = 5)
            {
                double rad = -Angle * Math.PI / 180.0;
                double rotatedX = (pt.X - Pos.X) * Math.Cos(rad) - (pt.Y - Pos.Y) * Math.Sin(rad);
                double rotatedY = (pt.X - Pos.X) * Math.Sin(rad) + (pt.Y - Pos.Y) * Math.Cos(rad);
                return (Math.Abs(rotatedX) <= (HitWidth / 2.0) + padding && Math.Abs(rotatedY) <= (HitHeight / 2.0) + padding);
            }
        }

        // 面積表用 三斜求積法の三角形データ構造
        public class SanshaTriangleData
        {
            /// <summary>
            /// Label of the triangle as shown in the area table.
            /// </summary>
            public string Name { get; set; }
            public double BaseLen { get; set; }
            public double HeightLen { get; set; }
            /// <summary>
            /// Stored on its own instead of being computed from BaseLen and HeightLen here.
            /// </summary>
            public double Area { get; set; }
        }

        // 画像オブジェクト
        public class CustomImage : ILayerObject
        {
            public PointD Pos { get; set; }
            /// <summary>
            /// Loaded bitmap; Clone shares this same Image instance, and ImgPath records where it
            /// came from.
            /// </summary>
            public Image Img { get; set; }
            public string ImgPath { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public float Angle { get; set; } = 0f;
            /// <summary>
            /// Drawing opacity of the image itself, 1.0 being fully opaque, kept apart from
            /// FillOpacity.
            /// </summary>
            public float Opacity { get; set; } = 1.0f; 
            public int GroupId { get; set; } = -1;
            public Color FillColor { get; set; } = Color.Transparent;
            public FillType FillPattern { get; set; } = FillType.None;
            public float FillOpacity { get; set; } = 0.5f;

            public CustomImage(PointD p, Image img, string path, double w, double h, float angle = 0f, float opacity = 1f) { Pos = p; Img = img; ImgPath = path; Width = w; Height = h; Angle = angle; Opacity = opacity; }
            /// <summary>
            /// Only Pos is deep-copied; the Image object is shared between the original and the
            /// copy.
            /// </summary>
            public ILayerObject Clone() => new CustomImage(Pos.Clone(), Img, ImgPath, Width, Height, Angle, Opacity) { GroupId = this.GroupId, FillColor = this.FillColor, FillPattern = this.FillPattern, FillOpacity = this.FillOpacity }; 
            
            /// <summary>
            /// Same rule as the ellipse: a point 30 units beyond the rotated top edge, so it moves
            /// with Height and Angle.
            /// </summary>
            public PointD GetRotateHandlePoint()
            {
                double rad = Angle * Math.PI / 180.0;
                return new PointD(Pos.X - (-Height / 2.0 - 30) * Math.Sin(rad), Pos.Y + (-Height / 2.0 - 30) * Math.Cos(rad));
            }
            /// <summary>
            /// Rotates a local offset by Angle about the centre Pos; the resize handles at the
            /// corners are placed this way.
            /// </summary>
            public PointD GetCornerPoint(double localX, double localY)
            {
                double rad = Angle * Math.PI / 180.0;
                return new PointD(Pos.X + localX * Math.Cos(rad) - localY * Math.Sin(rad), Pos.Y + localX * Math.Sin(rad) + localY * Math.Cos(rad));
            }
            /// <summary>
            /// Inverse-rotates the point, then tests it against the axis-aligned half-extents
            /// Width/2 and Height/2; a point exactly on an edge counts as inside.
            /// </summary>
            public bool ContainsPoint(PointD pt)
            {
                double rad = -Angle * Math.PI / 180.0;
                double rotatedX = (pt.X - Pos.X) * Math.Cos(rad) - (pt.Y - Pos.Y) * Math.Sin(rad);
                double rotatedY = (pt.X - Pos.X) * Math.Sin(rad) + (pt.Y - Pos.Y) * Math.Cos(rad);
                return (Math.Abs(rotatedX) <= Width / 2.0 && Math.Abs(rotatedY) <= Height / 2.0);
            }
        }

        // 面積表オブジェクト
        public class SanshaTableObject : ILayerObject
        {
            public PointD Pos { get; set; }
            /// <summary>
            /// Default table width in logical units.
            /// </summary>
            public double Width { get; set; } = 280;
            /// <summary>
            /// 0 until a height is assigned; at 0 the hit test below only matches points exactly on
            /// Pos.Y.
            /// </summary>
            public double Height { get; set; } = 0; 
            /// <summary>
            /// Each entry is one table row of cell strings.
            /// </summary>
            public List<string[]> Rows { get; set; } = new List<string[]>();
            public string TotalAreaText { get; set; } = "0.00";
            public int GroupId { get; set; } = -1;
            public Color FillColor { get; set; } = Color.Transparent;
            public FillType FillPattern { get; set; } = FillType.None;
            public float FillOpacity { get; set; } = 0.5f;

            public SanshaTableObject(PointD pos) { Pos = pos; }
            public ILayerObject Clone()
            {
                // Scalar settings are copied through the initializer; Rows is filled below,
                // because the constructor starts with an empty list.
                var clone = new SanshaTableObject(Pos.Clone()) { Width = this.Width, Height = this.Height, TotalAreaText = this.TotalAreaText, GroupId = this.GroupId, FillColor = this.FillColor, FillPattern = this.FillPattern, FillOpacity = this.FillOpacity };
                // Each row array is cloned, so editing a cell in the copy leaves the original
                // table unchanged.
                foreach (var row in Rows) clone.Rows.Add((string[])row.Clone());
                return clone;
            }
            /// <summary>
            /// Unlike the centred objects, Pos is the table's top-left corner and the box grows
            /// right and down, with no rotation and inclusive edges.
            /// </summary>
            public bool ContainsPoint(PointD pt) { return (pt.X >= Pos.X && pt.X <= Pos.X + Width && pt.Y >= Pos.Y && pt.Y <= Pos.Y + Height); }
        }

        // ★ 描画レイヤー・グループ管理インターフェース
        public interface ILayerObject { int GroupId { get; set; } Color FillColor { get; set; } FillType FillPattern { get; set; } float FillOpacity { get; set; } ILayerObject Clone(); }

        // ---------------------------------------------------------
        // 操作用列挙型定義
        // ---------------------------------------------------------
        
        /// <summary>描画モード列挙型</summary>
        private enum EditMode { Sansha, AddLine, Rectangle, Ellipse, AddText, AddImage, AddBoundaryMark, AddSlope, SelectEdit, Delete, Pan, Polygon }
        
        /// <summary>UIベースの線種・矢印指定列挙型</summary>
        public enum LineType { Solid, Dash, FineDash, Arrow, Dimension }

        /// <summary>領域ハッチング・塗りつぶしパターン定義</summary>
        public enum FillType { None, Solid, HatchForwardDiagonal, HatchCross, HatchVertical, HatchHorizontal, HatchDiagonalCross, Dot }

        /// <summary>
        /// Whole-canvas state captured for undo: the object list, the pending three-side points and
        /// triangle rows, plus both counters, so that new groups and numbers continue correctly
        /// after a restore.
        /// </summary>
        private class UndoSnapshot
        {
            public List<ILayerObject> CanvasObjects { get; set; }
            public List<PointD> CurrentPoints { get; set; }
            public List<SanshaTriangleData> TriangleHistory { get; set; }
            public int GroupCounter { get; set; }
            public int SanshaNoCounter { get; set; }
            public bool ShowLayoutFrame { get; set; }
        }

        // 多角形の頂点列と塗りつぶし元線分
        private class PolyInfo
        {
            /// <summary>
            /// Vertices of the polygon as drawn.
            /// </summary>
            public PointF[] Points;
            /// <summary>
            /// Line whose fill settings are used to fill this polygon.
            /// </summary>
            public CustomLine FillLine;
        }

        #endregion

        /// <summary>
        /// Handles the canvas Paint event: draws every object, then draws overlays on top for the
        /// mode in use.
        /// </summary>
        private void Canvas_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Translate and then scale, with the default prepend order, maps logical point p to
            // screen p × zoomFactor + panOffset. With zoom 2 and pan (100, 50), the logical point
            // (10, 10) lands at (120, 70).
            g.TranslateTransform(panOffset.X, panOffset.Y);
            g.ScaleTransform(zoomFactor, zoomFactor);
            // Draws every stored object under the current transform; all overlays below therefore
            // sit on top of the drawing.
            DrawAllCanvasObjects(g, false, -1);
            
            // 選択頂点のハイライト
            if (currentMode == EditMode.SelectEdit && selectedVertex != null && selectedVertexLines.Count > 0)
            {
                // The highlight is placed at the first linked line's endpoint, not at
                // selectedVertex itself; selectedVertexIsStart[0] tells whether that is the line's
                // Start or End.
                float vx = (float)(selectedVertexIsStart[0] ? selectedVertexLines[0].Start.X : selectedVertexLines[0].End.X);
                float vy = (float)(selectedVertexIsStart[0] ? selectedVertexLines[0].Start.Y : selectedVertexLines[0].End.Y);
                // The 10-unit square is in logical units, so it grows and shrinks with the zoom.
                g.FillRectangle(Brushes.Yellow, vx - 5, vy - 5, 10, 10);
                g.DrawRectangle(Pens.Red, vx - 5, vy - 5, 10, 10);
            }

            // 新規ドラッグ中プレビュー描画
            if (isDraggingNewElement && dragStartLogicalPt != null && dragCurrentLogicalPt != null)
            {
                // The same dotted gray pen draws the preview in every drag mode and is disposed
                // once the preview is done.
                using (Pen p = new Pen(Color.Gray, 1.5f) { DashStyle = DashStyle.Dot })
                {
                    if (currentMode == EditMode.AddLine || currentMode == EditMode.AddSlope)
                    {
                        g.DrawLine(p, (float)dragStartLogicalPt.X, (float)dragStartLogicalPt.Y, (float)dragCurrentLogicalPt.X, (float)dragCurrentLogicalPt.Y);
                    }
                    else if (currentMode == EditMode.Rectangle)
                    {
                        // Min and Abs make the rectangle right whichever way the drag goes, since
                        // DrawRectangle needs a positive width and height.
                        float px = (float)Math.Min(dragStartLogicalPt.X, dragCurrentLogicalPt.X);
                        float py = (float)Math.Min(dragStartLogicalPt.Y, dragCurrentLogicalPt.Y);
                        float pw = (float)Math.Abs(dragStartLogicalPt.X - dragCurrentLogicalPt.X);
                        float ph = (float)Math.Abs(dragStartLogicalPt.Y - dragCurrentLogicalPt.Y);
                        g.DrawRectangle(p, px, py, pw, ph);
                    }
                    else if (currentMode == EditMode.Ellipse)
                    {
                        float px = (float)Math.Min(dragStartLogicalPt.X, dragCurrentLogicalPt.X);
                        float py = (float)Math.Min(dragStartLogicalPt.Y, dragCurrentLogicalPt.Y);
                        float pw = (float)Math.Abs(dragStartLogicalPt.X - dragCurrentLogicalPt.X);
                        float ph = (float)Math.Abs(dragStartLogicalPt.Y - dragCurrentLogicalPt.Y);
                        // Shift forces a circle whose side is the larger drag distance, anchored
                        // at the drag start and extended toward the cursor. Example: start (100,
                        // 100), cursor (60, 130) gives side 40, so px = 60 and py = 100.
                        if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                        {
                            float maxDim = Math.Max(pw, ph); pw = maxDim; ph = maxDim;
                            px = (float)(dragStartLogicalPt.X < dragCurrentLogicalPt.X ? dragStartLogicalPt.X : dragStartLogicalPt.X - pw);
                            py = (float)(dragStartLogicalPt.Y < dragCurrentLogicalPt.Y ? dragStartLogicalPt.Y : dragStartLogicalPt.Y - ph);
                        }
                        g.DrawEllipse(p, px, py, pw, ph);
                    }
                }
            }

            // 三斜モードの入力点描画
            if (currentMode == EditMode.Sansha && currentPoints.Count > 0)
            {
                // Three-side points picked so far are drawn as red dots with a white outline.
                foreach (var cp in currentPoints)
                {
                    g.FillEllipse(Brushes.Red, (float)cp.X - 4, (float)cp.Y - 4, 8, 8);
                    g.DrawEllipse(Pens.White, (float)cp.X - 4, (float)cp.Y - 4, 8, 8);
                }
            }

            // 多角形入力プロンプト描画
            if (currentMode == EditMode.Polygon && polyPoints.Count > 0)
            {
                foreach (var pp in polyPoints)
                {
                    g.FillEllipse(Brushes.Green, (float)pp.X - 4, (float)pp.Y - 4, 8, 8);
                }
                // Joins each pair of consecutive clicked vertices; the polygon is not closed while
                // it is still being entered.
                for (int i = 0; i < polyPoints.Count - 1; i++)
                {
                    g.DrawLine(Pens.Green, (float)polyPoints[i].X, (float)polyPoints[i].Y, (float)polyPoints[i + 1].X, (float)polyPoints[i + 1].Y);
                }
                // マウス追従ゴム線
                if (isDrawingLineRealtime && lineCurrentPoint != null)
                {
                    // Rubber-band segment from the last clicked vertex to the live cursor
                    // position.
                    g.DrawLine(Pens.Green, (float)polyPoints[polyPoints.Count - 1].X, (float)polyPoints[polyPoints.Count - 1].Y, (float)lineCurrentPoint.X, (float)lineCurrentPoint.Y);
                }
            }

            // グループ登録部材の結合選択
            if (currentMode == EditMode.SelectEdit && selectedObject != null)
            {
                // The group box is drawn only for objects that belong to a group; an ungrouped
                // object returns -1.
                int groupId = GetGroupIdOfObject(selectedObject);
                if (groupId != -1)
                {
                    RectangleF gb = GetGroupBoundingBox(groupId);
                    if (gb != RectangleF.Empty)
                    {
                        using (Pen ps = new Pen(Color.Red, 1.0f) { DashStyle = DashStyle.Dash })
                        {
                            // Grows the group bounds by 4 units on every side, so the dashed frame
                            // does not cover the objects' own outlines.
                            g.DrawRectangle(ps, gb.X - 4, gb.Y - 4, gb.Width + 8, gb.Height + 8);
                        }
                    }
                }
            }

            // 矩形一括選択ボックス
            if (isSelectingBox)
            {
                // selectionBox holds screen pixels, so both corners go through ScreenToLogical
                // before being drawn under the transformed Graphics; Min and Abs handle drags in
                // any direction.
                float sx = (float)Math.Min(ScreenToLogical(new Point(selectionBox.Left, selectionBox.Top)).X, ScreenToLogical(new Point(selectionBox.Right, selectionBox.Bottom)).X);
                float sy = (float)Math.Min(ScreenToLogical(new Point(selectionBox.Left, selectionBox.Top)).Y, ScreenToLogical(new Point(selectionBox.Right, selectionBox.Bottom)).Y);
                float sw = (float)Math.Abs(ScreenToLogical(new Point(selectionBox.Right, selectionBox.Bottom)).X - ScreenToLogical(new Point(selectionBox.Left, selectionBox.Top)).X);
                float sh = (float)Math.Abs(ScreenToLogical(new Point(selectionBox.Right, selectionBox.Bottom)).Y - ScreenToLogical(new Point(selectionBox.Left, selectionBox.Top)).Y);
                // A translucent blue fill with alpha 40, then a dashed outline of the same box.
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(40, Color.DeepSkyBlue))) g.FillRectangle(sb, sx, sy, sw, sh);
                using (Pen ps = new Pen(Color.DeepSkyBlue, 1.0f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(ps, sx, sy, sw, sh);
            }
        }

        /// <summary>
        /// Handles keys only in SelectEdit mode; returning true consumes the key, so arrow keys do
        /// not move focus between controls. Every other case goes to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (currentMode == EditMode.SelectEdit)
            {
                // 修飾子（Shift/Ctrl）を除いたベースキーのみを取得して厳密に判定します
                Keys baseKey = keyData & Keys.KeyCode;

                // 1. 頂点ドラッグ選択中のキーボード微動
                if (selectedVertex != null)
                {
                    if (baseKey == Keys.Up || baseKey == Keys.Down || baseKey == Keys.Left || baseKey == Keys.Right)
                    {
                        // Shift同時押しで大きく移動（0.1m）
                        double stepMeters = (keyData & Keys.Shift) == Keys.Shift ? 0.10 : 0.01;
                        // Turns the metre step into logical units by multiplying by scale; with
                        // scale 100, one press moves 1 unit, or 10 with Shift.
                        double stepLogical = stepMeters * scale;
                        double dx = 0, dy = 0;
                        
                        // Up gives a negative dy, because logical Y grows downward.
                        if (baseKey == Keys.Left) dx = -stepLogical;
                        else if (baseKey == Keys.Right) dx = stepLogical;
                        else if (baseKey == Keys.Up) dy = -stepLogical;
                        else if (baseKey == Keys.Down) dy = stepLogical;

                        // 物理頂点を移動
                        selectedVertex.X += dx;
                        // The linked lines may hold their own PointD endpoints, so each one is
                        // updated in the loop below instead of relying on shared references.
                        selectedVertex.Y += dy;

                        // 紐づいた関連線分の端点同期
                        for (int i = 0; i < selectedVertexLines.Count; i++)
                        {
                            // selectedVertexIsStart is indexed in step with selectedVertexLines
                            // and says which end of each line touches the vertex.
                            if (selectedVertexIsStart[i])
                            {
                                selectedVertexLines[i].Start.X = selectedVertex.X;
                                selectedVertexLines[i].Start.Y = selectedVertex.Y;
                            }
                            else
                            {
                                selectedVertexLines[i].End.X = selectedVertex.X;
                                selectedVertexLines[i].End.Y = selectedVertex.Y;
                            }
                        }
                        // After the geometry changes, the group's dimension labels and then its
                        // area are recalculated, then undo is recorded and the canvas repainted.
                        UpdatePolygonDimensions(selectedVertexGroupId);
                        UpdatePolygonArea(selectedVertexGroupId);
                        SaveStateForUndo(false);
                        canvas.Invalidate();
                        return true;
                    }
                }
                // 2. 単体オブジェクト選択中のキーボード位置ステップ移動制御
                else if (selectedObject != null)
                {
                    // 移動（0.01m / Shift:0.1m）
                    if (baseKey == Keys.Up || baseKey == Keys.Down || baseKey == Keys.Left || baseKey == Keys.Right)
                    {
                        // Ctrl同時押しで寸法（オブジェクトサイズ）を0.5%（Shift:5%）拡大・縮小
                        if ((keyData & Keys.Control) == Keys.Control)
                        {
                            // Ctrl+arrow resizes instead of moving: Up and Left shrink, Down and
                            // Right grow. Example: Width 200 with Ctrl+Shift+Down becomes 210.
                            // Growing and then shrinking gives 1.005 × 0.995 = 0.999975, so the
                            // original size does not come back exactly.
                            double scaleStep = (keyData & Keys.Shift) == Keys.Shift ? 0.05 : 0.005;
                            double factor = 1.0;
                            if (baseKey == Keys.Up || baseKey == Keys.Left) factor = 1.0 - scaleStep;
                            else if (baseKey == Keys.Down || baseKey == Keys.Right) factor = 1.0 + scaleStep;

                            // Only images and ellipses change size; for any other type the key is
                            // still consumed and an undo state is still saved.
                            var img = selectedObject as CustomImage;
                            if (img != null) { img.Width *= factor; img.Height *= factor; }
                            else if (selectedObject is CustomEllipse ell) { ell.Width *= factor; ell.Height *= factor; }

                            SaveStateForUndo(false);
                            canvas.Invalidate();
                            return true;
                        }

                        // Same metre-to-logical conversion as the vertex nudge above.
                        double stepMeters = (keyData & Keys.Shift) == Keys.Shift ? 0.10 : 0.01;
                        double stepLogical = stepMeters * scale;
                        double dx = 0, dy = 0;
                        
                        if (baseKey == Keys.Left) dx = -stepLogical;
                        else if (baseKey == Keys.Right) dx = stepLogical;
                        else if (baseKey == Keys.Up) dy = -stepLogical;
                        else if (baseKey == Keys.Down) dy = stepLogical;

                        int groupId = GetGroupIdOfObject(selectedObject);
                        // A grouped object moves the whole group, unless it was picked as a single
                        // member.
                        if (groupId != -1 && !isSingleSelected) 
                        {
                            ShiftGroupObjectsIncremental(groupId, dx, dy);
                        }
                        else
                        {
                            ShiftObjectIncremental(selectedObject, dx, dy);
                        }

                        SaveStateForUndo(false);
                        canvas.Invalidate();
                        return true;
                    }
                    // Delete削除
                    else if (baseKey == Keys.Delete)
                    {
                        // Delete, copy and the paging keys act only while an object is selected,
                        // and not while a vertex is selected.
                        ExecuteDeleteObject(selectedObject);
                        return true;
                    }
                    // Ctrl+C：単体コピー
                    else if (baseKey == Keys.C && (keyData & Keys.Control) == Keys.Control)
                    {
                        ExecuteCopyObject(selectedObject);
                        return true;
                    }
                    // 配置順前後移動ショートカット
                    else if (baseKey == Keys.Home) { MoveToFront(selectedObject); return true; }
                    else if (baseKey == Keys.End) { MoveToBack(selectedObject); return true; }
                    else if (baseKey == Keys.Prior) { MoveForward(selectedObject); return true; }
                    else if (baseKey == Keys.Next) { MoveBackward(selectedObject); return true; }
                }

                // 3. 選択要素がなくても Ctrl + V ペーストを有効化
                if (baseKey == Keys.V && (keyData & Keys.Control) == Keys.Control && copiedObjectsList.Count > 0)
                {
                    // Paste needs no selection, only a non-empty clipboard list.
                    ExecutePasteObject();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // 配列要素の安全な取得（範囲外・変換失敗時は既定値）
        internal static string GetArrayString(string[] arr, int i)
        {
            // An index past the end gives null instead of throwing, so short records can still be
            // read.
            return i < arr.Length ? arr[i] : null;
        }

        /// <summary>
        /// Falls back to def when the index is past the end or the text does not parse. Example:
        /// for {"3", "x"}, index 0 gives 3, while index 1 or 5 gives def.
        /// </summary>
        internal static int GetArrayInt(string[] arr, int i, int def)
        {
            int value;
            return (i < arr.Length && int.TryParse(arr[i], out value)) ? value : def;
        }

        /// <summary>
        /// Same fallback rule as GetArrayInt; parsing uses double.TryParse with the current
        /// culture.
        /// </summary>
        internal static double GetArrayDouble(string[] arr, int i, double def)
        {
            double value;
            return (i < arr.Length && double.TryParse(arr[i], out value)) ? value : def;
        }

        /// <summary>
        /// Same fallback rule, with float precision.
        /// </summary>
        internal static float GetArrayFloat(string[] arr, int i, float def)
        {
            float value;
            return (i < arr.Length && float.TryParse(arr[i], out value)) ? value : def;
        }

        /// <summary>
        /// bool.TryParse accepts "True" or "False" in any case; any other text, or an index past
        /// the end, returns def.
        /// </summary>
        internal static bool GetArrayBool(string[] arr, int i, bool def)
        {
            bool value;
            return (i < arr.Length && bool.TryParse(arr[i], out value)) ? value : def;
        }
    }
}
