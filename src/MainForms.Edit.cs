/*
 * Editing actions for the drawing canvas: moving objects back in the drawing order, shifting them,
 * copying, pasting and deleting single objects or whole groups, enabling context-menu items,
 * closing a drawn polygon with an area label, zooming around the cursor and re-editing text. The
 * methods share the canvasObjects list, whose order is the layer order, plus groupCounter,
 * copiedObjectsList, selectedObject and isSingleSelected. The last flag decides whether a grouped
 * object is treated alone or with its group. Changing actions end by calling
 * SaveStateForUndo(true) and then canvas.Invalidate().
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace かんたん地積測量図ver1_08
{
    public partial class MainForms : Form
    {
        #region ヘルパーメソッド
        private void MoveBackward(object selected)
        {
            if (selected == null) return;
            List<ILayerObject> targets = GetTargetObjects(selected);
            if (targets.Count == 0) return;

            // The block moves as a unit, starting from whichever target sits earliest in the list.
            // At index 0 it is already at the back, so nothing happens.
            int firstIdx = canvasObjects.FindIndex(o => targets.Contains(o));
            if (firstIdx > 0)
            {
                ILayerObject prevObj = canvasObjects[firstIdx - 1];
                // The neighbour is expanded to its own targets so the selection jumps past it as a
                // whole. Example: [A, B1, B2, C] with targets [C], where the neighbour's targets
                // begin with B1, gives [A, C, B1, B2].
                List<ILayerObject> prevTargets = GetTargetObjects(prevObj);

                foreach (var t in targets) canvasObjects.Remove(t);
                int newIdx = canvasObjects.IndexOf(prevTargets[0]);
                // Targets are reinserted in the order GetTargetObjects returned them.
                canvasObjects.InsertRange(newIdx, targets);

                SaveStateForUndo(true);
                canvas.Invalidate();
            }
        }

        private void ShiftGroupObjectsIncremental(int gId, double dx, double dy)
        {
            // Polygon lines made by FinishPolygonDrawing share PointD objects between neighbouring
            // edges. Without this set, a shared vertex would be moved twice. It relies on PointD
            // equality to recognise a shared endpoint.
            HashSet<PointD> updatedNodes = new HashSet<PointD>();
            foreach (var obj in canvasObjects)
            {
                if (obj.GroupId != gId) continue;
                if (obj is CustomLine l)
                {
                    if (!updatedNodes.Contains(l.Start)) { l.Start.X += dx; l.Start.Y += dy; updatedNodes.Add(l.Start); }
                    if (!updatedNodes.Contains(l.End)) { l.End.X += dx; l.End.Y += dy; updatedNodes.Add(l.End); }
                }
                else if (obj is CustomSlope s)
                {
                    if (!updatedNodes.Contains(s.Start)) { s.Start.X += dx; s.Start.Y += dy; updatedNodes.Add(s.Start); }
                    if (!updatedNodes.Contains(s.End)) { s.End.X += dx; s.End.Y += dy; updatedNodes.Add(s.End); }
                }
                else if (obj is CustomText txt) { txt.Pos.X += dx; txt.Pos.Y += dy; }
                else if (obj is CustomImage img) { img.Pos.X += dx; img.Pos.Y += dy; }
                else if (obj is CustomBoundaryMark mark) { mark.Pos.X += dx; mark.Pos.Y += dy; }
                else if (obj is CustomEllipse ell) { ell.Pos.X += dx; ell.Pos.Y += dy; }
                else if (obj is SanshaTableObject tbl) { tbl.Pos.X += dx; tbl.Pos.Y += dy; }
            }
        }

        /// <summary>
        /// Unlike the group version, there is no shared-point check; it is used here on freshly
        /// cloned objects. Types not listed are left unmoved.
        /// </summary>
        private void ShiftObjectIncremental(object obj, double dx, double dy)
        {
            if (obj is CustomLine l) { l.Start.X += dx; l.Start.Y += dy; l.End.X += dx; l.End.Y += dy; }
            else if (obj is CustomSlope s) { s.Start.X += dx; s.Start.Y += dy; s.End.X += dx; s.End.Y += dy; }
            else if (obj is CustomText txt) { txt.Pos.X += dx; txt.Pos.Y += dy; }
            else if (obj is CustomImage img) { img.Pos.X += dx; img.Pos.Y += dy; }
            else if (obj is CustomBoundaryMark mark) { mark.Pos.X += dx; mark.Pos.Y += dy; }
            else if (obj is CustomEllipse ell) { ell.Pos.X += dx; ell.Pos.Y += dy; }
            else if (obj is SanshaTableObject tbl) { tbl.Pos.X += dx; tbl.Pos.Y += dy; }
        }

        private void ExecuteCopyObject(object obj)
        {
            if (obj == null) return;
            // The clipboard is cleared even when obj is not an ILayerObject, so copying a foreign
            // object empties it.
            copiedObjectsList.Clear();
            ILayerObject layObj = obj as ILayerObject;
            if (layObj != null)
            {
                copiedOrigGroupId = layObj.GroupId;
                if (copiedOrigGroupId != -1 && !isSingleSelected)
                {
                    foreach (var o in canvasObjects)
                        if (o.GroupId == copiedOrigGroupId) copiedObjectsList.Add(o.Clone());
                }
                else
                    copiedObjectsList.Add(layObj.Clone());
            }
        }

        private void ExecutePasteObject()
        {
            if (copiedObjectsList.Count == 0) return;
            // Each paste offsets by 30 from the stored copies, which are never shifted themselves.
            // An object copied at (100, 100) therefore pastes at (130, 130) every time.
            double shift = 30;

            int newGId = -1;
            // isSingleSelected is read again at paste time, so the pasted objects get a fresh
            // group id only if that mode still allows group handling.
            if (copiedOrigGroupId != -1 && !isSingleSelected)
            {
                newGId = ++groupCounter;
            }

            ILayerObject firstPasted = null;
            foreach (var objInList in copiedObjectsList)
            {
                // Cloning again gives every paste its own independent objects, leaving the
                // clipboard reusable.
                ILayerObject newCopy = objInList.Clone();
                newCopy.GroupId = newGId;
                ShiftObjectIncremental(newCopy, shift, shift);
                canvasObjects.Add(newCopy);
                if (firstPasted == null) firstPasted = newCopy;
            }

            selectedObject = firstPasted;
            RecalculateTotalArea();
            SaveStateForUndo(true);
            canvas.Invalidate();
        }

        private void ExecuteDeleteObject(object obj)
        {
            ILayerObject layObj = obj as ILayerObject;
            if (layObj != null)
            {
                // When group handling applies, the whole group goes, along with matching
                // sanshaHistory entries.
                if (layObj.GroupId != -1 && !isSingleSelected)
                {
                    string targetSanshaName = "";
                    foreach (var o in canvasObjects)
                    {
                        // The first plain text in the group that is not a dimension label supplies
                        // the name used to match history entries.
                        if (o is CustomText txt && txt.GroupId == layObj.GroupId && !txt.IsSanshaDimension)
                        {
                            targetSanshaName = txt.Text;
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(targetSanshaName))
                        sanshaHistory.RemoveAll(h => h.Name == targetSanshaName);

                    canvasObjects.RemoveAll(o => o.GroupId == layObj.GroupId);
                }
                else
                {
                    canvasObjects.Remove(layObj);
                }
            }
            // The selection is cleared only if the deleted object itself was selected. Undo is
            // saved even when nothing was removed.
            if (selectedObject == obj) selectedObject = null;
            RecalculateTotalArea();
            SaveStateForUndo(true);
            canvas.Invalidate();
        }
        #endregion

        #region コンテキストメニュー Opening イベント
        private void ContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling outside SelectEdit stops the menu from appearing at all.
            if (currentMode != EditMode.SelectEdit)
            {
                e.Cancel = true;
                return;
            }

            bool hasSelection = (selectedObject != null);
            int hitGroupId = hasSelection ? GetGroupIdOfObject(selectedObject) : -1;

            contextMenu.Items[0].Enabled = hasSelection;
            contextMenu.Items[1].Enabled = (copiedObjectsList.Count > 0);
            contextMenu.Items[2].Enabled = hasSelection;

            // Items 4 and 5 act on groups, so they need a grouped selection and group handling
            // enabled.
            contextMenu.Items[4].Enabled = (hitGroupId != -1 && !isSingleSelected);

            contextMenu.Items[5].Enabled = (hitGroupId != -1 && !isSingleSelected);

            contextMenu.Items[7].Enabled = hasSelection;
            contextMenu.Items[8].Enabled = hasSelection;
            contextMenu.Items[9].Enabled = hasSelection;
            contextMenu.Items[10].Enabled = hasSelection;
        }
        #endregion

        #region 多角形確定・ズーム・ダブルクリック
        private void FinishPolygonDrawing()
        {
            // With fewer than three points nothing is created, but the points are still discarded
            // below.
            if (polyPoints.Count >= 3)
            {
                // All edges and the area label share one new group id, so they later move, copy
                // and delete together.
                int gId = ++groupCounter;
                double sumArea = 0;
                double sumX = 0;
                double sumY = 0;

                for (int i = 0; i < polyPoints.Count; i++)
                {
                    PointD p1 = polyPoints[i];
                    PointD p2 = polyPoints[(i + 1) % polyPoints.Count];
                    // Shoelace terms; the modulo closes the ring back to the first point. Square
                    // (0,0),(10,0),(10,10),(0,10): the terms are 0, 100, 100 and 0, giving 200 and
                    // an area of 100 after halving.
                    sumArea += (p1.X * p2.Y - p2.X * p1.Y);
                    sumX += p1.X;
                    sumY += p1.Y;

                    // Consecutive lines receive the same PointD instances, so edges share their
                    // vertices.
                    canvasObjects.Add(new CustomLine(p1, p2, currentLineStyle, currentLineColor, currentLineThickness) { GroupId = gId, FillColor = currentFillColor, FillPattern = currentFillPattern, FillOpacity = currentFillOpacity });
                }

                sumArea = Math.Abs(sumArea) / 2.0;
                // Dividing by scale squared converts canvas area to real area, treating scale as
                // canvas units per real unit.
                double realArea = sumArea / (scale * scale);
                // 0.3025 converts square metres to tsubo.
                double tsubo = realArea * 0.3025;

                // The label goes at the average of the vertices, which for irregular shapes is not
                // the true centroid.
                double cx = sumX / polyPoints.Count;
                double cy = sumY / polyPoints.Count;

                canvasObjects.Add(new CustomText(
                    new PointD(cx, cy),
                    $"{realArea:F2} ㎡\n({tsubo:F2} 坪)",
                    Color.Blue, fontSize, true
                )
                { GroupId = gId });
                UpdatePolygonDimensions(gId);
                SaveStateForUndo(true);
            }
            polyPoints.Clear();
            isDrawingLineRealtime = false;
            canvas.Invalidate();
        }

        private void Canvas_MouseWheel(object sender, MouseEventArgs e)
        {
            float mx = e.X, my = e.Y;
            // This is the world point under the cursor before zooming; the pan is recomputed below
            // so it stays under the cursor.
            double wx = (mx - panOffset.X) / zoomFactor;
            double wy = (my - panOffset.Y) / zoomFactor;

            float stepRate = 0.07f;
            // Each wheel event changes zoom by a fixed 0.07, regardless of Delta's size, clamped
            // to 0.1–6.0.
            if (e.Delta > 0) zoomFactor = Math.Min(6.0f, zoomFactor + stepRate);
            else zoomFactor = Math.Max(0.1f, zoomFactor - stepRate);

            lblZoom.Text = string.Format("{0}%", (int)(zoomFactor * 100f));
            // Example: cursor at 200, pan 0, zoom 1 gives wx = 200. Zooming to 1.07 sets pan to
            // 200 − 214 = −14, and −14 + 200 × 1.07 = 200.
            panOffset.X = (float)(mx - (wx * zoomFactor));
            panOffset.Y = (float)(my - (wy * zoomFactor));
            canvas.Invalidate();
        }

        private void BtnZoomReset_Click(object sender, EventArgs e)
        {
            zoomFactor = 0.7f;
            lblZoom.Text = "70%";
            double paperCenterX = paperSizePixels.Width / 2.0;
            double paperCenterY = paperSizePixels.Height / 2.0;
            // These offsets centre the paper in the canvas at 70% zoom.
            panOffset.X = (float)((canvas.Width / 2.0) - (paperCenterX * zoomFactor));
            panOffset.Y = (float)((canvas.Height / 2.0) - (paperCenterY * zoomFactor));
            canvas.Invalidate();
        }

        private void Canvas_DoubleClick(object sender, EventArgs e)
        {
            if (currentMode != EditMode.SelectEdit || selectedObject == null) return;
            if (selectedObject is CustomText txt)
            {
                using (var inputForm = new Form { Width = 350, Height = 150, Text = "文字の再編集", StartPosition = FormStartPosition.CenterParent })
                {
                    var lbl = new Label { Left = 20, Top = 20, AutoSize = true, Text = "配置する文字列:" };
                    var txtInput = new TextBox { Left = 20, Top = 45, Width = 280, Text = txt.Text };
                    var btnOk = new Button { Text = "更新", Left = 225, Top = 80, Width = 75, DialogResult = DialogResult.OK };
                    inputForm.Controls.AddRange(new Control[] { lbl, txtInput, btnOk }); inputForm.AcceptButton = btnOk;
                    // Blank or whitespace-only input leaves the text unchanged and saves no undo
                    // state.
                    if (inputForm.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(txtInput.Text))
                    {
                        txt.Text = txtInput.Text;
                        SaveStateForUndo(true);
                        canvas.Invalidate();
                    }
                }
            }
        }
        #endregion
    }
}
