/*
 * Helpers for the drawing form: syncing the fill, line and opacity controls to a selected object,
 * converting and snapping mouse positions, hit testing, rebuilding closed polygons from loose line
 * segments, fill brushes, dimension and area labels, undo and redo snapshots, and reordering
 * objects in the stacking list. They all share the form's canvasObjects list, the sanshaHistory
 * triangle list and the scale factor that turns logical units into metres. The polygon helpers
 * feed one another: BuildAllPolygons chains a group's lines, then UpdatePolygonArea and
 * UpdatePolygonDimensions derive text from the result and refresh the total area and any area
 * table. Editing actions are expected to call SaveStateForUndo after each change, because undo
 * treats the top snapshot as the current state.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Drawing2D;

namespace かんたん地積測量図ver1_08
{
    public partial class MainForms : Form
    {
        /// <summary>
        /// Copies the object's fill, line and opacity settings into the current-style fields and
        /// the toolbar controls; isUpdatingUI is true only while those controls are being set.
        /// </summary>
        private void SafeSetUIState(ILayerObject obj)
        {
            isUpdatingUI = true;

            currentFillPattern = obj.FillPattern;
            currentFillColor = obj.FillColor;
            currentFillOpacity = obj.FillOpacity;
            
            cmbFillPattern.SelectedIndex = (int)obj.FillPattern;
            
            // Maps the fill colour to a combo index by channel pattern, not by exact value:
            // (255,255,0) gives 5, a mid grey such as (128,128,128) matches nothing and falls back
            // to index 0.
            if (obj.FillColor.R == 255 && obj.FillColor.G == 255 && obj.FillColor.B == 255) cmbFillColor.SelectedIndex = 0;
            else if (obj.FillColor.R == 0 && obj.FillColor.G == 0 && obj.FillColor.B == 0) cmbFillColor.SelectedIndex = 1;
            else if (obj.FillColor.R > 0 && obj.FillColor.G == 0 && obj.FillColor.B == 0) cmbFillColor.SelectedIndex = 2;
            else if (obj.FillColor.B > 0 && obj.FillColor.R == 0 && obj.FillColor.G == 0) cmbFillColor.SelectedIndex = 3;
            else if (obj.FillColor.G > 0 && obj.FillColor.R == 0 && obj.FillColor.B == 0) cmbFillColor.SelectedIndex = 4;
            else if (obj.FillColor.R > 0 && obj.FillColor.G > 0 && obj.FillColor.B == 0) cmbFillColor.SelectedIndex = 5;
            else cmbFillColor.SelectedIndex = 0;

            // The cast truncates before clamping to the track bar range, so an opacity of 0.555
            // shows as 55%.
            int fillOpVal = (int)(obj.FillOpacity * 100);
            if (fillOpVal < trkFillOpacity.Minimum) fillOpVal = trkFillOpacity.Minimum;
            if (fillOpVal > trkFillOpacity.Maximum) fillOpVal = trkFillOpacity.Maximum;
            trkFillOpacity.Value = fillOpVal;
            lblFillOpacityValue.Text = $"{fillOpVal}%";

            // Starts from the current line settings so a type that lacks a property keeps them; a
            // boundary mark only supplies a colour, and style and thickness stay as they were.
            Color lColor = currentLineColor;
            LineType lStyle = currentLineStyle;
            int lThick = currentLineThickness;
            bool hasLine = false;

            if (obj is CustomLine cl) { lColor = cl.LineColor; lStyle = cl.Style; lThick = cl.Thickness; hasLine = true; }
            else if (obj is CustomEllipse ce) { lColor = ce.LineColor; lStyle = ce.Style; lThick = ce.Thickness; hasLine = true; }
            else if (obj is CustomSlope cs) { lColor = cs.LineColor; lThick = cs.Thickness; hasLine = true; }
            else if (obj is CustomBoundaryMark cb) { lColor = cb.Color; hasLine = true; }
            else if (obj is CustomText ct) { lColor = ct.TextColor; hasLine = true; }

            if (hasLine) 
            { 
                currentLineColor = lColor; currentLineStyle = lStyle; currentLineThickness = lThick; 
                // Color equality also compares named-colour state, so a colour built with
                // FromArgb(255,0,0) does not equal Color.Red and selects index 0.
                if (lColor == Color.Black) cmbLineColor.SelectedIndex = 0; 
                else if (lColor == Color.Red) cmbLineColor.SelectedIndex = 1; 
                else if (lColor == Color.Blue) cmbLineColor.SelectedIndex = 2; 
                else cmbLineColor.SelectedIndex = 0;
                
                // A style outside these five leaves cmbLineStyle on its previous selection.
                if (lStyle == LineType.Solid) cmbLineStyle.SelectedIndex = 0; 
                else if (lStyle == LineType.Dash) cmbLineStyle.SelectedIndex = 1; 
                else if (lStyle == LineType.FineDash) cmbLineStyle.SelectedIndex = 2; 
                else if (lStyle == LineType.Arrow) cmbLineStyle.SelectedIndex = 3; 
                else if (lStyle == LineType.Dimension) cmbLineStyle.SelectedIndex = 4;
                
                // Thickness 1 maps to index 0; a thickness outside the list leaves the selection
                // unchanged.
                int thickIdx = lThick - 1; 
                if (thickIdx >= 0 && thickIdx < cmbThickness.Items.Count) cmbThickness.SelectedIndex = thickIdx;
            }

            // Images have their own opacity track bar, separate from the fill opacity one above.
            if (obj is CustomImage ci)
            {
                int opVal = (int)(ci.Opacity * 100); 
                if (opVal < trkOpacity.Minimum) opVal = trkOpacity.Minimum; 
                if (opVal > trkOpacity.Maximum) opVal = trkOpacity.Maximum;
                trkOpacity.Value = opVal; lblOpacityValue.Text = $"{opVal}%";
            }

            isUpdatingUI = false;
        }

        /// <summary>
        /// Returns -1 for anything that is not a layer object, the same value used for ungrouped
        /// objects.
        /// </summary>
        private int GetGroupIdOfObject(object obj) { if (obj is ILayerObject lo) return lo.GroupId; return -1; }
        /// <summary>
        /// Undoes pan and then zoom: screen (300,200) with pan (100,0) and zoom 2 gives logical
        /// (100,100).
        /// </summary>
        private PointD ScreenToLogical(Point screenPt) => new PointD((screenPt.X - panOffset.X) / zoomFactor, (screenPt.Y - panOffset.Y) / zoomFactor);
        private double CalculateDistance(PointD p1, PointD p2) { return Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2)); }

        /// <summary>
        /// Object snaps win over the grid. The grid step is scale, the logical length of one metre
        /// here: with scale 50, (73,20) rounds to (50,0), about 30.5 away, and is returned only if
        /// that is under maxDist. Returns null when nothing is close enough.
        /// </summary>
        private PointD GetSnappedPoint(PointD logicalPt, double maxDist)
        {
            PointD advancedSnap = FindAdvancedSnapPoint(logicalPt, maxDist);
            if (advancedSnap != null) return advancedSnap;

            if (chkSnapGrid.Checked)
            {
                double gridSize = scale;
                double gridX = Math.Round(logicalPt.X / gridSize) * gridSize;
                double gridY = Math.Round(logicalPt.Y / gridSize) * gridSize;
                if (CalculateDistance(logicalPt, new PointD(gridX, gridY)) < maxDist) return new PointD(gridX, gridY);
            }
            return null;
        }

        /// <summary>
        /// Fills two parallel lists, the live group members and clones of their starting state, so
        /// index i in each refers to the same object. A gId of -1 leaves both empty.
        /// </summary>
        private void SetupGroupMovement(int gId)
        {
            groupMovingObjects.Clear();
            origGroupObjects.Clear();
            if (gId == -1) return;
            foreach (var obj in canvasObjects)
            {
                if (obj.GroupId == gId) { groupMovingObjects.Add(obj); origGroupObjects.Add(obj.Clone()); }
            }
        }

        /// <summary>
        /// Greedily chains segments whose endpoints lie within 1.0 logical unit, accepting either
        /// direction. A square of four lines gives A,B,C,D,A, which closes and yields four points;
        /// fewer than three lines yields an empty list.
        /// </summary>
        private List<PolyInfo> BuildAllPolygons(List<CustomLine> lines)
        {
            List<PolyInfo> polys = new List<PolyInfo>();
            if (lines == null || lines.Count < 3) return polys;

            List<CustomLine> remaining = new List<CustomLine>(lines);

            while (remaining.Count > 0)
            {
                List<PointD> polyPts = new List<PointD>();
                var first = remaining[0];
                // The polygon takes its fill from the last chained line that has a pattern and a
                // non-transparent colour; the first line is the default and is not itself tested.
                var fillLine = first;

                polyPts.Add(first.Start);
                polyPts.Add(first.End);

                remaining.RemoveAt(0);
                PointD currPt = first.End;

                bool closed = false;

                while (remaining.Count > 0)
                {
                    bool foundNext = false;
                    for (int i = 0; i < remaining.Count; i++)
                    {
                        var next = remaining[i];
                        // The first matching segment is taken, not the closest, so at a junction
                        // of three or more lines the result depends on list order.
                        if (CalculateDistance(currPt, next.Start) < 1.0)
                        {
                            if (next.FillPattern != FillType.None && next.FillColor != Color.Transparent) fillLine = next;
                            polyPts.Add(next.End);
                            currPt = next.End;
                            remaining.RemoveAt(i);
                            foundNext = true;
                            break;
                        }
                        else if (CalculateDistance(currPt, next.End) < 1.0)
                        {
                            if (next.FillPattern != FillType.None && next.FillColor != Color.Transparent) fillLine = next;
                            polyPts.Add(next.Start);
                            currPt = next.Start;
                            remaining.RemoveAt(i);
                            foundNext = true;
                            break;
                        }
                    }
                    // A dead end abandons the chain; its lines are already removed from remaining
                    // and are not tried again in another chain.
                    if (!foundNext) break;

                    // Closure is checked after each appended point, so the chain stops as soon as
                    // it returns to its first vertex.
                    if (CalculateDistance(polyPts[0], currPt) < 1.0)
                    {
                        closed = true;
                        break;
                    }
                }

                if (closed) polyPts.RemoveAt(polyPts.Count - 1); // 始点と重なる終点は除く
                // Two lines going back and forth (A to B to A) close with only two points and are
                // dropped.
                if (closed && polyPts.Count >= 3)
                {
                    PointF[] pts = new PointF[polyPts.Count];
                    for (int j = 0; j < polyPts.Count; j++) pts[j] = new PointF((float)polyPts[j].X, (float)polyPts[j].Y);
                    polys.Add(new PolyInfo { Points = pts, FillLine = fillLine });
                }
            }
            return polys;
        }

        private Brush CreateBrush(FillType type, Color c, float opacity)
        {
            // Opacity 0.5 gives alpha 127 after truncation; values outside 0 to 1 are clamped to 0
            // or 255.
            int alphaValue = (int)(255 * opacity);
            if (alphaValue < 0) alphaValue = 0;
            if (alphaValue > 255) alphaValue = 255;

            if (type == FillType.Solid) return new SolidBrush(Color.FromArgb(alphaValue, c));
            
            // Patterns are drawn into a 12 by 12 tile on a transparent background and repeated by
            // a TextureBrush; a type with no case here, such as None, gives a fully transparent
            // tile.
            int TEX_SIZE = 12;
            Bitmap bmp = new Bitmap(TEX_SIZE, TEX_SIZE);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.None;
                using (Pen pen = new Pen(Color.FromArgb(alphaValue, c), 1.0f))
                using (Brush brush = new SolidBrush(Color.FromArgb(alphaValue, c)))
                {
                    switch (type)
                    {
                        case FillType.HatchForwardDiagonal:
                            g.DrawLine(pen, 0, TEX_SIZE, TEX_SIZE, 0);
                            // The two short corner strokes finish the diagonal where neighbouring
                            // tiles meet so the hatch looks continuous across the tile seams.
                            g.DrawLine(pen, -1, 1, 1, -1);
                            g.DrawLine(pen, TEX_SIZE - 1, TEX_SIZE + 1, TEX_SIZE + 1, TEX_SIZE - 1);
                            break;
                        case FillType.HatchCross:
                            g.DrawLine(pen, 0, TEX_SIZE / 2, TEX_SIZE, TEX_SIZE / 2);
                            g.DrawLine(pen, TEX_SIZE / 2, 0, TEX_SIZE / 2, TEX_SIZE);
                            break;
                        case FillType.HatchVertical:
                            g.DrawLine(pen, TEX_SIZE / 2, 0, TEX_SIZE / 2, TEX_SIZE);
                            break;
                        case FillType.HatchHorizontal:
                            g.DrawLine(pen, 0, TEX_SIZE / 2, TEX_SIZE, TEX_SIZE / 2);
                            break;
                        case FillType.HatchDiagonalCross:
                            g.DrawLine(pen, 0, 0, TEX_SIZE, TEX_SIZE);
                            g.DrawLine(pen, 0, TEX_SIZE, TEX_SIZE, 0);
                            break;
                        case FillType.Dot:
                            // Two 3 by 3 dots offset by half a tile produce a staggered dot grid.
                            g.FillEllipse(brush, 2, 2, 3, 3);
                            g.FillEllipse(brush, TEX_SIZE / 2 + 2, TEX_SIZE / 2 + 2, 3, 3);
                            break;
                    }
                }
            }
            // The temporary bitmap is disposed once the texture brush is built; the returned brush
            // is IDisposable and belongs to the caller.
            using (bmp) return new TextureBrush(bmp);
        }

        /// <summary>
        /// Places a length label at the segment midpoint, rotated along it and pushed 10 logical
        /// units away from center. For (0,0) to (10,0) with center (5,5), the normal (0,1) points
        /// toward the center, is flipped to (0,-1), and the text lands at (5,-10).
        /// </summary>
        private CustomText CreateDimText(PointD p1, PointD p2, string txt, int gId, PointD center)
        {
            double mx = (p1.X + p2.X) / 2.0;
            double my = (p1.Y + p2.Y) / 2.0;
            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;
            float rot = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
            
            // Folds the angle into -90 to 90 so the text never reads upside down: a segment drawn
            // right to left at 180 degrees becomes 0.
            if (rot > 90) rot -= 180;
            if (rot < -90) rot += 180;

            double nx = -dy;
            double ny = dx;
            double len = Math.Sqrt(nx * nx + ny * ny);
            // A zero-length segment keeps a zero normal, so its label sits exactly on the point.
            if (len > 0) { nx /= len; ny /= len; }

            double cvx = mx - center.X;
            double cvy = my - center.Y;
            double dot = cvx * nx + cvy * ny;
            if (dot < 0) { nx = -nx; ny = -ny; }

            double offset = 10.0;
            double tx = mx + nx * offset;
            double ty = my + ny * offset;

            return new CustomText(new PointD(tx, ty), txt, Color.Black, fontSize, false)
            { Angle = rot, GroupId = gId, IsSanshaDimension = true };
        }

        /// <summary>
        /// Union of the extents of the group's visible members. Ellipses and images are centred on
        /// Pos, a boundary mark spans Size on each side, and text counts only its anchor point.
        /// Returns RectangleF.Empty when nothing qualifies.
        /// </summary>
        private RectangleF GetGroupBoundingBox(int gId)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            bool found = false;
            foreach (var obj in canvasObjects)
            {
                if (obj.GroupId != gId || !IsObjectVisible(obj)) continue;
                if (obj is CustomLine cl) { minX = Math.Min(minX, Math.Min(cl.Start.X, cl.End.X)); maxX = Math.Max(maxX, Math.Max(cl.Start.X, cl.End.X)); minY = Math.Min(minY, Math.Min(cl.Start.Y, cl.End.Y)); maxY = Math.Max(maxY, Math.Max(cl.Start.Y, cl.End.Y)); found = true; }
                else if (obj is CustomSlope cs) { minX = Math.Min(minX, Math.Min(cs.Start.X, cs.End.X)); maxX = Math.Max(maxX, Math.Max(cs.Start.X, cs.End.X)); minY = Math.Min(minY, Math.Min(cs.Start.Y, cs.End.Y)); maxY = Math.Max(maxY, Math.Max(cs.Start.Y, cs.End.Y)); found = true; }
                else if (obj is CustomEllipse ce) { minX = Math.Min(minX, ce.Pos.X - ce.Width / 2.0); maxX = Math.Max(maxX, ce.Pos.X + ce.Width / 2.0); minY = Math.Min(minY, ce.Pos.Y - ce.Height / 2.0); maxY = Math.Max(maxY, ce.Pos.Y + ce.Height / 2.0); found = true; }
                else if (obj is CustomText ct) { minX = Math.Min(minX, ct.Pos.X); maxX = Math.Max(maxX, ct.Pos.X); minY = Math.Min(minY, ct.Pos.Y); maxY = Math.Max(maxY, ct.Pos.Y); found = true; }
                else if (obj is CustomImage ci) { minX = Math.Min(minX, ci.Pos.X - ci.Width / 2.0); maxX = Math.Max(maxX, ci.Pos.X + ci.Width / 2.0); minY = Math.Min(minY, ci.Pos.Y - ci.Height / 2.0); maxY = Math.Max(maxY, ci.Pos.Y + ci.Height / 2.0); found = true; }
                else if (obj is CustomBoundaryMark cb) { minX = Math.Min(minX, cb.Pos.X - cb.Size); maxX = Math.Max(maxX, cb.Pos.X + cb.Size); minY = Math.Min(minY, cb.Pos.Y - cb.Size); maxY = Math.Max(maxY, cb.Pos.Y + cb.Size); found = true; }
            }
            if (!found) return RectangleF.Empty;
            return new RectangleF((float)minX, (float)minY, (float)(maxX - minX), (float)(maxY - minY));
        }

        /// <summary>
        /// Walks the list from the end, so the topmost matching object wins. Lines and slopes hit
        /// within maxDist of an endpoint or of their perpendicular foot; ellipses use
        /// ContainsPoint.
        /// </summary>
        private ILayerObject FindCustomLineAt(PointD pt, double maxDist)
        {
            for (int i = canvasObjects.Count - 1; i >= 0; i--)
            {
                if (!IsObjectVisible(canvasObjects[i])) continue;
                
                if (canvasObjects[i] is CustomLine cl)
                {
                    if (CalculateDistance(pt, cl.Start) < maxDist || CalculateDistance(pt, cl.End) < maxDist) return cl;
                    double l2 = Math.Pow(cl.End.X - cl.Start.X, 2) + Math.Pow(cl.End.Y - cl.Start.Y, 2);
                    if (l2 == 0) continue;
                    // t is the projection of pt onto the segment as a fraction of its length: for
                    // (0,0) to (10,0) and pt (4,2), t is 0.4, the foot is (4,0) and the distance
                    // is 2.
                    double t = ((pt.X - cl.Start.X) * (cl.End.X - cl.Start.X) + (pt.Y - cl.Start.Y) * (cl.End.Y - cl.Start.Y)) / l2;
                    if (t >= 0 && t <= 1) { double dist = Math.Sqrt(Math.Pow(pt.X - (cl.Start.X + t * (cl.End.X - cl.Start.X)), 2) + Math.Pow(pt.Y - (cl.Start.Y + t * (cl.End.Y - cl.Start.Y)), 2)); if (dist < maxDist) return cl; }
                }
                else if (canvasObjects[i] is CustomSlope cs)
                {
                    if (CalculateDistance(pt, cs.Start) < maxDist || CalculateDistance(pt, cs.End) < maxDist) return cs;
                    double l2 = Math.Pow(cs.End.X - cs.Start.X, 2) + Math.Pow(cs.End.Y - cs.Start.Y, 2);
                    if (l2 == 0) continue;
                    double t = ((pt.X - cs.Start.X) * (cs.End.X - cs.Start.X) + (pt.Y - cs.Start.Y) * (cs.End.Y - cs.Start.Y)) / l2;
                    if (t >= 0 && t <= 1) { double dist = Math.Sqrt(Math.Pow(pt.X - (cs.Start.X + t * (cs.End.X - cs.Start.X)), 2) + Math.Pow(pt.Y - (cs.Start.Y + t * (cs.End.Y - cs.Start.Y)), 2)); if (dist < maxDist) return cs; }
                }
                else if (canvasObjects[i] is CustomEllipse ce)
                {
                    if (ce.ContainsPoint(pt)) return ce;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first candidate in list order (start, then end, then midpoint of each
        /// object), not the nearest one. Each result is a new PointD, not the object's own point.
        /// </summary>
        private PointD FindAdvancedSnapPoint(PointD mousePt, double maxDist)
        {
            foreach (var obj in canvasObjects)
            {
                if (!IsObjectVisible(obj)) continue;
                
                if (obj is CustomLine cl)
                {
                    if (CalculateDistance(mousePt, cl.Start) < maxDist) return new PointD(cl.Start.X, cl.Start.Y);
                    if (CalculateDistance(mousePt, cl.End) < maxDist) return new PointD(cl.End.X, cl.End.Y);
                    PointD mid = new PointD((cl.Start.X + cl.End.X) / 2.0, (cl.Start.Y + cl.End.Y) / 2.0);
                    if (CalculateDistance(mousePt, mid) < maxDist) return new PointD(mid.X, mid.Y);
                }
                else if (obj is CustomSlope cs)
                {
                    if (CalculateDistance(mousePt, cs.Start) < maxDist) return new PointD(cs.Start.X, cs.Start.Y);
                    if (CalculateDistance(mousePt, cs.End) < maxDist) return new PointD(cs.End.X, cs.End.Y);
                    PointD mid = new PointD((cs.Start.X + cs.End.X) / 2.0, (cs.Start.Y + cs.End.Y) / 2.0);
                    if (CalculateDistance(mousePt, mid) < maxDist) return new PointD(mid.X, mid.Y);
                }
                else if (obj is CustomBoundaryMark cb)
                {
                    if (CalculateDistance(mousePt, cb.Pos) < maxDist) return new PointD(cb.Pos.X, cb.Pos.Y);
                }
            }
            return null;
        }

        /// <summary>
        /// Stores a deep copy of the state after a change, so the top of undoStack is always the
        /// current state. Passing false keeps the redo history.
        /// </summary>
        private void SaveStateForUndo(bool clearRedo = true)
        {
            // UndoSnapshotにUI状態（showLayoutFrame等）も保存して復元させる
            UndoSnapshot snap = new UndoSnapshot { 
                CanvasObjects = new List<ILayerObject>(), 
                CurrentPoints = new List<PointD>(), 
                TriangleHistory = new List<SanshaTriangleData>(), 
                GroupCounter = groupCounter, 
                SanshaNoCounter = sanshaNoCounter,
                ShowLayoutFrame = showLayoutFrame
            };

            foreach (var pt in currentPoints) snap.CurrentPoints.Add(pt.Clone());
            foreach (var obj in canvasObjects) snap.CanvasObjects.Add(obj.Clone());
            // Triangle entries are copied field by field so later edits to sanshaHistory do not
            // reach the snapshot.
            foreach (var tri in sanshaHistory) snap.TriangleHistory.Add(new SanshaTriangleData { Name = tri.Name, BaseLen = tri.BaseLen, HeightLen = tri.HeightLen, Area = tri.Area });

            undoStack.Push(snap);
            if (clearRedo) redoStack.Clear();
            isDirty = true; 
            UpdateTitleBar();
        }

        private void BtnUndo_Click(object sender, EventArgs e)
        {
            // More than one entry is needed because the top is the current state: with [S0,S1,S2],
            // S2 moves to redo and S1 is restored while staying on the stack.
            if (undoStack.Count > 1) 
            { 
                redoStack.Push(undoStack.Pop()); 
                RestoreFromSnapshot(undoStack.Peek()); 
                isDirty = true; 
                UpdateTitleBar(); 
            }
        }

        private void BtnRedo_Click(object sender, EventArgs e)
        {
            if (redoStack.Count > 0) 
            { 
                var snap = redoStack.Pop(); 
                // Pushing the snapshot back keeps the rule that the top of undoStack is the
                // current state.
                undoStack.Push(snap); 
                RestoreFromSnapshot(snap); 
                isDirty = true; 
                UpdateTitleBar(); 
            }
        }

        private void RestoreFromSnapshot(UndoSnapshot snap)
        {
            // The objects are cloned again on restore so that editing them later cannot change
            // snapshots still held in either stack.
            currentPoints.Clear(); canvasObjects.Clear(); sanshaHistory.Clear();
            foreach (var pt in snap.CurrentPoints) currentPoints.Add(pt.Clone());
            foreach (var obj in snap.CanvasObjects) canvasObjects.Add(obj.Clone());
            foreach (var tri in snap.TriangleHistory) sanshaHistory.Add(new SanshaTriangleData { Name = tri.Name, BaseLen = tri.BaseLen, HeightLen = tri.HeightLen, Area = tri.Area });
            groupCounter = snap.GroupCounter; sanshaNoCounter = snap.SanshaNoCounter;
            
            showLayoutFrame = snap.ShowLayoutFrame;
            // The button colour shows whether the layout frame is on.
            btnLayout.BackColor = showLayoutFrame ? Color.LightSkyBlue : Color.LightGoldenrodYellow;

            RecalculateTotalArea(); canvas.Invalidate();
        }

        private void RecalculateTotalArea()
        {
            double totalArea = 0;
            foreach (var tri in sanshaHistory) totalArea += tri.Area;
            // Sums only the triangle history, not the polygon areas, rounded to two decimals.
            lblArea.Text = $"総地積: {totalArea:F2} ㎡";
        }

        private void UpdateTableIfExists()
        {
            foreach (var obj in canvasObjects)
            {
                if (obj is SanshaTableObject table)
                {
                    // Every area table on the canvas is rebuilt from sanshaHistory. The height
                    // allows 24 per row plus a header and a total row: three triangles give 24 +
                    // 72 + 24 = 120.
                    table.Rows.Clear();
                    double totalArea = 0;
                    foreach (var tri in sanshaHistory)
                    {
                        totalArea += tri.Area;
                        table.Rows.Add(new string[] { tri.Name, $"{tri.BaseLen:F2}", $"{tri.HeightLen:F2}", $"{tri.Area:F2}" });
                    }
                    table.TotalAreaText = $"{totalArea:F2}";
                    table.Height = 24 + (sanshaHistory.Count * 24) + 24; 
                }
            }
        }

        // 内部の面積だけでなく、この面を利用している表とも連動
        private void UpdatePolygonArea(int gId)
        {
            // Texts in the group that contain ㎡ count as area labels, other non-dimension texts
            // count as name labels, and dimension texts are ignored.
            List<CustomLine> lines = new List<CustomLine>(); List<CustomText> areaTexts = new List<CustomText>(); List<CustomText> labelTexts = new List<CustomText>();
            foreach (var obj in canvasObjects)
            {
                if (obj.GroupId == gId)
                {
                    if (obj is CustomLine cl) lines.Add(cl);
                    else if (obj is CustomText ct && !ct.IsSanshaDimension) { if (ct.Text.Contains("㎡")) areaTexts.Add(ct); else labelTexts.Add(ct); }
                }
            }
            if (lines.Count < 3) return;
            
            List<PolyInfo> polys = BuildAllPolygons(lines);
            if (polys == null || polys.Count == 0) return;

            foreach (var currPoly in polys)
            {
                PointF[] points = currPoly.Points;
                if (points.Length < 3) continue;
                double area = 0, cx = 0, cy = 0;
                // Shoelace sum for the area; cx and cy are a plain average of the vertices, not
                // the area centroid.
                for (int i = 0; i < points.Length; i++) { PointF p1 = points[i], p2 = points[(i + 1) % points.Length]; area += (p1.X * p2.Y) - (p2.X * p1.Y); cx += p1.X; cy += p1.Y; }
                // Dividing by scale squared gives square metres: with scale 50, 15000 logical
                // units squared becomes 6 ㎡.
                area = Math.Abs(area) / 2.0; double actualArea = area / (scale * scale); cx /= points.Length; cy /= points.Length;
                
                CustomText targetArea = null; double minD = double.MaxValue;
                // The nearest area text is chosen from the full list for each polygon, so one text
                // can be moved and rewritten for more than one polygon.
                foreach (var t in areaTexts) { double d = CalculateDistance(t.Pos, new PointD(cx, cy)); if (d < minD) { minD = d; targetArea = t; } }

                CustomText targetLabel = null; double minD2 = double.MaxValue;
                foreach (var t in labelTexts) { double d = CalculateDistance(t.Pos, new PointD(cx, cy)); if (d < minD2) { minD2 = d; targetLabel = t; } }

                if (targetArea != null)
                {
                    // 0.3025 converts square metres to tsubo: 6 ㎡ becomes 1.82 tsubo at two
                    // decimals.
                    double tsubo = actualArea * 0.3025;
                    targetArea.Text = $"{actualArea:F2} ㎡\n({tsubo:F2} 坪)";
                    targetArea.Pos = new PointD(cx, cy);
                }

                if (targetLabel != null)
                {
                    targetLabel.Pos = new PointD(cx, cy); 
                    // リストの双方向リンク更新
                    foreach (var tri in sanshaHistory)
                    {
                        // The label's text is matched to a triangle by name; the base becomes the
                        // longest edge in metres and the height is 2A over it, so a 3-4-5 triangle
                        // of area 6 gets base 5 and height 2.4.
                        if (tri.Name == targetLabel.Text)
                        {
                            double maxLen = 0;
                            for (int i = 0; i < points.Length; i++) { PointF p1 = points[i], p2 = points[(i + 1) % points.Length]; double d = CalculateDistance(new PointD(p1.X, p1.Y), new PointD(p2.X, p2.Y)) / scale; if (d > maxLen) maxLen = d; }
                            tri.BaseLen = maxLen; 
                            tri.Area = actualArea; 
                            tri.HeightLen = maxLen > 0 ? (actualArea * 2) / maxLen : 0;
                            break;
                        }
                    }
                }
            }
            // Runs once after every polygon so the total and the tables see all updated triangles.
            RecalculateTotalArea(); UpdateTableIfExists();
        }

        private void UpdatePolygonDimensions(int gId)
        {
            // Old dimension texts of the group are removed first so repeated calls do not stack
            // labels.
            canvasObjects.RemoveAll(o => o is CustomText txt && txt.GroupId == gId && txt.IsSanshaDimension);

            List<CustomLine> lines = new List<CustomLine>();
            foreach (var obj in canvasObjects)
            {
                if (obj is CustomLine cl && cl.GroupId == gId) lines.Add(cl);
            }
            if (lines.Count == 0) return;

            List<PolyInfo> polys = BuildAllPolygons(lines);
            List<PointD> centroids = new List<PointD>();
            if (polys != null)
            {
                foreach (var p in polys)
                {
                    double cx = 0, cy = 0;
                    foreach (var pt in p.Points) { cx += pt.X; cy += pt.Y; }
                    if (p.Points.Length > 0) centroids.Add(new PointD(cx / p.Points.Length, cy / p.Points.Length));
                }
            }

            // The group's average unique vertex is the fallback center for lines when no closed
            // polygon exists; lines is non-empty here, so vCount is never zero.
            double gcx = 0, gcy = 0; int vCount = 0;
            var uniqueVertices = new HashSet<PointD>();
            foreach (var l in lines) { uniqueVertices.Add(l.Start); uniqueVertices.Add(l.End); }
            foreach (var v in uniqueVertices) { gcx += v.X; gcy += v.Y; vCount++; }
            PointD gCenter = new PointD(gcx / vCount, gcy / vCount);

            foreach (var l in lines)
            {
                PointD mid = new PointD((l.Start.X + l.End.X) / 2.0, (l.Start.Y + l.End.Y) / 2.0);
                
                PointD closestC = gCenter; double minD = double.MaxValue;
                // Each line's label is pushed away from the polygon centroid nearest its midpoint,
                // which places it outside the shape it belongs to; lines not in any closed polygon
                // still get a label.
                foreach (var c in centroids)
                {
                    double d = CalculateDistance(mid, c);
                    if (d < minD) { minD = d; closestC = c; }
                }

                // Length in metres: a segment of 250 logical units at scale 50 is labelled 5.00m.
                double dist = CalculateDistance(l.Start, l.End) / scale;
                canvasObjects.Add(CreateDimText(l.Start, l.End, $"{dist:F2}m", gId, closestC));
            }
        }

        private List<ILayerObject> GetTargetObjects(object obj)
        {
            List<ILayerObject> targets = new List<ILayerObject>();
            if (obj is ILayerObject lo)
            {
                // A grouped object brings its whole group, in list order, unless single selection
                // is on; a non-layer object gives an empty list.
                if (lo.GroupId != -1 && !isSingleSelected) targets.AddRange(canvasObjects.FindAll(o => o.GroupId == lo.GroupId));
                else targets.Add(lo);
            }
            return targets;
        }

        private void MoveToFront(object selected)
        {
            if (selected == null) return;
            var targets = GetTargetObjects(selected);
            if (targets.Count == 0) return;
            // Removing and re-adding keeps the targets' relative order; the end of the list is
            // what hit testing treats as topmost.
            foreach (var t in targets) canvasObjects.Remove(t);
            canvasObjects.AddRange(targets);
            SaveStateForUndo(); canvas.Invalidate();
        }

        private void MoveToBack(object selected)
        {
            if (selected == null) return;
            var targets = GetTargetObjects(selected);
            if (targets.Count == 0) return;
            foreach (var t in targets) canvasObjects.Remove(t);
            // Inserting at index 0 places the targets below everything else, still in their own
            // relative order.
            canvasObjects.InsertRange(0, targets);
            SaveStateForUndo(); canvas.Invalidate();
        }

        private void MoveForward(object selected)
        {
            if (selected == null) return;
            var targets = GetTargetObjects(selected);
            if (targets.Count == 0) return;

            // The step is taken from the highest target, and whatever sits just above it is passed
            // over together with its whole group.
            int topIdx = canvasObjects.FindLastIndex(o => targets.Contains(o));

            if (topIdx < canvasObjects.Count - 1)
            {
                var nextAbove = canvasObjects[topIdx + 1];
                var nextTarget = GetTargetObjects(nextAbove);

                foreach (var t in targets) canvasObjects.Remove(t);

                // With [A,B1,B2,C], moving A passes the B group: after removal B2 is at 1, so A is
                // inserted at 2, giving [B1,B2,A,C]. If the targets are already on top nothing
                // changes and no undo state is saved.
                int newIdx = canvasObjects.IndexOf(nextTarget[nextTarget.Count - 1]) + 1;
                canvasObjects.InsertRange(newIdx, targets);

                SaveStateForUndo(); canvas.Invalidate();
            }
        }
    }
}
