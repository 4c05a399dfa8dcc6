/*
 * Handles the form's file and command actions: the close prompt, the title bar, writing canvas
 * objects and triangle history to a pipe-delimited text file, reading such a file back, clearing
 * the drawing, building a table from triangle history, ungrouping, turning a group into an
 * embedded image, resetting drawing state, applying styles and clamping numeric inputs. Most
 * methods share the same form state: canvasObjects, sanshaHistory, selectedObject, isDirty and
 * currentFilePath. PerformSave, export and print only show the trial notice, so isDirty is never
 * cleared by saving. Load and clear rebuild the state, then take an undo snapshot, reset the dirty
 * flag and refresh the title.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Text;

namespace かんたん地積測量図ver1_08
{
    public partial class MainForms : Form
    {
        // ==========================================
        // フォームを閉じる際の未保存チェック
        // ==========================================
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // トライアル制限により、保存ができないため強制的に保存確認を行う
            if (isDirty) // 未保存の変更がある場合
            {
                // Only unsaved changes trigger the prompt, which warns that the data cannot be
                // kept in this edition.
                DialogResult result = MessageBox.Show("【無料お試し版】のため、作成したデータは保存できません。\n現在のデータはすべて失われますが、アプリを終了してもよろしいですか？", "終了の確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (result == DialogResult.Cancel)
                {
                    // Setting Cancel keeps the form open; choosing OK leaves it unset, so closing
                    // goes ahead and the data is dropped.
                    e.Cancel = true; // 閉じる処理をキャンセル
                }
            }
            else
            {
                base.OnFormClosing(e);
            }
        }

        /// <summary>
        /// Used by PerformSave and by the export and print buttons.
        /// </summary>
        private void ShowTrialMessage()
        {
            MessageBox.Show("【無料お試し版の制限】\n\nこの機能は無料お試し版ではご利用いただけません。\n製品版をご購入いただくとご利用可能になります。", "機能制限", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ==========================================
        // タイトルバーの状態更新
        // ==========================================
        private void UpdateTitleBar()
        {
            // A null or empty path shows 新規作成; otherwise only the file name is shown, not its
            // folder.
            string fileName = string.IsNullOrEmpty(currentFilePath) ? "新規作成" : Path.GetFileName(currentFilePath);
            // The asterisk marks unsaved changes, so the title must be refreshed whenever isDirty
            // changes.
            string dirtyMark = isDirty ? "*" : "";
            this.Text = $"かんたん地積測量図ver1.08【無料お試し版】 - [{fileName}]{dirtyMark}";
        }

        // ==========================================
        // ファイルへの保存ロジック（IO処理）
        // ==========================================
        private void SaveDataToFile(string filePath)
        {
            // Each record is one line whose fields are split by '|' and whose first field is a
            // tag; the loader reads fields back by index, so the order written here must match the
            // indices used in BtnLoad_Click.
            StringBuilder sb = new StringBuilder();
            // The CONFIG line is written first and holds scale, font size, paper width and height,
            // and the layout frame flag, which is written as True or False.
            sb.AppendLine($"CONFIG|{scale}|{fontSize}|{paperSizePixels.Width}|{paperSizePixels.Height}|{showLayoutFrame}");

            // Objects are matched by type in this order, and any other type writes nothing. Colors
            // are stored as signed ARGB ints and enums as ints. Text has carriage returns removed
            // and newlines written as a literal backslash-n, which the loader turns back. A table
            // is written as TABLE_START, then one TABLE_ROW per four-column row, then TABLE_END.
            foreach (var obj in canvasObjects)
            {
                // LINE field order: start X, Y, end X, Y, style, color, thickness, group, boundary
                // flag, fill color, fill pattern, fill opacity.
                if (obj is CustomLine l) sb.AppendLine($"LINE|{l.Start.X}|{l.Start.Y}|{l.End.X}|{l.End.Y}|{(int)l.Style}|{l.LineColor.ToArgb()}|{l.Thickness}|{l.GroupId}|{l.IsSanshaBoundary}|{l.FillColor.ToArgb()}|{(int)l.FillPattern}|{l.FillOpacity}");
                else if (obj is CustomEllipse e) sb.AppendLine($"ELLIPSE|{e.Pos.X}|{e.Pos.Y}|{e.Width}|{e.Height}|{e.Angle}|{e.LineColor.ToArgb()}|{e.Thickness}|{(int)e.Style}|{e.GroupId}|{e.FillColor.ToArgb()}|{(int)e.FillPattern}|{e.FillOpacity}");
                else if (obj is CustomText t) { string esc = t.Text.Replace("\r", "").Replace("\n", "\\n"); sb.AppendLine($"TEXT|{t.Pos.X}|{t.Pos.Y}|{esc}|{t.TextColor.ToArgb()}|{t.LocalFontSize}|{t.IsBold}|{t.Angle}|{t.GroupId}|{t.IsSanshaDimension}|{t.FillColor.ToArgb()}|{(int)t.FillPattern}|{t.FillOpacity}"); }
                else if (obj is CustomBoundaryMark m) sb.AppendLine($"MARK|{m.Pos.X}|{m.Pos.Y}|{m.Size}|{m.Color.ToArgb()}|{m.GroupId}|{m.FillColor.ToArgb()}|{(int)m.FillPattern}|{m.FillOpacity}");
                else if (obj is CustomSlope s) sb.AppendLine($"SLOPE|{s.Start.X}|{s.Start.Y}|{s.End.X}|{s.End.Y}|{s.LineColor.ToArgb()}|{s.Thickness}|{s.SymbolScale}|{s.GroupId}|{s.FillColor.ToArgb()}|{(int)s.FillPattern}|{s.FillOpacity}");
                else if (obj is CustomImage img)
                {
                    // The marker path is set on images made by ConvertSelectedGroupToImage, which
                    // have no file on disk, so their pixels are embedded instead of a path.
                    if (img.ImgPath == "internal_rasterized")
                    {
                        // IMAGE_B64 has no path field: size follows the position directly, and the
                        // PNG bytes go in field 8 as Base64, just before the fill fields.
                        using (MemoryStream ms = new MemoryStream()) { img.Img.Save(ms, System.Drawing.Imaging.ImageFormat.Png); sb.AppendLine($"IMAGE_B64|{img.Pos.X}|{img.Pos.Y}|{img.Width}|{img.Height}|{img.Angle}|{img.Opacity}|{img.GroupId}|{Convert.ToBase64String(ms.ToArray())}|{img.FillColor.ToArgb()}|{(int)img.FillPattern}|{img.FillOpacity}"); }
                    }
                    else { sb.AppendLine($"IMAGE|{img.Pos.X}|{img.Pos.Y}|{img.ImgPath}|{img.Width}|{img.Height}|{img.Angle}|{img.Opacity}|{img.GroupId}|{img.FillColor.ToArgb()}|{(int)img.FillPattern}|{img.FillOpacity}"); }
                }
                else if (obj is SanshaTableObject tbl) { sb.AppendLine($"TABLE_START|{tbl.Pos.X}|{tbl.Pos.Y}|{tbl.Width}|{tbl.Height}|{tbl.TotalAreaText}|{tbl.GroupId}|{tbl.FillColor.ToArgb()}|{(int)tbl.FillPattern}|{tbl.FillOpacity}"); foreach (var r in tbl.Rows) sb.AppendLine($"TABLE_ROW|{r[0]}|{r[1]}|{r[2]}|{r[3]}"); sb.AppendLine($"TABLE_END"); }
            }
            // Triangle history lines come after all canvas objects; the loader accepts them in any
            // position.
            foreach (var tri in sanshaHistory) sb.AppendLine($"SANSHAHIST|{tri.Name}|{tri.BaseLen}|{tri.HeightLen}|{tri.Area}");
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        // ==========================================
        // 保存実行の制御（Ctrl+S / 保存ボタンから呼ばれる）
        // ==========================================
        private void PerformSave(bool saveAs)
        {
            // The saveAs flag is not used and nothing is written, so isDirty stays true; callers
            // check isDirty afterwards and stop when it is still set.
            ShowTrialMessage();
        }

        // ==========================================
        // ファイル読込
        // ==========================================
        private void BtnLoad_Click(object sender, EventArgs e)
        {
            if (isDirty)
            {
                DialogResult res = MessageBox.Show("現在のデータが保存されていません。\n読み込む前に保存しますか？", "読込の確認", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                // Because PerformSave leaves isDirty set, answering Yes always ends in a return,
                // and only No goes on to load.
                if (res == DialogResult.Yes) { PerformSave(false); if (isDirty) return; }
                else if (res == DialogResult.Cancel) return;
            }

            // The last folder used is kept in a small text file under the roaming AppData folder;
            // when that file is absent the dialog starts in the Documents folder.
            string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "chiseki_data_dir.txt");
            string lastDir = File.Exists(configPath) ? File.ReadAllText(configPath) : Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            using (var ofd = new OpenFileDialog()) 
            { 
                ofd.Filter = "地積データ (*.chiseki)|*.chiseki"; 
                ofd.InitialDirectory = lastDir; 
                // RestoreDirectory puts the process's current directory back after the dialog
                // closes.
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    // A failure to store the folder is ignored so that loading still goes ahead.
                    try { File.WriteAllText(configPath, Path.GetDirectoryName(ofd.FileName)); } catch { }

                    try
                    {
                        // The whole file is read before anything is cleared, so a read error
                        // leaves the current drawing untouched.
                        string[] lines = File.ReadAllLines(ofd.FileName, Encoding.UTF8);
                        canvasObjects.Clear(); sanshaHistory.Clear(); selectedObject = null;
                        // Holds the table being built between TABLE_START and TABLE_END; rows that
                        // arrive with no open table are dropped, and a table with no TABLE_END is
                        // never added.
                        SanshaTableObject currentTableLoad = null;

                        foreach (string line in lines)
                        {
                            // Blank lines are skipped.
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            string[] p = line.Split('|');
                            // Lines with a single field are skipped, except TABLE_END, which has
                            // no fields after its tag.
                            if (p.Length < 2 && p[0] != "TABLE_END") continue;

                        if (p[0] == "CONFIG") 
                        { 
                            // The layout frame flag is read only when the sixth field is present.
                            scale = GetArrayDouble(p, 1, scale); fontSize = GetArrayFloat(p, 2, fontSize); 
                            paperSizePixels = new Size(GetArrayInt(p, 3, paperSizePixels.Width), GetArrayInt(p, 4, paperSizePixels.Height)); 
                            if (p.Length >= 6) showLayoutFrame = GetArrayBool(p, 5, false); 
                            // The layout button color shows the loaded flag: light blue when on,
                            // light yellow when off.
                            btnLayout.BackColor = showLayoutFrame ? Color.LightSkyBlue : Color.LightGoldenrodYellow;
                        }
                        else if (p[0] == "LINE") 
                        { 
                            // Field indices follow the LINE save order, with style at 5, color at
                            // 6, thickness at 7, group at 8 and the boundary flag at 9.
                            CustomLine cl = new CustomLine(new PointD(GetArrayDouble(p, 1, 0), GetArrayDouble(p, 2, 0)), new PointD(GetArrayDouble(p, 3, 0), GetArrayDouble(p, 4, 0)), (LineType)GetArrayInt(p, 5, 0), Color.FromArgb(GetArrayInt(p, 6, Color.Black.ToArgb())), GetArrayInt(p, 7, 2)) { GroupId = GetArrayInt(p, 8, -1), IsSanshaBoundary = GetArrayBool(p, 9, false) };
                            // Fill color and pattern are read only when fields 10 and 11 exist,
                            // and opacity only when field 12 exists, so shorter lines load with
                            // the object's own fill values.
                            if (p.Length >= 12) { cl.FillColor = Color.FromArgb(GetArrayInt(p, 10, 0)); cl.FillPattern = (FillType)GetArrayInt(p, 11, 0); }
                            if (p.Length >= 13) { cl.FillOpacity = GetArrayFloat(p, 12, 0.5f); }
                            canvasObjects.Add(cl); 
                        }
                        else if (p[0] == "ELLIPSE") 
                        { 
                            // ELLIPSE stores style after thickness at index 8, unlike LINE, where
                            // it comes at index 5.
                            CustomEllipse el = new CustomEllipse(new PointD(GetArrayDouble(p, 1, 0), GetArrayDouble(p, 2, 0)), GetArrayDouble(p, 3, 10), GetArrayDouble(p, 4, 10)) { Angle = GetArrayFloat(p, 5, 0f), LineColor = Color.FromArgb(GetArrayInt(p, 6, Color.Black.ToArgb())), Thickness = GetArrayInt(p, 7, 2), Style = (LineType)GetArrayInt(p, 8, 0), GroupId = GetArrayInt(p, 9, -1) };
                            if (p.Length >= 12) { el.FillColor = Color.FromArgb(GetArrayInt(p, 10, 0)); el.FillPattern = (FillType)GetArrayInt(p, 11, 0); }
                            if (p.Length >= 13) { el.FillOpacity = GetArrayFloat(p, 12, 0.5f); }
                            canvasObjects.Add(el); 
                        }
                        else if (p[0] == "TEXT") 
                        { 
                            // A font size of zero or less falls back to the document fontSize, and
                            // the literal backslash-n written by SaveDataToFile becomes a real
                            // newline again.
                            float t_fs = GetArrayFloat(p, 5, fontSize); if (t_fs <= 0) t_fs = fontSize; string esc = GetArrayString(p, 3) ?? ""; string raw = esc.Replace("\\n", "\n"); 
                            CustomText ct = new CustomText(new PointD(GetArrayDouble(p, 1, 0), GetArrayDouble(p, 2, 0)), raw, Color.FromArgb(GetArrayInt(p, 4, Color.Black.ToArgb())), t_fs, GetArrayBool(p, 6, false)) { Angle = GetArrayFloat(p, 7, 0f), GroupId = GetArrayInt(p, 8, -1), IsSanshaDimension = GetArrayBool(p, 9, false) };
                            if (p.Length >= 12) { ct.FillColor = Color.FromArgb(GetArrayInt(p, 10, 0)); ct.FillPattern = (FillType)GetArrayInt(p, 11, 0); }
                            if (p.Length >= 13) { ct.FillOpacity = GetArrayFloat(p, 12, 0.5f); }
                            canvasObjects.Add(ct); 
                        }
                        else if (p[0] == "MARK") 
                        { 
                            // MARK has fewer fields, so its fill fields start at index 6 and the
                            // length checks are 8 and 9.
                            CustomBoundaryMark bm = new CustomBoundaryMark(new PointD(GetArrayDouble(p, 1, 0), GetArrayDouble(p, 2, 0))) { Size = GetArrayDouble(p, 3, 3.5), Color = Color.FromArgb(GetArrayInt(p, 4, Color.Red.ToArgb())), GroupId = GetArrayInt(p, 5, -1) };
                            if (p.Length >= 8) { bm.FillColor = Color.FromArgb(GetArrayInt(p, 6, 0)); bm.FillPattern = (FillType)GetArrayInt(p, 7, 0); }
                            if (p.Length >= 9) { bm.FillOpacity = GetArrayFloat(p, 8, 0.5f); }
                            canvasObjects.Add(bm); 
                        }
                        else if (p[0] == "SLOPE")
                        {
                            // SLOPE's fill fields start at 9, after the symbol scale at 7 and the
                            // group at 8, so the checks are 11 and 12.
                            CustomSlope cs = new CustomSlope(new PointD(GetArrayDouble(p, 1, 0), GetArrayDouble(p, 2, 0)), new PointD(GetArrayDouble(p, 3, 0), GetArrayDouble(p, 4, 0))) { LineColor = Color.FromArgb(GetArrayInt(p, 5, Color.Black.ToArgb())), Thickness = GetArrayInt(p, 6, 1), SymbolScale = GetArrayDouble(p, 7, 1.0), GroupId = GetArrayInt(p, 8, -1) };
                            if (p.Length >= 11) { cs.FillColor = Color.FromArgb(GetArrayInt(p, 9, 0)); cs.FillPattern = (FillType)GetArrayInt(p, 10, 0); }
                            if (p.Length >= 12) { cs.FillOpacity = GetArrayFloat(p, 11, 0.5f); }
                            canvasObjects.Add(cs);
                        }
                        else if (p[0] == "IMAGE" || p[0] == "IMAGE_B64") 
                            { 
                                // These values are used when a field is absent: size 100 by 100,
                                // angle 0, opacity 1 and no group.
                                double lx = GetArrayDouble(p, 1, 0), ly = GetArrayDouble(p, 2, 0); double lw = 100, lh = 100; float lan = 0, lop = 1.0f; int lgid = -1; 
                                Image lImgObj = null; string actualPath = ""; 
                                if (p[0] == "IMAGE") 
                                {
                                    // An IMAGE line carries the file path at 3, followed by size,
                                    // angle, opacity and group at 4 to 8.
                                    actualPath = GetArrayString(p, 3) ?? ""; lw = GetArrayDouble(p, 4, 100); lh = GetArrayDouble(p, 5, 100); lan = GetArrayFloat(p, 6, 0f); lop = GetArrayFloat(p, 7, 1.0f); lgid = GetArrayInt(p, 8, -1);
                                    // The image is reloaded from its saved path only if the file
                                    // exists; any decode error is swallowed and leaves lImgObj
                                    // null.
                                    if (File.Exists(actualPath)) { try { lImgObj = Image.FromFile(actualPath); } catch { } }
                                } 
                                else // IMAGE_B64
                                { 
                                    // The path is set to the same marker that SaveDataToFile
                                    // checks, so saving this image again embeds it again.
                                    lw = GetArrayDouble(p, 3, 100); lh = GetArrayDouble(p, 4, 100); lan = GetArrayFloat(p, 5, 0f); lop = GetArrayFloat(p, 6, 1.0f); lgid = GetArrayInt(p, 7, -1); actualPath = "internal_rasterized"; string b64 = GetArrayString(p, 8); 
                                    if (b64 != null) 
                                    { 
                                        try 
                                        { 
                                            byte[] b = Convert.FromBase64String(b64); 
                                            using (MemoryStream ms = new MemoryStream(b)) 
                                            using (Bitmap temp = new Bitmap(ms)) 
                                            { 
                                                // The bitmap is copied so that it no longer depends
                                                // on the stream, since GDI+ needs the source stream
                                                // of a stream-based Bitmap to stay open, and this
                                                // one is disposed here.
                                                lImgObj = new Bitmap(temp); 
                                            } 
                                        } 
                                        catch { } 
                                    } 
                                } 
                                // When the image is missing or cannot be decoded, a 120 by 120
                                // grey placeholder reading 読込失敗 is used, so the object still keeps
                                // its saved position, size and group.
                                if (lImgObj == null) { Bitmap d = new Bitmap(120, 120); using (Graphics dg = Graphics.FromImage(d)) { dg.Clear(Color.Gainsboro); using (var f = new Font("MS UI Gothic", 9)) dg.DrawString("読込失敗", f, Brushes.Red, 5, 50); } lImgObj = d; } 
                                CustomImage loadedImg = new CustomImage(new PointD(lx, ly), lImgObj, actualPath, lw, lh, lan, lop) { GroupId = lgid }; 
                                // Both tags put fill color at 9, pattern at 10 and opacity at 11;
                                // for IMAGE these come after the group, and for IMAGE_B64 they
                                // come after the Base64 field.
                                if(p[0] == "IMAGE" && p.Length >= 11) { loadedImg.FillColor = Color.FromArgb(GetArrayInt(p, 9, 0)); loadedImg.FillPattern = (FillType)GetArrayInt(p, 10, 0); } 
                                if(p[0] == "IMAGE" && p.Length >= 12) { loadedImg.FillOpacity = GetArrayFloat(p, 11, 0.5f); } 
                                if(p[0] == "IMAGE_B64" && p.Length >= 11) { loadedImg.FillColor = Color.FromArgb(GetArrayInt(p, 9, 0)); loadedImg.FillPattern = (FillType)GetArrayInt(p, 10, 0); } 
                                if(p[0] == "IMAGE_B64" && p.Length >= 12) { loadedImg.FillOpacity = GetArrayFloat(p, 11, 0.5f); } 
                                canvasObjects.Add(loadedImg); 
                            }
                            else if (p[0] == "TABLE_START") { currentTableLoad = new SanshaTableObject(new PointD(GetArrayDouble(p, 1, 0), GetArrayDouble(p, 2, 0))) { Width = GetArrayDouble(p, 3, 280), Height = GetArrayDouble(p, 4, 0), TotalAreaText = GetArrayString(p, 5) ?? "0.00", GroupId = GetArrayInt(p, 6, -1) }; if(p.Length >= 9) { currentTableLoad.FillColor = Color.FromArgb(GetArrayInt(p, 7, 0)); currentTableLoad.FillPattern = (FillType)GetArrayInt(p, 8, 0); } if(p.Length >= 10) { currentTableLoad.FillOpacity = GetArrayFloat(p, 9, 0.5f); } }
                            else if (p[0] == "TABLE_ROW" && currentTableLoad != null) currentTableLoad.Rows.Add(new string[] { GetArrayString(p, 1) ?? "", GetArrayString(p, 2) ?? "", GetArrayString(p, 3) ?? "", GetArrayString(p, 4) ?? "" });
                            else if (p[0] == "TABLE_END" && currentTableLoad != null) { canvasObjects.Add(currentTableLoad); currentTableLoad = null; }
                            else if (p[0] == "SANSHAHIST") sanshaHistory.Add(new SanshaTriangleData { Name = GetArrayString(p, 1) ?? "", BaseLen = GetArrayDouble(p, 2, 0), HeightLen = GetArrayDouble(p, 3, 0), Area = GetArrayDouble(p, 4, 0) });
                        }

                        // The preset combo is set to the entry whose scale is within 0.1 of the
                        // loaded value; for example, a scale equal to 5 × pixelsPerMm selects
                        // index 1. If no preset matches, the combo keeps its current selection.
                        if (Math.Abs(scale - (10.0 * pixelsPerMm)) < 0.1) cmbPresetScale.SelectedIndex = 0;
                        else if (Math.Abs(scale - (5.0 * pixelsPerMm)) < 0.1) cmbPresetScale.SelectedIndex = 1;
                        else if (Math.Abs(scale - (4.0 * pixelsPerMm)) < 0.1) cmbPresetScale.SelectedIndex = 2;
                        else if (Math.Abs(scale - (10.0 / 3.0 * pixelsPerMm)) < 0.1) cmbPresetScale.SelectedIndex = 3;
                        else if (Math.Abs(scale - (2.0 * pixelsPerMm)) < 0.1) cmbPresetScale.SelectedIndex = 4;
                        else if (Math.Abs(scale - (5.0 / 3.0 * pixelsPerMm)) < 0.1) cmbPresetScale.SelectedIndex = 5;

                        // Paper sizes are matched exactly in pixels, and the last three entries
                        // are the first three with width and height swapped. A size that matches
                        // none of them leaves the combo unchanged.
                        if (paperSizePixels.Width == 1123 && paperSizePixels.Height == 794) cmbPaperSize.SelectedIndex = 0;
                        else if (paperSizePixels.Width == 1587 && paperSizePixels.Height == 1123) cmbPaperSize.SelectedIndex = 1;
                        else if (paperSizePixels.Width == 1371 && paperSizePixels.Height == 969) cmbPaperSize.SelectedIndex = 2;
                        else if (paperSizePixels.Width == 794 && paperSizePixels.Height == 1123) cmbPaperSize.SelectedIndex = 3;
                        else if (paperSizePixels.Width == 1123 && paperSizePixels.Height == 1587) cmbPaperSize.SelectedIndex = 4;
                        else if (paperSizePixels.Width == 969 && paperSizePixels.Height == 1371) cmbPaperSize.SelectedIndex = 5;

                        // groupCounter is set to the highest loaded GroupId, which is 0 when there
                        // are no objects or all are ungrouped (-1).
                        int maxG = 0; foreach (var o in canvasObjects) if (o.GroupId > maxG) maxG = o.GroupId; groupCounter = maxG;
                        // The triangle numbering continues from the number of history entries
                        // loaded.
                        sanshaNoCounter = sanshaHistory.Count;
                        RecalculateTotalArea();
                        // The undo snapshot is taken after the whole state has been rebuilt.
                        SaveStateForUndo(true);
                        BtnZoomReset_Click(null, null); 
                        currentFilePath = ofd.FileName;
                        // The dirty flag is cleared after the undo snapshot and the zoom reset, so
                        // the loaded drawing counts as unchanged.
                        isDirty = false;
                        UpdateTitleBar();
                        MessageBox.Show("図面データを読み込みました。", "読込完了");
                    }
                    catch (Exception ex) { MessageBox.Show($"ファイルの読み込み中にエラーが発生しました。\n詳細: {ex.Message}", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
            }
        }

        /// <summary>
        /// Export only shows the trial notice.
        /// </summary>
        private void BtnExportImage_Click(object sender, EventArgs e) => ShowTrialMessage();
        /// <summary>
        /// Print only shows the trial notice.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e) => ShowTrialMessage();

        private void BtnClear_Click(object sender, EventArgs e)
        {
            if (isDirty)
            {
                DialogResult result = MessageBox.Show("現在のデータが保存されていません。\nクリアする前に保存しますか？", "クリアの確認", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                // As in BtnLoad_Click, Yes always returns, because PerformSave never clears
                // isDirty.
                if (result == DialogResult.Yes) { PerformSave(false); if (isDirty) return; }
                else if (result == DialogResult.Cancel) return;
            }

            // Clears the points, the objects and the history, and drops the selection before
            // taking a fresh undo snapshot.
            currentPoints.Clear();
            canvasObjects.Clear();
            sanshaHistory.Clear();
            selectedObject = null;
            // An empty path makes UpdateTitleBar show 新規作成.
            currentFilePath = "";
            isDirty = false;
            UpdateTitleBar();
            RecalculateTotalArea();
            SaveStateForUndo(true);
            canvas.Invalidate();
        }

        private void BtnTable_Click(object sender, EventArgs e)
        {
            // No table is made when there is no triangle history.
            if (sanshaHistory.Count == 0) return;
            // The height is 24 plus 24 for each row plus another 24; for example, 3 triangles give
            // 24 + 72 + 24 = 120.
            double tableWidth = 280; double tableHeight = 24 + sanshaHistory.Count * 24 + 24;
            // 右下（用紙からマージン50px分内側）に配置
            PointD ptAppend = new PointD(paperSizePixels.Width - tableWidth - 50, paperSizePixels.Height - tableHeight - 50);
            // The table is placed so that it ends 50 px inside the bottom-right corner of the
            // paper; for an 1123×794 paper and the 120-high example, that is (793, 624).
            SanshaTableObject tbl = new SanshaTableObject(ptAppend); double totalArea = 0;
            // The total is summed from unrounded areas before formatting, so rows of 1.004 and
            // 1.004 show 1.00 each while the total shows 2.01.
            foreach (var tri in sanshaHistory) { totalArea += tri.Area; tbl.Rows.Add(new string[] { tri.Name, $"{tri.BaseLen:F2}", $"{tri.HeightLen:F2}", $"{tri.Area:F2}" }); }
            tbl.TotalAreaText = $"{totalArea:F2}"; tbl.Height = tableHeight; 
            // Each click adds a new table; tables already on the canvas are not replaced.
            canvasObjects.Add(tbl); 
            SaveStateForUndo(true);
            canvas.Invalidate();
        }

        private void BtnClearGroup_Click(object sender, EventArgs e)
        {
            // The group is found through the selected object, and -1 is treated as having no
            // group.
            if (selectedObject == null) return; int gId = GetGroupIdOfObject(selectedObject);
            if (gId == -1) return;
            // Ungrouping keeps every member and only resets its GroupId to -1.
            foreach (var obj in canvasObjects) if (obj.GroupId == gId) obj.GroupId = -1;
            selectedObject = null; 
            SaveStateForUndo(true);
            canvas.Invalidate();
        }

        private void ConvertSelectedGroupToImage()
        {
            if (selectedObject == null) { MessageBox.Show("画像化する図形を選択してください。", "通知"); return; }
            int gId = GetGroupIdOfObject(selectedObject); if (gId == -1) { MessageBox.Show("画像化できるのはグループ化された図形のみです。", "通知"); return; }
            // Nothing happens for an empty box or when either side is 2 units or less.
            RectangleF bounds = GetGroupBoundingBox(gId); if (bounds == RectangleF.Empty || bounds.Width <= 2 || bounds.Height <= 2) return;
            // The bitmap covers the box rounded up plus 20 on each side and is drawn at 4x; for a
            // 100.3 by 50 box that gives 141 by 90, rendered as 564 by 360 pixels.
            float dpiScale = 4.0f; int pad = 20; int bmpW = (int)Math.Ceiling(bounds.Width) + (pad * 2); int bmpH = (int)Math.Ceiling(bounds.Height) + (pad * 2);
            int renderW = (int)(bmpW * dpiScale); int renderH = (int)(bmpH * dpiScale);
            Bitmap groupBmp = new Bitmap(renderW, renderH);
            using (Graphics bg = Graphics.FromImage(groupBmp))
            {
                bg.SmoothingMode = SmoothingMode.AntiAlias; bg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; bg.Clear(Color.Transparent);
                // Transforms are prepended, so points are first shifted so that the padded
                // top-left corner lands at the origin, then scaled by 4. Only the group's id is
                // passed to DrawAllCanvasObjects.
                bg.ScaleTransform(dpiScale, dpiScale); bg.TranslateTransform(-(bounds.X - pad), -(bounds.Y - pad)); DrawAllCanvasObjects(bg, true, gId);
            }
            // The members are removed only after they have been drawn into the bitmap.
            canvasObjects.RemoveAll(o => o.GroupId == gId);
            PointD center = new PointD(bounds.X + bounds.Width / 2.0f, bounds.Y + bounds.Height / 2.0f);
            // The image gets the logical size bmpW by bmpH and the bounds center as its position,
            // while its bitmap holds 4 times as many pixels per side. The marker path makes
            // SaveDataToFile embed it, and no GroupId is set.
            CustomImage imgObj = new CustomImage(center, groupBmp, "internal_rasterized", bmpW, bmpH, 0, 1.0f); 
            canvasObjects.Add(imgObj); 
            selectedObject = imgObj;
            // Area and table are recomputed after the group's objects have been removed.
            RecalculateTotalArea(); UpdateTableIfExists();
            SaveStateForUndo(true);
            canvas.Invalidate();
        }

        /// <summary>
        /// Every mode change drops the selection, the vertex editing lists, polyline points, the
        /// rubber-band line and any drag state.
        /// </summary>
        private void ResetPolyState(EditMode mode)
        {
            currentMode = mode;
            selectedObject = null; selectedVertex = null; selectedVertexGroupId = -1; selectedVertexLines.Clear(); selectedVertexIsStart.Clear();
            polyPoints.Clear(); isDrawingLineRealtime = false; lineCurrentPoint = null; isMouseLeftPressed = false; currentPoints.Clear();
            isDraggingNewElement = false; isSingleSelected = false; 
            
            // Only drawing modes reset the fill. The pattern goes back to None, and the fill color
            // is taken from the color combo while isUpdatingUI is held true.
            if (mode != EditMode.SelectEdit && mode != EditMode.Delete && mode != EditMode.Pan)
            {
                isUpdatingUI = true;
                currentFillPattern = FillType.None; 
                if (cmbFillPattern != null && cmbFillPattern.Items.Count > 0) cmbFillPattern.SelectedIndex = 0; 
                if (cmbFillColor != null) {
                    // Index 0 to 5 maps to a fixed color and any other index gives white; if the
                    // combo is null, currentFillColor is left as it was.
                    switch(cmbFillColor.SelectedIndex) {
                        case 0: currentFillColor = Color.White; break;
                        case 1: currentFillColor = Color.Black; break;
                        case 2: currentFillColor = Color.Red; break;
                        case 3: currentFillColor = Color.Blue; break;
                        case 4: currentFillColor = Color.Green; break;
                        case 5: currentFillColor = Color.Yellow; break;
                        default: currentFillColor = Color.White; break;
                    }
                }
                isUpdatingUI = false;
            }
            canvas.Invalidate();
        }

        private void ApplyStyleToSelectedLine()
        {
            // Styles apply only in SelectEdit mode and only when an object is selected.
            if (currentMode != EditMode.SelectEdit || selectedObject == null) return;
            int gId = GetGroupIdOfObject(selectedObject);
            // For a grouped object that was not picked on its own, the fill goes to every group
            // member; otherwise it goes to the selected object only.
            if (gId != -1 && !isSingleSelected)
            {
                foreach (var obj in canvasObjects) if (obj.GroupId == gId) { obj.FillColor = currentFillColor; obj.FillPattern = currentFillPattern; obj.FillOpacity = currentFillOpacity; }
            }
            else { ILayerObject ilo = selectedObject as ILayerObject; if(ilo != null) { ilo.FillColor = currentFillColor; ilo.FillPattern = currentFillPattern; ilo.FillOpacity = currentFillOpacity; } }
            
            // Stroke settings always apply only to the selected object. Marks and text take only
            // the line color, and slopes take no line style.
            if (selectedObject is CustomLine l) { l.LineColor = currentLineColor; l.Style = currentLineStyle; l.Thickness = currentLineThickness; }
            else if (selectedObject is CustomSlope sl) { sl.LineColor = currentLineColor; sl.Thickness = currentLineThickness; }
            else if (selectedObject is CustomBoundaryMark m) { m.Color = currentLineColor; }
            else if (selectedObject is CustomEllipse el) { el.LineColor = currentLineColor; el.Style = currentLineStyle; el.Thickness = currentLineThickness; }
            else if (selectedObject is CustomText t) { t.TextColor = currentLineColor; }
            canvas.Invalidate();
        }

        private bool IsObjectVisible(ILayerObject obj)
        {
            // Each object type maps to one of three layer checkboxes; types not listed are always
            // visible.
            if (obj is CustomImage) return chkLayerImage.Checked;
            if (obj is CustomLine || obj is CustomSlope || obj is CustomEllipse || obj is CustomBoundaryMark) return chkLayerShape.Checked;
            if (obj is CustomText || obj is SanshaTableObject) return chkLayerText.Checked;
            return true;
        }

        private void SafeSetItemScale(double val)
        {
            // The value is clamped to the control's range, since setting NumericUpDown.Value
            // outside Minimum or Maximum throws ArgumentOutOfRangeException. isUpdatingUI is held
            // true while the value is set.
            isUpdatingUI = true; decimal d = (decimal)val;
            if (d < numItemScale.Minimum) d = numItemScale.Minimum;
            if (d > numItemScale.Maximum) d = numItemScale.Maximum;
            numItemScale.Value = d; isUpdatingUI = false;
        }

        private void SafeSetFontSize(double val)
        {
            // The same clamping as SafeSetItemScale, applied to the font size control.
            isUpdatingUI = true; decimal d = (decimal)val;
            if (d < numFontSize.Minimum) d = numFontSize.Minimum;
            if (d > numFontSize.Maximum) d = numFontSize.Maximum;
            numFontSize.Value = d; isUpdatingUI = false;
        }
    }
}
