/*
 * Handles a mouse press on the drawing canvas by branching on currentMode and the pressed button.
 * Pan mode or a middle press only records where panning starts. Every other mode first converts
 * the screen point to logical coordinates, then creates objects in canvasObjects, starts a drag,
 * or picks objects. Select mode runs an ordered hit-test cascade: shared vertices, image and
 * ellipse handles, text rotate handles, small objects, lines, images, then group bounding boxes.
 * It leaves drag state in form fields such as dragStartMouse, origSinglePos and
 * connectedPointsToMove, while the creation branches add objects and call SaveStateForUndo(true)
 * before repainting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace かんたん地積測量図ver1_08
{
    public partial class MainForms : Form
    {
        // ★★★ マウスダウン（クリック）イベント ★★★
        private void Canvas_MouseDown(object sender, MouseEventArgs e)
        {
            // The middle button pans in every mode, so panning needs no tool switch; the press
            // position is kept in screen pixels, not logical units.
            if (currentMode == EditMode.Pan || e.Button == MouseButtons.Middle)
            {
                isPanning = true; lastMousePos = e.Location;
            }
            else
            {
                // All hit tests and created objects below use logical coordinates; only the
                // selection box and the context menu use the raw pixel location e.Location.
                PointD clickPt = ScreenToLogical(e.Location);

                if (currentMode == EditMode.AddBoundaryMark)
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        // The snap radius is 12 screen pixels converted to logical units, so it
                        // stays the same size on screen: at zoomFactor 2 it is 6 logical units.
                        // When GetSnappedPoint returns null, the raw click point is used.
                        PointD boundaryPt = GetSnappedPoint(clickPt, 12.0 / zoomFactor) ?? clickPt;
                        // The mark size is 3.5 times the item scale control, so scale 2 gives 7.
                        // The select branch reverses this with Size / 3.5 to put the control back
                        // at 2.
                        canvasObjects.Add(new CustomBoundaryMark(boundaryPt) { Color = currentLineColor, Size = 3.5 * (double)numItemScale.Value, FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });

                        SaveStateForUndo(true);
                        canvas.Invalidate();
                    }
                    // This returns for any button, so a right press in this mode does nothing and
                    // never reaches the branches below.
                    return;
                }

                // --- Object Selection & Handles ---
                if (currentMode == EditMode.SelectEdit && (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right))
                {
                    // isSingleSelected is reset on every press and set again only by the branches
                    // that pick a lone text or an ungrouped line or slope.
                    isSingleSelected = false;
                    bool handled = false;
                    // areaThreshold (12 px) is used to pick lines and test their endpoints, and
                    // lineThreshold (15 px) is used for handles, vertices and boundary marks. Both
                    // are divided by zoomFactor so they stay fixed on screen.
                    double areaThreshold = 12.0 / zoomFactor;
                    double lineThreshold = 15.0 / zoomFactor;

                    // The previous selection is kept so that a Ctrl+left press can merge it with
                    // the newly hit object into one group.
                    object prevSelected = selectedObject;

                    // A right press first looks for a vertex of a grouped line. The first visible
                    // grouped CustomLine with its start or end within lineThreshold wins, and the
                    // start is checked before the end.
                    if (e.Button == MouseButtons.Right)
                    {
                        selectedVertex = null; selectedVertexGroupId = -1; selectedVertexLines.Clear(); selectedVertexIsStart.Clear();
                        foreach (var obj in canvasObjects)
                        {
                            if (!IsObjectVisible(obj)) continue;
                            if (obj.GroupId != -1 && obj is CustomLine cl)
                            {
                                if (CalculateDistance(clickPt, cl.Start) < lineThreshold) { selectedVertex = cl.Start.Clone(); selectedVertexGroupId = obj.GroupId; handled = true; break; }
                                if (CalculateDistance(clickPt, cl.End) < lineThreshold) { selectedVertex = cl.End.Clone(); selectedVertexGroupId = obj.GroupId; handled = true; break; }
                            }
                        }
                        // Every line in the same group with an endpoint within 0.1 logical units
                        // of that vertex is collected. Each is paired by index with a flag telling
                        // whether its start or its end matches, so a line with both ends on the
                        // vertex is added twice.
                        if (handled)
                        {
                            foreach (var obj in canvasObjects)
                            {
                                if (obj.GroupId == selectedVertexGroupId && obj is CustomLine cl)
                                {
                                    if (CalculateDistance(selectedVertex, cl.Start) < 0.1) { selectedVertexLines.Add(cl); selectedVertexIsStart.Add(true); }
                                    if (CalculateDistance(selectedVertex, cl.End) < 0.1) { selectedVertexLines.Add(cl); selectedVertexIsStart.Add(false); }
                                }
                            }
                            // Selecting a vertex clears selectedObject and returns before the
                            // context menu code, so a right press on a vertex shows no menu.
                            selectedObject = null; dragStartMouse = clickPt; canvas.Invalidate(); return;
                        }
                    }

                    // A left press clears any vertex selection here; for a right press the same
                    // fields were already cleared above.
                    if (e.Button == MouseButtons.Left) { selectedVertex = null; selectedVertexGroupId = -1; selectedVertexLines.Clear(); selectedVertexIsStart.Clear(); }
                    handled = false;

                    // A. ハンドル判定（回転・リサイズ）
                    if (!chkLockImage.Checked && selectedObject is CustomImage imgForHandle && IsObjectVisible(imgForHandle))
                    {
                        PointD rHp = imgForHandle.GetRotateHandlePoint();
                        // For rotation, both the object's start angle and the angle from its Pos
                        // to the click are stored, in degrees via Atan2 × 180/π. A click straight
                        // along +X from Pos gives 0, and one along +Y gives 90.
                        if (CalculateDistance(clickPt, rHp) < lineThreshold) { isHandlingTransform = true; activeResizeHandleIndex = 0; dragStartMouse = clickPt; dragStartAngle = imgForHandle.Angle; dragStartBaseAngle = Math.Atan2(clickPt.Y - imgForHandle.Pos.Y, clickPt.X - imgForHandle.Pos.X) * 180.0 / Math.PI; handled = true; }
                        else
                        {
                            PointD tl = imgForHandle.GetCornerPoint(-imgForHandle.Width / 2, -imgForHandle.Height / 2);
                            PointD tr = imgForHandle.GetCornerPoint(imgForHandle.Width / 2, -imgForHandle.Height / 2);
                            PointD br = imgForHandle.GetCornerPoint(imgForHandle.Width / 2, imgForHandle.Height / 2);
                            PointD bl = imgForHandle.GetCornerPoint(-imgForHandle.Width / 2, imgForHandle.Height / 2);
                            // Corner handles record the width and height at the moment of the
                            // press into dragStartImgWidth and dragStartImgHeight.
                            if (CalculateDistance(clickPt, tl) < lineThreshold) { isHandlingTransform = true; activeResizeHandleIndex = 1; dragStartMouse = clickPt; dragStartImgWidth = imgForHandle.Width; dragStartImgHeight = imgForHandle.Height; handled = true; }
                            else if (CalculateDistance(clickPt, tr) < lineThreshold) { isHandlingTransform = true; activeResizeHandleIndex = 2; dragStartMouse = clickPt; dragStartImgWidth = imgForHandle.Width; dragStartImgHeight = imgForHandle.Height; handled = true; }
                            else if (CalculateDistance(clickPt, br) < lineThreshold) { isHandlingTransform = true; activeResizeHandleIndex = 3; dragStartMouse = clickPt; dragStartImgWidth = imgForHandle.Width; dragStartImgHeight = imgForHandle.Height; handled = true; }
                            else if (CalculateDistance(clickPt, bl) < lineThreshold) { isHandlingTransform = true; activeResizeHandleIndex = 4; dragStartMouse = clickPt; dragStartImgWidth = imgForHandle.Width; dragStartImgHeight = imgForHandle.Height; handled = true; }
                        }
                    }

                    // Ellipses use the same handle layout and indices and the same dragStartImg
                    // fields. This test is skipped once an image handle was hit, and chkLockImage
                    // does not apply to it.
                    if (!handled && selectedObject is CustomEllipse elForHandle && IsObjectVisible(elForHandle))
                    {
                        PointD rHp = elForHandle.GetRotateHandlePoint();
                        if (CalculateDistance(clickPt, rHp) < lineThreshold) { isHandlingTransform = true; activeResizeHandleIndex = 0; dragStartMouse = clickPt; dragStartAngle = elForHandle.Angle; dragStartBaseAngle = Math.Atan2(clickPt.Y - elForHandle.Pos.Y, clickPt.X - elForHandle.Pos.X) * 180.0 / Math.PI; handled = true; }
                        else
                        {
                            PointD tl = elForHandle.GetCornerPoint(-elForHandle.Width / 2, -elForHandle.Height / 2);
                            PointD tr = elForHandle.GetCornerPoint(elForHandle.Width / 2, -elForHandle.Height / 2);
                            PointD br = elForHandle.GetCornerPoint(elForHandle.Width / 2, elForHandle.Height / 2);
                            PointD bl = elForHandle.GetCornerPoint(-elForHandle.Width / 2, elForHandle.Height / 2);
                            if (CalculateDistance(clickPt, tl) < lineThreshold) { isHandlingTransform = true; activeResizeHandleIndex = 1; dragStartMouse = clickPt; dragStartImgWidth = elForHandle.Width; dragStartImgHeight = elForHandle.Height; handled = true; }
                            else if (CalculateDistance(clickPt, tr) < lineThreshold) { isHandlingTransform = true; activeResizeHandleIndex = 2; dragStartMouse = clickPt; dragStartImgWidth = elForHandle.Width; dragStartImgHeight = elForHandle.Height; handled = true; }
                            else if (CalculateDistance(clickPt, br) < lineThreshold) { isHandlingTransform = true; activeResizeHandleIndex = 3; dragStartMouse = clickPt; dragStartImgWidth = elForHandle.Width; dragStartImgHeight = elForHandle.Height; handled = true; }
                            else if (CalculateDistance(clickPt, bl) < lineThreshold) { isHandlingTransform = true; activeResizeHandleIndex = 4; dragStartMouse = clickPt; dragStartImgWidth = elForHandle.Width; dragStartImgHeight = elForHandle.Height; handled = true; }
                        }
                    }

                    // Text rotate handles are tested on all visible texts from the end of the list
                    // backward, not only on the selected one, so a single press both selects a
                    // text and starts its transform. Texts flagged IsSanshaDimension are excluded.
                    if (!handled)
                    {
                        for (int i = canvasObjects.Count - 1; i >= 0; i--)
                        {
                            if (!IsObjectVisible(canvasObjects[i])) continue;
                            if (canvasObjects[i] is CustomText txt && !txt.IsSanshaDimension)
                            {
                                PointD hp = txt.GetHandlePoint();
                                if (CalculateDistance(clickPt, hp) < lineThreshold)
                                {
                                    selectedObject = txt; isHandlingTransform = true; dragStartMouse = clickPt;
                                    dragStartAngle = txt.Angle;
                                    dragStartBaseAngle = Math.Atan2(clickPt.Y - txt.Pos.Y, clickPt.X - txt.Pos.X) * 180.0 / Math.PI;
                                    isSingleSelected = true; handled = true; break;
                                }
                            }
                        }
                    }

                    // Body hits for texts (5-unit margin in ContainsPoint), SanshaTableObject and
                    // boundary marks are tested from the end of canvasObjects backward, so among
                    // overlapping objects the one latest in the list is picked.
                    if (!handled)
                    {
                        for (int i = canvasObjects.Count - 1; i >= 0; i--)
                        {
                            if (!IsObjectVisible(canvasObjects[i])) continue;
                            ILayerObject obj = canvasObjects[i];
                            // A text always passes -1 to SetupGroupMovement whatever its GroupId
                            // is, while tables and marks pass their own GroupId.
                            if (obj is CustomText txt && txt.ContainsPoint(clickPt, 5.0)) { selectedObject = txt; dragStartMouse = clickPt; origSinglePos = txt.Pos.Clone(); SetupGroupMovement(-1); isSingleSelected = true; handled = true; break; }
                            if (obj is SanshaTableObject tObj && tObj.ContainsPoint(clickPt)) { selectedObject = tObj; dragStartMouse = clickPt; origSinglePos = tObj.Pos.Clone(); SetupGroupMovement(tObj.GroupId); handled = true; break; }
                            if (obj is CustomBoundaryMark mObj && CalculateDistance(clickPt, mObj.Pos) < lineThreshold)
                            {
                                selectedObject = mObj; dragStartMouse = clickPt; origSinglePos = mObj.Pos.Clone(); SetupGroupMovement(mObj.GroupId); handled = true; break;
                            }
                        }
                    }

                    if (!handled)
                    {
                        // Lines and slopes are found through FindCustomLineAt with the tighter
                        // areaThreshold. The connected-point lists are cleared first so points
                        // from an earlier drag are not carried over.
                        ILayerObject foundLine = FindCustomLineAt(clickPt, areaThreshold);
                        if (foundLine != null)
                        {
                            selectedObject = foundLine; dragStartMouse = clickPt;
                            connectedPointsToMove.Clear(); origConnectedPoints.Clear();
                            // For an ungrouped element, the points to drag depend on where it was
                            // hit. Within areaThreshold of Start, only Start moves; near End, only
                            // End moves; otherwise both move. At zoom 1, a press 5 units from
                            // Start drags only Start. Each point is paired at the same index with
                            // a clone of its starting position, and a grouped element instead gets
                            // SetupGroupMovement with its group id.
                            if (foundLine.GroupId == -1)
                            {
                                isSingleSelected = true;
                                SetupGroupMovement(-1);
                                if (foundLine is CustomLine ln)
                                {
                                    if (CalculateDistance(clickPt, ln.Start) < areaThreshold) { connectedPointsToMove.Add(ln.Start); origConnectedPoints.Add(ln.Start.Clone()); }
                                    else if (CalculateDistance(clickPt, ln.End) < areaThreshold) { connectedPointsToMove.Add(ln.End); origConnectedPoints.Add(ln.End.Clone()); }
                                    else { connectedPointsToMove.Add(ln.Start); connectedPointsToMove.Add(ln.End); origConnectedPoints.Add(ln.Start.Clone()); origConnectedPoints.Add(ln.End.Clone()); }
                                }
                                else if (foundLine is CustomSlope sl)
                                {
                                    if (CalculateDistance(clickPt, sl.Start) < areaThreshold) { connectedPointsToMove.Add(sl.Start); origConnectedPoints.Add(sl.Start.Clone()); }
                                    else if (CalculateDistance(clickPt, sl.End) < areaThreshold) { connectedPointsToMove.Add(sl.End); origConnectedPoints.Add(sl.End.Clone()); }
                                    else { connectedPointsToMove.Add(sl.Start); connectedPointsToMove.Add(sl.End); origConnectedPoints.Add(sl.Start.Clone()); origConnectedPoints.Add(sl.End.Clone()); }
                                }
                            }
                            else SetupGroupMovement(foundLine.GroupId);
                            handled = true;
                        }
                    }

                    // Image bodies are tried only after lines, so a line lying over an image is
                    // picked first. Images are not tried at all while chkLockImage is checked.
                    if (!handled && !chkLockImage.Checked)
                    {
                        for (int i = canvasObjects.Count - 1; i >= 0; i--)
                        {
                            if (!IsObjectVisible(canvasObjects[i])) continue;
                            ILayerObject obj = canvasObjects[i];
                            if (obj is CustomImage img && img.ContainsPoint(clickPt)) { selectedObject = img; dragStartMouse = clickPt; origSinglePos = img.Pos.Clone(); SetupGroupMovement(img.GroupId); handled = true; break; }
                        }
                    }

                    if (!handled)
                    {
                        // As a fallback, a press inside a group's bounding box picks that group.
                        // Each group id is tested once, in the order found while walking
                        // canvasObjects backward, and the object that led to the group becomes
                        // selectedObject.
                        List<int> processedGroupIds = new List<int>();
                        for (int i = canvasObjects.Count - 1; i >= 0; i--)
                        {
                            if (!IsObjectVisible(canvasObjects[i])) continue;
                            int gId = canvasObjects[i].GroupId;
                            if (gId != -1 && !processedGroupIds.Contains(gId))
                            {
                                processedGroupIds.Add(gId);
                                bool groupValid = false;
                                // With chkLockImage checked, a group made only of images is
                                // skipped, so locked images cannot be grabbed through their group
                                // box either.
                                if (chkLockImage.Checked)
                                {
                                    foreach (var obj in canvasObjects) { if (obj.GroupId == gId && !(obj is CustomImage)) { groupValid = true; break; } }
                                }
                                else groupValid = true;
                                if (groupValid && GetGroupBoundingBox(gId).Contains((float)clickPt.X, (float)clickPt.Y))
                                {
                                    selectedObject = canvasObjects[i]; dragStartMouse = clickPt; connectedPointsToMove.Clear(); origConnectedPoints.Clear(); SetupGroupMovement(gId); handled = true; break;
                                }
                            }
                        }
                    }

                    // A left press that hit nothing clears the selection and starts a rubber-band
                    // box in screen pixels, which has zero size until the mouse moves.
                    if (!handled && e.Button == MouseButtons.Left)
                    {
                        selectedObject = null;
                        isSelectingBox = true;

                        // クリックした開始地点を保持
                        boxStartPoint = e.Location;
                        selectionBox = new Rectangle(e.Location, Size.Empty);

                        canvas.Invalidate(); return;
                    }

                    // A right press on empty space clears the selection and shows the context
                    // menu.
                    if (!handled && e.Button == MouseButtons.Right)
                    {
                        selectedObject = null;
                        contextMenu.Show(canvas, e.Location);
                        canvas.Invalidate(); return;
                    }

                    if (handled)
                    {
                        // A Ctrl+left press on a different object (not a handle) joins the two
                        // objects into one group. If both are ungrouped, they get a new id from
                        // ++groupCounter. If only the previous one is grouped, the new object
                        // joins that group; if only the new one is grouped, the previous object
                        // joins it. Two different groups merge by relabeling every member of the
                        // new group, so groups 3 and 7 become all 3. In every case except the
                        // third, the selection returns to the previous object.
                        if (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Control) == Keys.Control && prevSelected != null && prevSelected != selectedObject && !isHandlingTransform)
                        {
                            int gIdPrev = GetGroupIdOfObject(prevSelected);
                            int gIdSelected = GetGroupIdOfObject(selectedObject);
                            if (gIdPrev == -1 && gIdSelected == -1)
                            {
                                int nextGid = ++groupCounter;
                                if (prevSelected is ILayerObject l1) l1.GroupId = nextGid;
                                if (selectedObject is ILayerObject l2) l2.GroupId = nextGid;
                                selectedObject = prevSelected;
                            }
                            else if (gIdPrev != -1 && gIdSelected == -1)
                            {
                                if (selectedObject is ILayerObject l2) l2.GroupId = gIdPrev;
                                selectedObject = prevSelected;
                            }
                            else if (gIdPrev == -1 && gIdSelected != -1)
                            {
                                if (prevSelected is ILayerObject l1) l1.GroupId = gIdSelected;
                            }
                            else if (gIdPrev != -1 && gIdSelected != -1 && gIdPrev != gIdSelected)
                            {
                                foreach (var o in canvasObjects) if (o.GroupId == gIdSelected) o.GroupId = gIdPrev;
                                selectedObject = prevSelected;
                            }
                            // Drag setup is rebuilt with the group id that the selection has after
                            // merging.
                            SetupGroupMovement(GetGroupIdOfObject(selectedObject));
                        }

                        // The toolbar controls are synced to the picked object: a mark of Size 7
                        // sets item scale 2, and a text with LocalFontSize of 0 or less falls back
                        // to the global fontSize.
                        if (selectedObject is CustomBoundaryMark m) SafeSetItemScale(m.Size / 3.5);
                        else if (selectedObject is CustomSlope s) SafeSetItemScale(s.SymbolScale);
                        else if (selectedObject is CustomText t) SafeSetFontSize(t.LocalFontSize > 0 ? t.LocalFontSize : fontSize);

                        if (selectedObject is ILayerObject ldo) SafeSetUIState(ldo);

                        // Only a left press sets isMouseLeftPressed; a right press on an object
                        // opens the context menu instead.
                        if (e.Button == MouseButtons.Left) isMouseLeftPressed = true;
                        else if (e.Button == MouseButtons.Right) contextMenu.Show(canvas, e.Location);
                        canvas.Invalidate(); return;
                    }
                }

                // Two-point drawing modes only record the snapped start point here and set
                // isDraggingNewElement. The start and current points begin equal, so the preview
                // has zero length until the mouse moves.
                if ((currentMode == EditMode.AddLine || currentMode == EditMode.Rectangle || currentMode == EditMode.AddSlope || currentMode == EditMode.Ellipse))
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        isDraggingNewElement = true;
                        PointD sPt = GetSnappedPoint(clickPt, 12.0 / zoomFactor);
                        dragStartLogicalPt = sPt ?? clickPt; dragCurrentLogicalPt = dragStartLogicalPt;
                    }
                }
                else if (currentMode == EditMode.Polygon)
                {
                    // Each left press appends a snapped vertex to polyPoints, and a right press
                    // calls FinishPolygonDrawing; the canvas repaints for both.
                    if (e.Button == MouseButtons.Left) { PointD sPt = GetSnappedPoint(clickPt, 12.0 / zoomFactor); polyPoints.Add(sPt ?? clickPt); isDrawingLineRealtime = true; }
                    else if (e.Button == MouseButtons.Right) FinishPolygonDrawing();
                    canvas.Invalidate();
                }
                else if (currentMode == EditMode.Sansha)
                {
                    // Sansha mode collects three clicks as A, B and C in currentPoints. Only the
                    // third click runs the adjustment, creation and bookkeeping below, and it ends
                    // by clearing the list.
                    if (e.Button == MouseButtons.Left)
                    {
                        PointD sPt = GetSnappedPoint(clickPt, 12.0 / zoomFactor);
                        currentPoints.Add(sPt ?? clickPt);
                        if (currentPoints.Count == 3)
                        {
                            // Measured side lengths are pixel distances divided by scale. They are
                            // the metre values shown in the dialog and used when the user keeps
                            // them.
                            double ideal_AB = CalculateDistance(currentPoints[0], currentPoints[1]) / scale;
                            double ideal_BC = CalculateDistance(currentPoints[1], currentPoints[2]) / scale;
                            double ideal_CA = CalculateDistance(currentPoints[2], currentPoints[0]) / scale;
                            double ret_base = ideal_AB, ret_BC = ideal_BC, ret_CA = ideal_CA;
                            // --- 三角形の内角・余弦定理に基づく座標補正ロジック ---
                            using (Form dialog = new Form() { Width = 320, Height = 220, Text = "三斜辺長の手動調整", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false })
                            {
                                Label lblAB = new Label() { Left = 20, Top = 20, AutoSize = true, Text = "辺AB (底辺 m):" };
                                TextBox txtAB = new TextBox() { Left = 140, Top = 18, Width = 120, Text = ideal_AB.ToString("F2") };
                                Label lblBC = new Label() { Left = 20, Top = 55, AutoSize = true, Text = "辺BC (斜辺 m):" };
                                TextBox txtBC = new TextBox() { Left = 140, Top = 53, Width = 120, Text = ideal_BC.ToString("F2") };
                                Label lblCA = new Label() { Left = 20, Top = 90, AutoSize = true, Text = "辺AC (斜辺 m):" };
                                TextBox txtCA = new TextBox() { Left = 140, Top = 88, Width = 120, Text = ideal_CA.ToString("F2") };
                                Button btnOk = new Button() { Text = "確定", Left = 185, Top = 135, Width = 75, DialogResult = DialogResult.OK };
                                dialog.Controls.AddRange(new Control[] { lblAB, txtAB, lblBC, txtBC, lblCA, txtCA, btnOk });
                                dialog.AcceptButton = btnOk;
                                // Closing the dialog any way other than OK, or entering text that
                                // TryParse rejects, keeps the measured length for that side.
                                // TryParse follows the current culture's number format.
                                if (dialog.ShowDialog() == DialogResult.OK)
                                {
                                    if (double.TryParse(txtAB.Text, out double ab)) ret_base = ab;
                                    if (double.TryParse(txtBC.Text, out double bc)) ret_BC = bc;
                                    if (double.TryParse(txtCA.Text, out double ca)) ret_CA = ca;
                                }
                            }
                            // B is moved along the ray from A so that AB equals the base length
                            // times scale. If A and B coincide (d01_pix is 0), the direction is
                            // undefined and B stays where it was.
                            double pix_c = ret_base * scale;
                            double dx0 = currentPoints[1].X - currentPoints[0].X;
                            double dy0 = currentPoints[1].Y - currentPoints[0].Y;
                            double d01_pix = Math.Sqrt(dx0 * dx0 + dy0 * dy0);
                            if (d01_pix > 0)
                            {
                                currentPoints[1].X = currentPoints[0].X + (dx0 / d01_pix) * pix_c;
                                currentPoints[1].Y = currentPoints[0].Y + (dy0 / d01_pix) * pix_c;
                            }

                            double pix_b = ret_CA * scale;
                            double pix_a = ret_BC * scale;

                            // C is recomputed only when the three lengths satisfy the triangle
                            // inequality. Otherwise C stays at the clicked position, even though B
                            // may already have moved.
                            if (pix_c > 0 && (pix_b + pix_a) >= pix_c && Math.Abs(pix_b - pix_a) <= pix_c)
                            {
                                // The law of cosines gives the angle at A between AB and AC, and C
                                // is then placed at distance AC by rotating the AB direction by
                                // that angle. For example, AB 5, BC 3 and AC 4 give cosBeta =
                                // (25+16−9)/40 = 0.8 and sinBeta 0.6.
                                double cosBeta = (pix_c * pix_c + pix_b * pix_b - pix_a * pix_a) / (2.0 * pix_c * pix_b);
                                double sinBeta = Math.Sqrt(1.0 - Math.Pow(cosBeta, 2.0));
                                double angleBase = Math.Atan2(currentPoints[1].Y - currentPoints[0].Y, currentPoints[1].X - currentPoints[0].X);
                                double angleCA = Math.Atan2(currentPoints[2].Y - currentPoints[0].Y, currentPoints[2].X - currentPoints[0].X);
                                // The sign of the clicked angle from AB to AC, wrapped into −π..π,
                                // decides which side of AB the new C lies on, so the triangle
                                // stays on the side the user clicked.
                                double deltaAngle = angleCA - angleBase;
                                while (deltaAngle < -Math.PI) deltaAngle += Math.PI * 2;
                                while (deltaAngle > Math.PI) deltaAngle -= Math.PI * 2;

                                if (deltaAngle < 0.0) sinBeta = -sinBeta;
                                double newX_C = currentPoints[0].X + pix_b * (cosBeta * Math.Cos(angleBase) - sinBeta * Math.Sin(angleBase));
                                double newY_C = currentPoints[0].Y + pix_b * (cosBeta * Math.Sin(angleBase) + sinBeta * Math.Cos(angleBase));
                                currentPoints[2].X = newX_C;
                                currentPoints[2].Y = newY_C;
                            }

                            // The area uses Heron's formula on the entered lengths and stays 0
                            // when any side is not shorter than the half perimeter. For example,
                            // sides 3, 4 and 5 give s 6 and area √(6·3·2·1) = 6, and with base 3
                            // the stored HeightLen is 6·2/3 = 4.
                            double s = (ret_base + ret_BC + ret_CA) / 2.0;
                            double area = 0;
                            if (s > ret_base && s > ret_BC && s > ret_CA) area = Math.Sqrt(s * (s - ret_base) * (s - ret_BC) * (s - ret_CA));
                            // Each completed triangle takes the next S number from
                            // sanshaNoCounter.
                            sanshaNoCounter++;
                            string autoNo = $"S{sanshaNoCounter}";
                            sanshaHistory.Add(new SanshaTriangleData { Name = autoNo, BaseLen = ret_base, HeightLen = ret_base > 0 ? (area * 2.0 / ret_base) : 0, Area = area });

                            // The three lines, three length labels and the name text all share one
                            // new group id, so select mode treats them as one group. Only the AB
                            // line is flagged IsSanshaBoundary.
                            int gid = ++groupCounter;
                            canvasObjects.Add(new CustomLine(currentPoints[0], currentPoints[1], currentLineStyle, currentLineColor, currentLineThickness) { GroupId = gid, IsSanshaBoundary = true, FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });
                            canvasObjects.Add(new CustomLine(currentPoints[1], currentPoints[2], currentLineStyle, currentLineColor, currentLineThickness) { GroupId = gid, FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });
                            canvasObjects.Add(new CustomLine(currentPoints[2], currentPoints[0], currentLineStyle, currentLineColor, currentLineThickness) { GroupId = gid, FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });
                            // The centroid is passed to CreateDimText as the reference point for
                            // each label, and the triangle's name is drawn in red at that
                            // centroid.
                            double cX = (currentPoints[0].X + currentPoints[1].X + currentPoints[2].X) / 3.0;
                            double cY = (currentPoints[0].Y + currentPoints[1].Y + currentPoints[2].Y) / 3.0;
                            PointD triangleCenter = new PointD(cX, cY);
                            canvasObjects.Add(CreateDimText(currentPoints[0], currentPoints[1], $"{ret_base:F2}m", gid, triangleCenter));
                            canvasObjects.Add(CreateDimText(currentPoints[1], currentPoints[2], $"{ret_BC:F2}m", gid, triangleCenter));
                            canvasObjects.Add(CreateDimText(currentPoints[2], currentPoints[0], $"{ret_CA:F2}m", gid, triangleCenter));
                            canvasObjects.Add(new CustomText(new PointD(cX, cY), autoNo, Color.Red, fontSize, false) { GroupId = gid });
                            // currentPoints is cleared so the next three clicks start a new
                            // triangle, and then the total area, the table and the undo state are
                            // updated in that order.
                            currentPoints.Clear(); RecalculateTotalArea(); UpdateTableIfExists(); SaveStateForUndo(true);
                        }
                    }
                    canvas.Invalidate();
                }
                else if (currentMode == EditMode.AddText)
                {
                    // The text is placed at the unsnapped click point; empty or whitespace-only
                    // input, or closing the dialog, adds nothing.
                    using (Form dialog = new Form())
                    {
                        dialog.Width = 350; dialog.Height = 150; dialog.Text = "文字入力"; dialog.StartPosition = FormStartPosition.CenterParent;
                        Label lbl = new Label() { Left = 20, Top = 20, AutoSize = true, Text = "配置する文字列:" }; TextBox txt = new TextBox() { Left = 20, Top = 45, Width = 280 }; Button btnOk = new Button() { Text = "確定", Left = 225, Top = 80, Width = 75, DialogResult = DialogResult.OK };
                        dialog.Controls.AddRange(new Control[] { lbl, txt, btnOk }); dialog.AcceptButton = btnOk;
                        if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(txt.Text))
                        {
                            canvasObjects.Add(new CustomText(clickPt, txt.Text, currentLineColor, fontSize, false) { FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity }); SaveStateForUndo(true);
                        }
                    }
                    canvas.Invalidate();
                }
                else if (currentMode == EditMode.AddImage)
                {
                    // The last used image folder is kept in a text file under the user's
                    // ApplicationData folder. When that file is missing, the Pictures folder is
                    // the start location.
                    string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "chiseki_image_dir.txt");
                    string defaultPath = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    using (OpenFileDialog dlg = new OpenFileDialog { Filter = "画像ファイル|*.png;*.jpg;*.jpeg;*.bmp", InitialDirectory = defaultPath, RestoreDirectory = true })
                    {
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            // A failure to write the folder file is ignored, so remembering the
                            // folder never stops the image from loading.
                            try { File.WriteAllText(settingsPath, Path.GetDirectoryName(dlg.FileName)); } catch { }
                            Image image;
                            // A file that cannot be decoded shows an error and returns before
                            // anything is added or the canvas repaints.
                            try { image = Image.FromFile(dlg.FileName); }
                            catch (Exception ex) { MessageBox.Show($"画像の読み込み中にエラーが発生しました。\n詳細: {ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                            // The image starts at half its pixel size, so 800×600 becomes 400×300.
                            // It has angle 0 and takes its opacity from trkOpacity as a 0–1
                            // fraction, so 80 becomes 0.8.
                            CustomImage imgObj = new CustomImage(clickPt, image, dlg.FileName, image.Width * 0.5, image.Height * 0.5, 0f, trkOpacity.Value / 100f);
                            canvasObjects.Add(imgObj);
                            SaveStateForUndo(true);
                        }
                    }
                    canvas.Invalidate();
                }
                else if (currentMode == EditMode.Delete)
                {
                    // Delete tests small objects from the end of the list backward first, then
                    // falls back to FindCustomLineAt; only one object is deleted per click.
                    double threshold = 12.0 / zoomFactor; ILayerObject toDelete = null;
                    for (int i = canvasObjects.Count - 1; i >= 0; i--)
                    {
                        ILayerObject obj = canvasObjects[i]; if (!IsObjectVisible(obj)) continue;
                        if (obj is CustomText t && t.ContainsPoint(clickPt, 5.0)) { toDelete = obj; break; }
                        if (obj is SanshaTableObject tObj && tObj.ContainsPoint(clickPt)) { toDelete = obj; break; }
                        if (obj is CustomBoundaryMark mObj && CalculateDistance(clickPt, mObj.Pos) < threshold) { toDelete = obj; break; }
                        // With chkLockImage checked, a hit image is skipped and the search
                        // continues to objects earlier in the list.
                        if (obj is CustomImage img && img.ContainsPoint(clickPt)) { if (chkLockImage.Checked) continue; else { toDelete = obj; break; } }
                    }
                    if (toDelete == null) toDelete = FindCustomLineAt(clickPt, threshold);
                    if (toDelete != null) ExecuteDeleteObject(toDelete);
                    canvas.Invalidate();
                }
            }
        }
    }
}
