/*
 * Turns mouse motion and release on the drawing canvas into panning, live previews, rotating or
 * resizing, and dragging of vertices, single objects and groups, then finishes each gesture when
 * the button is released. Both handlers work on form fields that earlier events set up: drag start
 * points, pre-drag snapshots of positions, and mode and selection flags. Screen points become
 * logical coordinates through ScreenToLogical. Snapping uses a radius of 12 divided by zoomFactor.
 * Positions during a drag are always rebuilt from the snapshot plus the total offset, so the
 * snapshots must be filled before the first move event. On release the handlers add new objects to
 * canvasObjects and call SaveStateForUndo for the change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace かんたん地積測量図ver1_08
{
    public partial class MainForms : Form
    {
        #region イベントハンドラ
        /// <summary>
        /// Only the first matching branch runs for each event, tested in this order: panning,
        /// dragging a new element, drawing a realtime line, box selection, then dragging or
        /// transforming in SelectEdit mode.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (isPanning)
            {
                // Panning works in screen pixels and adds only the change since the previous
                // event. For example, a last position of (100,50) and a new one of (110,45) shift
                // panOffset by (+10,-5). lastMousePos must then be updated, or the next event
                // would add the same distance again.
                panOffset.X += (e.X - lastMousePos.X);
                panOffset.Y += (e.Y - lastMousePos.Y);
                lastMousePos = e.Location;
                canvas.Invalidate();
                // Returning here skips the logical conversion and the other branches while the
                // view is being panned.
                return;
            }

            // The conversion uses the current pan and zoom, so every branch below works in logical
            // units.
            PointD currentMousePt = ScreenToLogical(e.Location);

            if (isDraggingNewElement)
            {
                // Dividing by zoomFactor keeps the snap distance near 12 screen pixels: at zoom 2
                // the logical radius is 6. When nothing is close enough, the raw pointer position
                // is used. Only the preview end point changes here; the object is created on
                // mouse-up.
                dragCurrentLogicalPt = GetSnappedPoint(currentMousePt, 12.0 / zoomFactor) ?? currentMousePt;
                canvas.Invalidate();
            }
            else if (isDrawingLineRealtime)
            {
                // Same snapping rule as the new-element drag, applied to the end point of the
                // realtime line preview.
                lineCurrentPoint = GetSnappedPoint(currentMousePt, 12.0 / zoomFactor) ?? currentMousePt;
                canvas.Invalidate();
            }
            else if (currentMode == EditMode.SelectEdit && isSelectingBox)
            {
                // The selection box stays in screen pixels until mouse-up. Min and Abs give a
                // positive size in any drag direction. For example, a start of (200,150) and a
                // pointer at (120,180) give the rectangle (120,150,80,30).
                selectionBox = new Rectangle(
                    Math.Min(boxStartPoint.X, e.X),
                    Math.Min(boxStartPoint.Y, e.Y),
                    Math.Abs(boxStartPoint.X - e.X),
                    Math.Abs(boxStartPoint.Y - e.Y)
                );
                canvas.Invalidate();
            }
            else if (currentMode == EditMode.SelectEdit && (isMouseLeftPressed || e.Button == MouseButtons.Right))
            {
                // A right-button drag moves a polygon vertex together with every line endpoint
                // attached to it.
                if (selectedVertex != null && e.Button == MouseButtons.Right)
                {
                    // The offset is taken from the drag start, not from the previous event. Each
                    // event therefore places the vertex again from the same origin, and small
                    // steps do not add up.
                    double totalDx = currentMousePt.X - dragStartMouse.X;
                    double totalDy = currentMousePt.Y - dragStartMouse.Y;

                    // selectedVertex is not written during the move, so it stays the fixed origin.
                    // Its coordinates are updated on mouse-up.
                    PointD newPos = new PointD(selectedVertex.X + totalDx, selectedVertex.Y + totalDy);
                    PointD snapped = GetSnappedPoint(newPos, 12.0 / zoomFactor) ?? newPos;

                    // selectedVertexLines and selectedVertexIsStart are parallel lists. Entry i
                    // tells whether line i touches the vertex with its Start or its End, so both
                    // lists must have the same length.
                    for (int i = 0; i < selectedVertexLines.Count; i++)
                    {
                        if (selectedVertexIsStart[i]) { selectedVertexLines[i].Start.X = snapped.X; selectedVertexLines[i].Start.Y = snapped.Y; }
                        else { selectedVertexLines[i].End.X = snapped.X; selectedVertexLines[i].End.Y = snapped.Y; }
                    }

                    // The group's dimensions and area are recomputed on each move, so they follow
                    // the dragged vertex live.
                    UpdatePolygonDimensions(selectedVertexGroupId);
                    UpdatePolygonArea(selectedVertexGroupId);
                    canvas.Invalidate();
                }
                else if (selectedObject != null && isMouseLeftPressed)
                {
                    // A handle drag rotates or resizes the object around its Pos.
                    if (isHandlingTransform)
                    {
                        // The centre comes from whichever of text, ellipse or image the object is.
                        // The last cast treats any object here that is neither text nor ellipse as
                        // a CustomImage.
                        double cx = (selectedObject as CustomText)?.Pos.X ?? (selectedObject as CustomEllipse)?.Pos.X ?? ((CustomImage)selectedObject).Pos.X;
                        double cy = (selectedObject as CustomText)?.Pos.Y ?? (selectedObject as CustomEllipse)?.Pos.Y ?? ((CustomImage)selectedObject).Pos.Y;

                        // The pointer angle is in degrees, measured from the centre. The new angle
                        // is the starting angle plus how far the pointer has turned. For example,
                        // a start angle of 30, a base angle of 90 and a current angle of 120 give
                        // 60.
                        double currentMouseAngle = Math.Atan2(currentMousePt.Y - cy, currentMousePt.X - cx) * 180.0 / Math.PI;

                        if (selectedObject is CustomText cText) cText.Angle = (float)(dragStartAngle + (currentMouseAngle - dragStartBaseAngle));
                        else if (selectedObject is CustomImage cImg)
                        {
                            // Handle index 0 rotates; any other handle index resizes.
                            if (activeResizeHandleIndex == 0) cImg.Angle = (float)(dragStartAngle + (currentMouseAngle - dragStartBaseAngle));
                            else
                            {
                                double currentDist = CalculateDistance(currentMousePt, cImg.Pos);
                                // The scale ratio is the pointer's distance from the centre
                                // divided by half the starting diagonal, and it keeps the aspect
                                // ratio. For example, a 40×30 start has a half diagonal of 25, so
                                // a pointer 50 away gives ratio 2 and a size of 80×60. The
                                // startDist check avoids dividing by zero for a zero-size start.
                                double startDist = Math.Sqrt(dragStartImgWidth * dragStartImgWidth + dragStartImgHeight * dragStartImgHeight) / 2.0;
                                if (startDist > 0) { double ratio = currentDist / startDist; cImg.Width = dragStartImgWidth * ratio; cImg.Height = dragStartImgHeight * ratio; }
                            }
                        }
                        else if (selectedObject is CustomEllipse cEllipse)
                        {
                            if (activeResizeHandleIndex == 0) cEllipse.Angle = (float)(dragStartAngle + (currentMouseAngle - dragStartBaseAngle));
                            else
                            {
                                double currentDist = CalculateDistance(currentMousePt, cEllipse.Pos);
                                // The ellipse uses the same start-size fields as the image, so
                                // those fields must hold the ellipse's size when the drag begins.
                                double startDist = Math.Sqrt(dragStartImgWidth * dragStartImgWidth + dragStartImgHeight * dragStartImgHeight) / 2.0;
                                if (startDist > 0) { double ratio = currentDist / startDist; cEllipse.Width = dragStartImgWidth * ratio; cEllipse.Height = dragStartImgHeight * ratio; }
                            }
                        }
                        canvas.Invalidate();
                        // Returning here keeps the translation code below from also moving the
                        // object being transformed.
                        return;
                    }

                    double dx = currentMousePt.X - dragStartMouse.X;
                    double dy = currentMousePt.Y - dragStartMouse.Y;

                    // A gid of -1 means the object is in no group. A grouped object moves its
                    // whole group unless isSingleSelected is set.
                    int gid = GetGroupIdOfObject(selectedObject);
                    if (gid != -1 && !isSingleSelected)
                    {
                        // groupMovingObjects and origGroupObjects are parallel: entry i of the
                        // second list is the pre-drag snapshot of entry i of the first. Each
                        // position becomes snapshot plus offset, so nothing drifts. A pair whose
                        // types differ is left unmoved.
                        for (int i = 0; i < groupMovingObjects.Count; i++)
                        {
                            ILayerObject movingObj = groupMovingObjects[i];
                            ILayerObject origObj = origGroupObjects[i];

                            if (movingObj is CustomLine cLine && origObj is CustomLine origLine) { cLine.Start.X = origLine.Start.X + dx; cLine.Start.Y = origLine.Start.Y + dy; cLine.End.X = origLine.End.X + dx; cLine.End.Y = origLine.End.Y + dy; }
                            else if (movingObj is CustomSlope cSlope && origObj is CustomSlope origSlope) { cSlope.Start.X = origSlope.Start.X + dx; cSlope.Start.Y = origSlope.Start.Y + dy; cSlope.End.X = origSlope.End.X + dx; cSlope.End.Y = origSlope.End.Y + dy; }
                            else if (movingObj is CustomText cText && origObj is CustomText origText) { cText.Pos.X = origText.Pos.X + dx; cText.Pos.Y = origText.Pos.Y + dy; }
                            else if (movingObj is CustomImage cImg && origObj is CustomImage origImg) { cImg.Pos.X = origImg.Pos.X + dx; cImg.Pos.Y = origImg.Pos.Y + dy; }
                            else if (movingObj is CustomBoundaryMark cMark && origObj is CustomBoundaryMark origMark) { cMark.Pos.X = origMark.Pos.X + dx; cMark.Pos.Y = origMark.Pos.Y + dy; }
                            else if (movingObj is CustomEllipse cEllipse && origObj is CustomEllipse origEllipse) { cEllipse.Pos.X = origEllipse.Pos.X + dx; cEllipse.Pos.Y = origEllipse.Pos.Y + dy; }
                            else if (movingObj is SanshaTableObject cTable && origObj is SanshaTableObject origTable) { cTable.Pos.X = origTable.Pos.X + dx; cTable.Pos.Y = origTable.Pos.Y + dy; }
                        }
                    }
                    else
                    {
                        // A single line or slope moves every point in connectedPointsToMove,
                        // starting from its snapshot at the same index of origConnectedPoints.
                        // Other types move their Pos from origSinglePos and do not move when that
                        // snapshot is null.
                        if (selectedObject is CustomLine || selectedObject is CustomSlope)
                        {
                            for (int i = 0; i < connectedPointsToMove.Count; i++) { connectedPointsToMove[i].X = origConnectedPoints[i].X + dx; connectedPointsToMove[i].Y = origConnectedPoints[i].Y + dy; }
                        }
                        else if (selectedObject is CustomText cText && origSinglePos != null) { cText.Pos.X = origSinglePos.X + dx; cText.Pos.Y = origSinglePos.Y + dy; }
                        else if (selectedObject is CustomImage cImg && origSinglePos != null) { cImg.Pos.X = origSinglePos.X + dx; cImg.Pos.Y = origSinglePos.Y + dy; }
                        else if (selectedObject is CustomBoundaryMark cMark && origSinglePos != null) { cMark.Pos.X = origSinglePos.X + dx; cMark.Pos.Y = origSinglePos.Y + dy; }
                        else if (selectedObject is CustomEllipse cEllipse && origSinglePos != null) { cEllipse.Pos.X = origSinglePos.X + dx; cEllipse.Pos.Y = origSinglePos.Y + dy; }
                        else if (selectedObject is SanshaTableObject cTable && origSinglePos != null) { cTable.Pos.X = origSinglePos.X + dx; cTable.Pos.Y = origSinglePos.Y + dy; }
                    }
                    canvas.Invalidate();
                }
            }
        }

        /// <summary>
        /// Ends whichever gesture Canvas_MouseMove was carrying out.
        /// </summary>
        private void Canvas_MouseUp(object sender, MouseEventArgs e)
        {
            // Panning ends on the release of any button.
            isPanning = false;

            if (currentMode == EditMode.SelectEdit && (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right))
            {
                // Only a left release clears the left flag. The transform state and the active
                // handle are reset for either button.
                if (e.Button == MouseButtons.Left) isMouseLeftPressed = false;
                isHandlingTransform = false;
                activeResizeHandleIndex = -1;

                // The vertex is committed from the release position with the same total-offset and
                // snapping rule used during the move. Undo is saved only if the pointer actually
                // moved, so a plain right-click adds no undo step.
                if (selectedVertex != null && e.Button == MouseButtons.Right)
                {
                    double totalDx = ScreenToLogical(e.Location).X - dragStartMouse.X;
                    double totalDy = ScreenToLogical(e.Location).Y - dragStartMouse.Y;

                    if (Math.Abs(totalDx) > 0.0 || Math.Abs(totalDy) > 0.0)
                    {
                        PointD newPos = new PointD(selectedVertex.X + totalDx, selectedVertex.Y + totalDy);
                        PointD snapped = GetSnappedPoint(newPos, 12.0 / zoomFactor) ?? newPos;
                        selectedVertex.X = snapped.X; selectedVertex.Y = snapped.Y;
                        SaveStateForUndo(false);
                    }
                }
                else if (e.Button == MouseButtons.Left && selectedObject != null)
                {
                    // A left release with an object selected saves an undo state even when the
                    // object did not move.
                    SaveStateForUndo(false);
                }
            }

            if (isDraggingNewElement)
            {
                isDraggingNewElement = false;
                double dragDist = CalculateDistance(dragStartLogicalPt, dragCurrentLogicalPt);

                // A drag of 2 logical units or less counts as a click and creates nothing. The
                // canvas is still redrawn below to clear the preview.
                if (dragDist > 2.0)
                {
                    if (currentMode == EditMode.AddLine)
                    {
                        if (currentLineStyle == LineType.Dimension)
                        {
                            // Dividing by scale turns logical units into the metres shown in the
                            // dialog. For example, 250 units at scale 100 prefill "2.50".
                            double actualDist = CalculateDistance(dragStartLogicalPt, dragCurrentLogicalPt) / scale;
                            double editDist = actualDist;
                            using (Form inputForm = new Form() { Width = 300, Height = 140, Text = "長さの調整", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false })
                            {
                                Label lbl = new Label() { Left = 20, Top = 20, AutoSize = true, Text = "長さ (m):" };
                                TextBox txtDist = new TextBox() { Left = 100, Top = 18, Width = 120, Text = actualDist.ToString("F2") };
                                Button btnOk = new Button() { Text = "確定", Left = 145, Top = 60, Width = 75, DialogResult = DialogResult.OK };
                                inputForm.Controls.AddRange(new Control[] { lbl, txtDist, btnOk });
                                inputForm.AcceptButton = btnOk;
                                // If the dialog is closed without OK, or the text does not parse,
                                // the measured length is kept. TryParse reads the text using the
                                // current culture.
                                if (inputForm.ShowDialog() == DialogResult.OK) { if (double.TryParse(txtDist.Text, out double d)) editDist = d; }
                            }
                            // The end point keeps the dragged direction and takes the edited
                            // length: start + editDist·scale·(cos, sin). For example, 3.00 m at
                            // scale 100 on a rightward drag puts the end 300 units to the right.
                            double angle = Math.Atan2(dragCurrentLogicalPt.Y - dragStartLogicalPt.Y, dragCurrentLogicalPt.X - dragStartLogicalPt.X);
                            dragCurrentLogicalPt = new PointD(dragStartLogicalPt.X + editDist * scale * Math.Cos(angle), dragStartLogicalPt.Y + editDist * scale * Math.Sin(angle));
                        }
                        canvasObjects.Add(new CustomLine(dragStartLogicalPt, dragCurrentLogicalPt, currentLineStyle, currentLineColor, currentLineThickness) { FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });
                        SaveStateForUndo(true);
                    }
                    else if (currentMode == EditMode.AddSlope)
                    {
                        canvasObjects.Add(new CustomSlope(dragStartLogicalPt, dragCurrentLogicalPt) { LineColor = currentLineColor, Thickness = currentLineThickness, SymbolScale = (double)numItemScale.Value, FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });
                        SaveStateForUndo(true);
                    }
                    else if (currentMode == EditMode.Rectangle)
                    {
                        // Each rectangle gets a new group id, so its four sides form one polygon.
                        int gId = ++groupCounter;
                        double pixelDw = Math.Abs(dragCurrentLogicalPt.X - dragStartLogicalPt.X); double pixelDh = Math.Abs(dragCurrentLogicalPt.Y - dragStartLogicalPt.Y);
                        double editW = pixelDw / scale; double editH = pixelDh / scale;

                        using (Form inputForm = new Form() { Width = 300, Height = 180, Text = "長方形寸法の調整", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false })
                        {
                            Label lblW = new Label() { Left = 20, Top = 20, AutoSize = true, Text = "幅 (横 m):" };
                            TextBox txtW = new TextBox() { Left = 100, Top = 18, Width = 120, Text = editW.ToString("F2") };
                            Label lblH = new Label() { Left = 20, Top = 55, AutoSize = true, Text = "高 (縦 m):" };
                            TextBox txtH = new TextBox() { Left = 100, Top = 53, Width = 120, Text = editH.ToString("F2") };
                            Button btnOk = new Button() { Text = "確定", Left = 160, Top = 100, Width = 75, DialogResult = DialogResult.OK };
                            inputForm.Controls.AddRange(new Control[] { lblW, txtW, lblH, txtH, btnOk });
                            inputForm.AcceptButton = btnOk;
                            if (inputForm.ShowDialog() == DialogResult.OK) { if (double.TryParse(txtW.Text, out double w)) editW = w; if (double.TryParse(txtH.Text, out double h)) editH = h; }
                        }

                        double pixelNewW = editW * scale; double pixelNewH = editH * scale;
                        // The edited size is laid out toward the side the drag went. For example,
                        // a leftward drag with a width of 2 m at scale 100 gives x2 = start.X −
                        // 200.
                        double x2 = dragStartLogicalPt.X + pixelNewW * (dragCurrentLogicalPt.X >= dragStartLogicalPt.X ? 1 : -1); double y2 = dragStartLogicalPt.Y + pixelNewH * (dragCurrentLogicalPt.Y >= dragStartLogicalPt.Y ? 1 : -1);

                        // Min and Max order the corners as p1 (min,min), p2 (max,min), p3
                        // (max,max) and p4 (min,max). The four sides then chain p1→p2→p3→p4→p1
                        // into a closed ring.
                        PointD p1 = new PointD(Math.Min(dragStartLogicalPt.X, x2), Math.Min(dragStartLogicalPt.Y, y2));
                        PointD p2 = new PointD(Math.Max(dragStartLogicalPt.X, x2), Math.Min(dragStartLogicalPt.Y, y2));
                        PointD p3 = new PointD(Math.Max(dragStartLogicalPt.X, x2), Math.Max(dragStartLogicalPt.Y, y2));
                        PointD p4 = new PointD(Math.Min(dragStartLogicalPt.X, x2), Math.Max(dragStartLogicalPt.Y, y2));

                        canvasObjects.Add(new CustomLine(p1, p2, currentLineStyle, currentLineColor, currentLineThickness) { GroupId = gId, FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });
                        canvasObjects.Add(new CustomLine(p2, p3, currentLineStyle, currentLineColor, currentLineThickness) { GroupId = gId, FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });
                        canvasObjects.Add(new CustomLine(p3, p4, currentLineStyle, currentLineColor, currentLineThickness) { GroupId = gId, FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });
                        canvasObjects.Add(new CustomLine(p4, p1, currentLineStyle, currentLineColor, currentLineThickness) { GroupId = gId, FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });
                        // The dimensions are built for the new group before the undo snapshot is
                        // taken, so undo records them too.
                        UpdatePolygonDimensions(gId); SaveStateForUndo(true);
                    }
                    else if (currentMode == EditMode.Ellipse)
                    {
                        int gId = ++groupCounter;
                        double pixelDw = Math.Abs(dragCurrentLogicalPt.X - dragStartLogicalPt.X); double pixelDh = Math.Abs(dragCurrentLogicalPt.Y - dragStartLogicalPt.Y);
                        double editW = pixelDw / scale; double editH = pixelDh / scale;

                        // ModifierKeys is read at release time. Holding Shift makes a circle from
                        // the larger of the two measured sides.
                        if ((ModifierKeys & Keys.Shift) == Keys.Shift) { double d = Math.Max(editW, editH); editW = d; editH = d; }

                        using (Form inputForm = new Form() { Width = 300, Height = 180, Text = "楕円寸法の調整", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false })
                        {
                            Label lblW = new Label() { Left = 20, Top = 20, AutoSize = true, Text = "幅 (横 m):" };
                            TextBox txtW = new TextBox() { Left = 100, Top = 18, Width = 120, Text = editW.ToString("F2") };
                            Label lblH = new Label() { Left = 20, Top = 55, AutoSize = true, Text = "高 (縦 m):" };
                            TextBox txtH = new TextBox() { Left = 100, Top = 53, Width = 120, Text = editH.ToString("F2") };
                            Button btnOk = new Button() { Text = "確定", Left = 160, Top = 100, Width = 75, DialogResult = DialogResult.OK };
                            inputForm.Controls.AddRange(new Control[] { lblW, txtW, lblH, txtH, btnOk });
                            inputForm.AcceptButton = btnOk;
                            if (inputForm.ShowDialog() == DialogResult.OK) { if (double.TryParse(txtW.Text, out double w)) editW = w; if (double.TryParse(txtH.Text, out double h)) editH = h; }
                        }

                        double pixelNewW = editW * scale; double pixelNewH = editH * scale;
                        // The centre lies half the size away from the start point in the drag
                        // direction, so the start point is a corner of the bounding box. Math.Sign
                        // gives 0 for an axis with no extent, which leaves the centre on the start
                        // point on that axis.
                        double cx = dragStartLogicalPt.X + pixelNewW / 2.0 * Math.Sign(dragCurrentLogicalPt.X - dragStartLogicalPt.X); double cy = dragStartLogicalPt.Y + pixelNewH / 2.0 * Math.Sign(dragCurrentLogicalPt.Y - dragStartLogicalPt.Y);

                        if ((ModifierKeys & Keys.Shift) == Keys.Shift)
                        {
                            // With Shift held, a zero extent counts as positive, so the circle's
                            // centre still moves away from the start point on that axis.
                            cx = dragStartLogicalPt.X + pixelNewW / 2.0 * (dragCurrentLogicalPt.X >= dragStartLogicalPt.X ? 1 : -1);
                            cy = dragStartLogicalPt.Y + pixelNewH / 2.0 * (dragCurrentLogicalPt.Y >= dragStartLogicalPt.Y ? 1 : -1);
                        }

                        // The ellipse is stored by its centre and its full width and height in
                        // logical units.
                        canvasObjects.Add(new CustomEllipse(new PointD(cx, cy), pixelNewW, pixelNewH) { GroupId = gId, LineColor = currentLineColor, Thickness = currentLineThickness, Style = currentLineStyle, FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });
                        SaveStateForUndo(true);
                    }
                }
                canvas.Invalidate();
            }
            else if (currentMode == EditMode.SelectEdit && isSelectingBox)
            {
                // The box selection is turned into a new group made of the objects that fall
                // inside the box.
                isSelectingBox = false;
                // A new group id is taken in advance and given back below if nothing lands in the
                // box.
                int gId = ++groupCounter;
                bool anySelected = false;

                // The box corners are converted to logical coordinates. Min and Abs then give a
                // positive size again.
                double x1 = ScreenToLogical(new Point(selectionBox.Left, selectionBox.Top)).X;
                double y1 = ScreenToLogical(new Point(selectionBox.Left, selectionBox.Top)).Y;
                double x2 = ScreenToLogical(new Point(selectionBox.Right, selectionBox.Bottom)).X;
                double y2 = ScreenToLogical(new Point(selectionBox.Right, selectionBox.Bottom)).Y;
                RectangleF logicalBox = new RectangleF((float)Math.Min(x1, x2), (float)Math.Min(y1, y2), (float)Math.Abs(x2 - x1), (float)Math.Abs(y2 - y1));
                ILayerObject firstSelected = null;

                foreach (var obj in canvasObjects)
                {
                    // Hidden objects are skipped. Lines and slopes need both end points inside the
                    // box. An ellipse needs both corners of its unrotated bounding box inside.
                    // Other objects need only their Pos inside, and images are left out while
                    // chkLockImage is checked.
                    if (!IsObjectVisible(obj)) continue;
                    // Assigning gId replaces any earlier GroupId, so a selected object leaves its
                    // previous group.
                    if (obj is CustomLine line && logicalBox.Contains((float)line.Start.X, (float)line.Start.Y) && logicalBox.Contains((float)line.End.X, (float)line.End.Y)) { line.GroupId = gId; anySelected = true; if (firstSelected == null) firstSelected = line; }
                    else if (obj is CustomSlope slope && logicalBox.Contains((float)slope.Start.X, (float)slope.Start.Y) && logicalBox.Contains((float)slope.End.X, (float)slope.End.Y)) { slope.GroupId = gId; anySelected = true; if (firstSelected == null) firstSelected = slope; }
                    else if (obj is CustomEllipse elli)
                    {
                        bool isInside = logicalBox.Contains((float)(elli.Pos.X - elli.Width / 2), (float)(elli.Pos.Y - elli.Height / 2)) && logicalBox.Contains((float)(elli.Pos.X + elli.Width / 2), (float)(elli.Pos.Y + elli.Height / 2));
                        if (isInside) { elli.GroupId = gId; anySelected = true; if (firstSelected == null) firstSelected = elli; }
                    }
                    else if (obj is CustomText ct && logicalBox.Contains((float)ct.Pos.X, (float)ct.Pos.Y)) { ct.GroupId = gId; anySelected = true; if (firstSelected == null) firstSelected = ct; }
                    else if (obj is CustomImage img && logicalBox.Contains((float)img.Pos.X, (float)img.Pos.Y)) { if (!chkLockImage.Checked) { img.GroupId = gId; anySelected = true; if (firstSelected == null) firstSelected = img; } }
                    else if (obj is CustomBoundaryMark mark && logicalBox.Contains((float)mark.Pos.X, (float)mark.Pos.Y)) { mark.GroupId = gId; anySelected = true; if (firstSelected == null) firstSelected = mark; }
                    else if (obj is SanshaTableObject table && logicalBox.Contains((float)table.Pos.X, (float)table.Pos.Y)) { table.GroupId = gId; anySelected = true; if (firstSelected == null) firstSelected = table; }
                }

                // The first match in canvasObjects order becomes selectedObject.
                // SetupGroupMovement then prepares the new group so a later drag can move it.
                if (anySelected) { selectedObject = firstSelected; SetupGroupMovement(gId); SaveStateForUndo(true); }
                else { groupCounter--; }
                // Clearing the box and redrawing removes the rubber band from the screen.
                selectionBox = Rectangle.Empty; canvas.Invalidate();
            }
        }
        #endregion
    }
}
