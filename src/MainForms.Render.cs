/*
 * Paints the drawing canvas. DrawAllCanvasObjects walks canvasObjects in list order. On screen it
 * first lays down the paper sheet, an optional grid and the layout frame. Then, for each visible
 * object, it paints any fill before handing the object to RenderObject: ellipse fills, and polygon
 * fills built from line groups once per group. RenderObject dispatches on the concrete type to
 * draw outlines, symbols, text, tables and selection handles. Both methods read the form's shared
 * scale, fontSize and paperSizePixels fields, and RenderObject writes measured text sizes back
 * into CustomText objects while painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace かんたん地積測量図ver1_08
{
    public partial class MainForms : Form
    {
        /// <summary>
        /// Draws one object by testing its runtime type against each known class in turn; an object
        /// matching none of them draws nothing. When isSelected is true, outlines switch to blue
        /// and handles are added. Rotated shapes are drawn around their Pos centre inside a saved
        /// Graphics state. That state is restored before handles are drawn, so handle points
        /// returned by the object's own methods are used in the caller's canvas coordinates.
        /// </summary>
        private void RenderObject(Graphics g, ILayerObject obj, bool isSelected)
        {
            if (obj is CustomImage img)
            {
                // Pos is the image centre: translating there and rotating by Angle (degrees) lets
                // the destination rectangle below be laid out symmetrically around the origin.
                var s = g.Save();
                g.TranslateTransform((float)img.Pos.X, (float)img.Pos.Y);
                g.RotateTransform(img.Angle);
                using (var ia = new ImageAttributes())
                {
                    // A new ColorMatrix starts as the identity, so setting only Matrix33 scales
                    // the alpha channel; an Opacity of 0.5 draws every pixel at half its own
                    // alpha.
                    var cm = new ColorMatrix { Matrix33 = img.Opacity };
                    ia.SetColorMatrix(cm);
                    // The whole source bitmap is stretched into a Width by Height box centred on
                    // the origin; the int casts truncate, so a width of 100.7 gives a box from -50
                    // spanning 100 pixels.
                    g.DrawImage(img.Img, new Rectangle((int)(-img.Width / 2), (int)(-img.Height / 2), (int)img.Width, (int)img.Height), 0, 0, img.Img.Width, img.Img.Height, GraphicsUnit.Pixel, ia);
                }
                // Restoring here keeps the image transform from leaking into the selection drawing
                // and into every object drawn after this one.
                g.Restore(s);

                if (isSelected)
                {
                    var sel = g.Save();
                    g.TranslateTransform((float)img.Pos.X, (float)img.Pos.Y);
                    g.RotateTransform(img.Angle);
                    using (var pen = new Pen(Color.Blue, 1.2f) { DashStyle = DashStyle.Dash })
                    {
                        g.DrawRectangle(pen, (float)(-img.Width / 2), (float)(-img.Height / 2), (float)img.Width, (float)img.Height);
                    }
                    // A stem from the midpoint of the top edge up 30 units, drawn in the rotated
                    // frame so it tilts with the image.
                    g.DrawLine(Pens.Blue, 0, (float)(-img.Height / 2), 0, (float)(-img.Height / 2 - 30));
                    g.Restore(sel);
                    // The rotation handle and the four corner handles are drawn after the restore,
                    // so their 12-unit circles and squares stay axis-aligned instead of turning
                    // with the image.
                    var rh = img.GetRotateHandlePoint();
                    g.FillEllipse(Brushes.Blue, (float)rh.X - 6, (float)rh.Y - 6, 12, 12);
                    g.DrawEllipse(Pens.White, (float)rh.X - 6, (float)rh.Y - 6, 12, 12);
                    // Corners are given as offsets from the centre in the order top-left,
                    // top-right, bottom-right, bottom-left of the unrotated box.
                    var corners = new PointD[] {
                        img.GetCornerPoint(-img.Width/2, -img.Height/2), img.GetCornerPoint(img.Width/2, -img.Height/2),
                        img.GetCornerPoint(img.Width/2, img.Height/2), img.GetCornerPoint(-img.Width/2, img.Height/2)
                    };
                    foreach (var c in corners) { g.FillRectangle(Brushes.DeepSkyBlue, (float)c.X - 6, (float)c.Y - 6, 12, 12); g.DrawRectangle(Pens.White, (float)c.X - 6, (float)c.Y - 6, 12, 12); }
                }
            }
            else if (obj is CustomEllipse ell)
            {
                // Same centred, rotated frame as images; any fill for this ellipse is painted by
                // DrawAllCanvasObjects before this outline is drawn.
                var s = g.Save();
                g.TranslateTransform((float)ell.Pos.X, (float)ell.Pos.Y);
                g.RotateTransform(ell.Angle);
                // A selected ellipse drops its own colour and draws blue, keeping its own
                // thickness and dash style.
                using (Pen p = new Pen(isSelected ? Color.Blue : ell.LineColor, ell.Thickness))
                {
                    // The 1-on, 1-off pattern is measured in pen widths, so a 3-wide pen gives
                    // 3-unit dashes and gaps; other styles keep the solid default.
                    if (ell.Style == LineType.Dash) p.DashStyle = DashStyle.Dash;
                    else if (ell.Style == LineType.FineDash) p.DashPattern = new float[] { 1, 1 };
                    g.DrawEllipse(p, (float)(-ell.Width / 2), (float)(-ell.Height / 2), (float)ell.Width, (float)ell.Height);
                }
                g.Restore(s);

                // Selection decoration matches the image case: a dashed bounding box and a stem in
                // the rotated frame, then rotation and corner handles in canvas coordinates.
                if (isSelected)
                {
                    var sel = g.Save();
                    g.TranslateTransform((float)ell.Pos.X, (float)ell.Pos.Y);
                    g.RotateTransform(ell.Angle);
                    using (var pen = new Pen(Color.Blue, 1.2f) { DashStyle = DashStyle.Dash })
                    {
                        g.DrawRectangle(pen, (float)(-ell.Width / 2), (float)(-ell.Height / 2), (float)ell.Width, (float)ell.Height);
                    }
                    g.DrawLine(Pens.Blue, 0, (float)(-ell.Height / 2), 0, (float)(-ell.Height / 2 - 30));
                    g.Restore(sel);
                    var rh = ell.GetRotateHandlePoint();
                    g.FillEllipse(Brushes.Blue, (float)rh.X - 6, (float)rh.Y - 6, 12, 12);
                    g.DrawEllipse(Pens.White, (float)rh.X - 6, (float)rh.Y - 6, 12, 12);
                    var corners = new PointD[] {
                        ell.GetCornerPoint(-ell.Width/2, -ell.Height/2), ell.GetCornerPoint(ell.Width/2, -ell.Height/2),
                        ell.GetCornerPoint(ell.Width/2, ell.Height/2), ell.GetCornerPoint(-ell.Width/2, ell.Height/2)
                    };
                    foreach (var c in corners) { g.FillRectangle(Brushes.DeepSkyBlue, (float)c.X - 6, (float)c.Y - 6, 12, 12); g.DrawRectangle(Pens.White, (float)c.X - 6, (float)c.Y - 6, 12, 12); }
                }
            }
            else if (obj is CustomLine l)
            {
                // Arrow and Dimension lines match neither dash test below, so they always draw
                // with a solid pen.
                using (Pen p = new Pen(isSelected ? Color.Blue : l.LineColor, l.Thickness))
                {
                    if (l.Style == LineType.Dash) p.DashStyle = DashStyle.Dash;
                    else if (l.Style == LineType.FineDash) p.DashPattern = new float[] { 1, 1 };

                    if (l.Style == LineType.Arrow)
                    {
                        g.DrawLine(p, (float)l.Start.X, (float)l.Start.Y, (float)l.End.X, (float)l.End.Y);
                        // Arrowhead: two points 10 units back from End, at 30 degrees either side
                        // of the line direction. For a line running left to right (angle 0) they
                        // land at End.X - 8.66 with Y offsets of +5 and -5, and the triangle is
                        // filled in the line's colour.
                        double arrowAngle = Math.Atan2(l.End.Y - l.Start.Y, l.End.X - l.Start.X);
                        int arrowLength = 10;
                        PointF arrowP1 = new PointF((float)(l.End.X - arrowLength * Math.Cos(arrowAngle - Math.PI / 6)), (float)(l.End.Y - arrowLength * Math.Sin(arrowAngle - Math.PI / 6)));
                        PointF arrowP2 = new PointF((float)(l.End.X - arrowLength * Math.Cos(arrowAngle + Math.PI / 6)), (float)(l.End.Y - arrowLength * Math.Sin(arrowAngle + Math.PI / 6)));
                        using (var ab = new SolidBrush(isSelected ? Color.Blue : l.LineColor)) { g.FillPolygon(ab, new[] { new PointF((float)l.End.X, (float)l.End.Y), arrowP1, arrowP2 }); }
                    }
                    else if (l.Style == LineType.Dimension)
                    {
                        // 1. 寸法線本体の描画
                        g.DrawLine(p, (float)l.Start.X, (float)l.Start.Y, (float)l.End.X, (float)l.End.Y);

                        // 2. 端点のT字マーキング描画
                        double dx = l.End.X - l.Start.X;
                        double dy = l.End.Y - l.Start.Y;
                        // Length in canvas pixels; dividing it by scale further down turns it into
                        // metres for the label.
                        double len = Math.Sqrt(dx * dx + dy * dy);

                        // A zero-length dimension line has no direction, so it gets no T-bars and
                        // no label, only the degenerate segment.
                        if (len > 0)
                        {
                            // 法線ベクトル（T字の横棒を寸法線に垂直に配置）
                            double nx = -dy / len;
                            // For a horizontal line with dx = 100 and dy = 0, the normal is (0,
                            // 1), so each T-bar runs 6 units up and 6 down from its endpoint.
                            double ny = dx / len;

                            // T字の横棒のハーフ長さ
                            float tHalf = 6f;

                            // 始点と終点に垂直なT字横棒を描画
                            g.DrawLine(p, (float)(l.Start.X - nx * tHalf), (float)(l.Start.Y - ny * tHalf), (float)(l.Start.X + nx * tHalf), (float)(l.Start.Y + ny * tHalf));
                            g.DrawLine(p, (float)(l.End.X - nx * tHalf), (float)(l.End.Y - ny * tHalf), (float)(l.End.X + nx * tHalf), (float)(l.End.Y + ny * tHalf));

                            // 3. 回転中心点（線分の中点）を計算して文字を描画
                            // 文字が上下反転しないよう、angle を -90度～90度 の範囲に正規化する
                            double midX = (l.Start.X + l.End.X) / 2.0;
                            double midY = (l.Start.Y + l.End.Y) / 2.0;
                            
                            // With scale at its default of about 15.12 pixels per metre, a
                            // 151.18-pixel line reads "10.00m"; F2 follows the current culture's
                            // decimal separator.
                            string dimLength = (len / scale).ToString("F2") + "m";

                            // 線分の角度を計算し、常に水平が左から右になるよう調整
                            float textAngle = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
                            // A line drawn right to left has angle 180, which becomes 0 here, so
                            // its label reads the same as for the reverse direction; -135 becomes
                            // 45.
                            if (textAngle > 90f) textAngle -= 180f;
                            if (textAngle < -90f) textAngle += 180f;

                            // オフセット位置を計算（線分の上側に 10 ピクセル配置）
                            double offsetX = nx * 10;
                            double offsetY = ny * 10;
                            // Screen Y grows downward, so a positive Y offset would put the label
                            // below the line and the normal is flipped. In the horizontal example,
                            // (0, 10) becomes (0, -10). A line drawn straight down has the normal
                            // (-1, 0) and offsetY 0, so it is not flipped and the label sits 10
                            // units to its left.
                            if (offsetY > 0)
                            {
                                offsetX = -offsetX;
                                offsetY = -offsetY;
                            }

                            var oldTransform = g.Save();
                            g.TranslateTransform((float)(midX + offsetX), (float)(midY + offsetY));
                            g.RotateTransform(textAngle);

                            // The label always uses the form-wide fontSize, centred on the offset
                            // point in the rotated frame.
                            using (Font dimFont = new Font("MS UI Gothic", fontSize))
                            {
                                using (StringFormat dimFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                                {
                                    using (Brush dimBrush = new SolidBrush(isSelected ? Color.Blue : l.LineColor))
                                    {
                                        g.DrawString(dimLength, dimFont, dimBrush, 0, 0, dimFormat);
                                    }
                                }
                            }
                            g.Restore(oldTransform);
                        }
                    }
                    else
                    {
                        // Solid, Dash and FineDash lines are plain segments; only Arrow and
                        // Dimension add decorations.
                        g.DrawLine(p, (float)l.Start.X, (float)l.Start.Y, (float)l.End.X, (float)l.End.Y);
                    }
                }
            }
            else if (obj is CustomSlope slope)
            {
                // The slope symbol is three bars perpendicular to Start→End, shrinking away from
                // Start, plus a stem from the third bar to End. Every size derives from the
                // segment length, so a zero-length symbol draws nothing.
                using (Pen p = new Pen(isSelected ? Color.Blue : slope.LineColor, slope.Thickness))
                {
                    double dx = slope.End.X - slope.Start.X;
                    double dy = slope.End.Y - slope.Start.Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len > 0)
                    {
                        double dirX = dx / len;
                        double dirY = dy / len;
                        double ppX = -dirY;
                        double ppY = dirX;

                        // 伸縮倍率（SymbolScale）を適用したサイズ計算
                        double currentScale = slope.SymbolScale > 0 ? slope.SymbolScale : 1.0;
                        // A SymbolScale of zero or less falls back to 1. Only the bar lengths are
                        // scaled, not the spacing. With len 100 and scale 1, the bars are 120, 80
                        // and 40 units long, centred at 0, 15 and 30 units along the segment, and
                        // the stem runs from 30 to End.
                        double lenA = len * 1.2 * currentScale;
                        double lenB = len * 0.8 * currentScale;
                        double lenC = len * 0.4 * currentScale;
                        double dist1 = len * 0.15;
                        double dist2 = len * 0.3;

                        // 長さaの線分
                        g.DrawLine(p, (float)(slope.Start.X - ppX * lenA / 2), (float)(slope.Start.Y - ppY * lenA / 2), (float)(slope.Start.X + ppX * lenA / 2), (float)(slope.Start.Y + ppY * lenA / 2));

                        // 長さbの線分
                        double p1X = slope.Start.X + dirX * dist1;
                        double p1Y = slope.Start.Y + dirY * dist1;
                        g.DrawLine(p, (float)(p1X - ppX * lenB / 2), (float)(p1Y - ppY * lenB / 2), (float)(p1X + ppX * lenB / 2), (float)(p1Y + ppY * lenB / 2));

                        // 長さcの線分
                        double p2X = slope.Start.X + dirX * dist2;
                        double p2Y = slope.Start.Y + dirY * dist2;
                        g.DrawLine(p, (float)(p2X - ppX * lenC / 2), (float)(p2Y - ppY * lenC / 2), (float)(p2X + ppX * lenC / 2), (float)(p2Y + ppY * lenC / 2));

                        // 縦棒（高さ方向線分）
                        g.DrawLine(p, (float)p2X, (float)p2Y, (float)slope.End.X, (float)slope.End.Y);
                    }
                }
            }
            else if (obj is CustomBoundaryMark mark)
            {
                // Size is a radius: a circle of diameter 2 × Size with a cross through Pos, so
                // Size 3.5 gives a 7-unit circle. The selection box sits 2 units outside it.
                float s = (float)mark.Size;
                using (Pen p = new Pen(isSelected ? Color.Blue : mark.Color, 1.5f))
                {
                    g.DrawEllipse(p, (float)mark.Pos.X - s, (float)mark.Pos.Y - s, s * 2, s * 2);
                    g.DrawLine(p, (float)mark.Pos.X - s, (float)mark.Pos.Y, (float)mark.Pos.X + s, (float)mark.Pos.Y);
                    g.DrawLine(p, (float)mark.Pos.X, (float)mark.Pos.Y - s, (float)mark.Pos.X, (float)mark.Pos.Y + s);
                }
                if (isSelected) g.DrawRectangle(Pens.Blue, (float)mark.Pos.X - s - 2, (float)mark.Pos.Y - s - 2, s * 2 + 4, s * 2 + 4);
            }
            else if (obj is CustomText txt)
            {
                // Text is centred on Pos and rotated by Angle; a LocalFontSize of zero or less
                // falls back to the global fontSize.
                var s = g.Save();
                g.TranslateTransform((float)txt.Pos.X, (float)txt.Pos.Y);
                g.RotateTransform(txt.Angle);
                float fsize = txt.LocalFontSize > 0 ? txt.LocalFontSize : fontSize;
                using (Font f = new Font("MS UI Gothic", fsize, txt.IsBold ? FontStyle.Bold : FontStyle.Regular))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (Brush b = new SolidBrush(txt.TextColor))
                {
                    g.DrawString(txt.Text, f, b, 0, 0, sf);
                    // Painting also measures the text and stores the result in HitWidth and
                    // HitHeight. The selection boxes below read these, so they track the text and
                    // font used in this same pass.
                    SizeF sz = g.MeasureString(txt.Text, f); txt.HitWidth = sz.Width; txt.HitHeight = sz.Height;
                }
                g.Restore(s);

                if (isSelected)
                {
                    // Texts flagged IsSanshaDimension get only an orange dashed box padded 2 units
                    // per side, with no handle. Other texts get a handle stem and dot plus a tight
                    // blue dashed box.
                    if (txt.IsSanshaDimension)
                    {
                        var selState = g.Save();
                        g.TranslateTransform((float)txt.Pos.X, (float)txt.Pos.Y);
                        g.RotateTransform(txt.Angle);
                        using (Pen pen = new Pen(Color.Orange, 1.2f) { DashStyle = DashStyle.Dash })
                        {
                            g.DrawRectangle(pen, (float)(-txt.HitWidth / 2 - 2), (float)(-txt.HitHeight / 2 - 2), (float)txt.HitWidth + 4, (float)txt.HitHeight + 4);
                        }
                        g.Restore(selState);
                    }
                    else
                    {
                        var rh = txt.GetHandlePoint();
                        g.DrawLine(Pens.Blue, (float)txt.Pos.X, (float)txt.Pos.Y, (float)rh.X, (float)rh.Y); g.FillEllipse(Brushes.Blue, (float)rh.X - 4, (float)rh.Y - 4, 8, 8);
                        var selState = g.Save();
                        g.TranslateTransform((float)txt.Pos.X, (float)txt.Pos.Y);
                        g.RotateTransform(txt.Angle);
                        using (Pen pen = new Pen(Color.Blue, 1.0f) { DashStyle = DashStyle.Dash }) { g.DrawRectangle(pen, (float)(-txt.HitWidth / 2), (float)(-txt.HitHeight / 2), (float)txt.HitWidth, (float)txt.HitHeight); }
                        g.Restore(selState);
                    }
                }
            }
            else if (obj is SanshaTableObject sansha)
            {
                // Table layout is fixed: columns at x offsets 10 or 15, 95, 155 and 215, header
                // rules at 24 and 46, and rows from 52 in steps of 24. The frame uses
                // sansha.Height as given, independent of the row count.
                float tx = (float)sansha.Pos.X, ty = (float)sansha.Pos.Y, tw = (float)sansha.Width;
                using (Font titleFont = new Font("MS UI Gothic", fontSize + 1, FontStyle.Bold), tableFont = new Font("MS UI Gothic", fontSize), boldFont = new Font("MS UI Gothic", fontSize, FontStyle.Bold))
                {
                    g.FillRectangle(Brushes.White, tx, ty, tw, (float)sansha.Height);
                    g.DrawRectangle(Pens.Black, tx, ty, tw, (float)sansha.Height);
                    g.DrawString("求積表", titleFont, Brushes.Black, tx + 10, ty + 6);
                    g.DrawLine(Pens.Black, tx, ty + 24, tx + tw, ty + 24);
                    g.DrawString("地番 / 番号", tableFont, Brushes.Black, tx + 10, ty + 30);
                    g.DrawString("底辺(m)", tableFont, Brushes.Black, tx + 95, ty + 30);
                    g.DrawString("高さ(m)", tableFont, Brushes.Black, tx + 155, ty + 30);
                    g.DrawString("面積(㎡)", tableFont, Brushes.Black, tx + 215, ty + 30);
                    g.DrawLine(Pens.Black, tx, ty + 46, tx + tw, ty + 46);

                    float rowY = ty + 52;
                    // Each row must hold at least four strings (number, base, height, area); a
                    // shorter row makes the indexer throw.
                    foreach (var row in sansha.Rows)
                    {
                        g.DrawString(row[0], tableFont, Brushes.Black, tx + 15, rowY);
                        g.DrawString(row[1], tableFont, Brushes.Black, tx + 95, rowY);
                        g.DrawString(row[2], tableFont, Brushes.Black, tx + 155, rowY);
                        g.DrawString(row[3], tableFont, Brushes.Black, tx + 215, rowY);
                        rowY += 24f;
                    }
                    // After the loop, rowY is one step past the last row. The rule goes 4 units
                    // above it and the total takes the next slot: with two rows, rows sit at 52
                    // and 76, the rule at 96 and the total at 100; with no rows, the rule is at 48
                    // and the total at 52.
                    g.DrawLine(Pens.Black, tx, rowY - 4, tx + tw, rowY - 4);
                    g.DrawString("合計地積", boldFont, Brushes.Black, tx + 15, rowY);
                    g.DrawString(sansha.TotalAreaText + " ㎡", boldFont, Brushes.Red, tx + 205, rowY);
                }
            }
        }

        /// <summary>
        /// Draws the whole scene in canvasObjects order, so later entries paint over earlier ones.
        /// isOutputMode skips the paper background, the grid and all selection highlighting. A
        /// specificGroupId other than -1 limits drawing to that group's objects and suppresses the
        /// layout frame.
        /// </summary>
        private void DrawAllCanvasObjects(Graphics g, bool isOutputMode, int specificGroupId = -1)
        {
            if (!isOutputMode)
            {
                var paperRect = new Rectangle(0, 0, paperSizePixels.Width, paperSizePixels.Height);
                g.FillRectangle(Brushes.White, paperRect);
                g.DrawRectangle(Pens.DimGray, paperRect);
                if (chkShowGrid.Checked)
                {
                    using (Pen gp = new Pen(Color.FromArgb(100, Color.LightGray), 1) { DashStyle = DashStyle.Dot })
                    {
                        // The grid step is scale pixels, one metre on the ground: about 15.12 px
                        // at 1/250 and 37.8 px at 1/100.
                        double gridStep = scale;
                        for (double x = 0; x < paperSizePixels.Width; x += gridStep) g.DrawLine(gp, (float)x, 0, (float)x, paperSizePixels.Height);
                        for (double y = 0; y < paperSizePixels.Height; y += gridStep) g.DrawLine(gp, 0, (float)y, paperSizePixels.Width, (float)y);
                    }
                }
            }

            if (showLayoutFrame && specificGroupId == -1)
            {
                // The frame is inset 30 pixels from every paper edge, so on the default 1587 by
                // 1123 sheet it is 1527 by 1063.
                double margin = 30.0;
                double frameW = paperSizePixels.Width - margin * 2;
                double frameH = paperSizePixels.Height - margin * 2;
                using (Pen framePen = new Pen(Color.Black, 2f))
                {
                    g.DrawRectangle(framePen, (float)margin, (float)margin, (float)frameW, (float)frameH);
                }
            }

            // renderedGroupIds makes each group's polygon fill happen once, at the position of the
            // group's first line in draw order. Ungrouped lines are collected from the full list,
            // visible or not, because their fill is built from all of them at once.
            HashSet<int> renderedGroupIds = new HashSet<int>();
            var ungroupedFreeLines = new List<CustomLine>();
            foreach (var obj in canvasObjects)
                if (obj is CustomLine l && l.GroupId == -1) ungroupedFreeLines.Add(l);

            // Plays the same role as renderedGroupIds for the single fill pass over ungrouped
            // lines.
            bool freePolyDone = false;
            foreach (var obj in canvasObjects)
            {
                // Hidden objects and, when a group is requested, objects of other groups are
                // skipped for both fill and outline.
                if (!IsObjectVisible(obj) || (specificGroupId != -1 && obj.GroupId != specificGroupId)) continue;

                // The ellipse fill is painted here, before RenderObject draws the outline at the
                // end of this iteration, so the outline sits on top. FillType.None or a
                // transparent colour means no fill.
                if (obj is CustomEllipse ell && ell.FillPattern != FillType.None && ell.FillColor != Color.Transparent)
                {
                    var oldState = g.Save();
                    g.TranslateTransform((float)ell.Pos.X, (float)ell.Pos.Y);
                    g.RotateTransform(ell.Angle);
                    using (var brush = CreateBrush(ell.FillPattern, ell.FillColor, ell.FillOpacity))
                    {
                        g.FillEllipse(brush, (float)(-ell.Width / 2), (float)(-ell.Height / 2), (float)ell.Width, (float)ell.Height);
                    }
                    g.Restore(oldState);
                }
                else if (obj is CustomLine line)
                {
                    if (line.GroupId != -1 && !renderedGroupIds.Contains(line.GroupId))
                    {
                        renderedGroupIds.Add(line.GroupId);
                        // Members are gathered from the full list regardless of visibility or draw
                        // position. With fewer than three lines, no polygon fill is attempted.
                        var groupLines = new List<CustomLine>();
                        foreach (var o in canvasObjects)
                            if (o.GroupId == line.GroupId && o is CustomLine l) groupLines.Add(l);

                        if (groupLines.Count >= 3)
                        {
                            // Each PolyInfo carries the points of one shape and the line whose
                            // fill settings apply. A shape is filled only if that line has a
                            // pattern and a non-transparent colour.
                            List<PolyInfo> allPolys = BuildAllPolygons(groupLines);
                            foreach (var poly in allPolys)
                                if (poly.FillLine.FillPattern != FillType.None && poly.FillLine.FillColor != Color.Transparent)
                                {
                                    using (var brush = CreateBrush(poly.FillLine.FillPattern, poly.FillLine.FillColor, poly.FillLine.FillOpacity))
                                    {
                                        g.FillPolygon(brush, poly.Points);
                                    }
                                }
                        }
                    }
                    else if (line.GroupId == -1 && !freePolyDone && ungroupedFreeLines.Count >= 3)
                    {
                        // Set before building, so later ungrouped lines in the loop skip this
                        // branch and the ungrouped fill runs once per paint.
                        freePolyDone = true;
                        List<PolyInfo> allPolys = BuildAllPolygons(ungroupedFreeLines);
                        foreach (var poly in allPolys)
                            if (poly.FillLine.FillPattern != FillType.None && poly.FillLine.FillColor != Color.Transparent)
                            {
                                using (var brush = CreateBrush(poly.FillLine.FillPattern, poly.FillLine.FillColor, poly.FillLine.FillOpacity))
                                {
                                    g.FillPolygon(brush, poly.Points);
                                }
                            }
                    }
                }

                // Highlighting happens only on screen in SelectEdit mode. It applies to the
                // selected object itself and to every member of the group GetGroupIdOfObject
                // reports for the selection, so a grouped shape lights up as a whole.
                bool sel = !isOutputMode && currentMode == EditMode.SelectEdit && selectedObject == obj;
                if (!isOutputMode && currentMode == EditMode.SelectEdit && obj.GroupId != -1 && selectedObject != null && GetGroupIdOfObject(selectedObject) == obj.GroupId) sel = true;
                RenderObject(g, obj, sel);
            }
        }
    }
}
