/*
 * Declares the form's editing state and builds its whole user interface in code. The fields hold
 * the object list, undo and redo stacks, selection, drag and view state, and the current drawing
 * settings. The constructor creates the context menu, the top toolbar, the bottom layer bar, the
 * left tool buttons and the canvas. It wires each control to a handler that updates those fields
 * and repaints. The line and fill handlers store a current setting and then call
 * ApplyStyleToSelectedLine, and a shared isUpdatingUI flag lets code set controls without
 * triggering them. The constructor ends by recording an initial undo snapshot.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace かんたん地積測量図ver1_08
{
    public partial class MainForms : Form
    {
        /// <summary>
        /// Undo and redo history. Several handlers here call SaveStateForUndo after changing the
        /// drawing, and the constructor records one snapshot at its end.
        /// </summary>
        private Stack<UndoSnapshot> undoStack = new Stack<UndoSnapshot>();
        private Stack<UndoSnapshot> redoStack = new Stack<UndoSnapshot>();

        /// <summary>
        /// Starts as Sansha to match rbSansha. That button is created already checked before its
        /// handler is attached, so ResetPolyState is not called for the initial mode.
        /// </summary>
        private EditMode currentMode = EditMode.Sansha;
        private List<PointD> currentPoints = new List<PointD>();
        private List<PointD> polyPoints = new List<PointD>();
        /// <summary>
        /// Every drawable object in draw order: the renderer walks it from first to last, so later
        /// entries appear on top. The scale handler rescales each entry in place.
        /// </summary>
        private List<ILayerObject> canvasObjects = new List<ILayerObject>();
        private List<SanshaTriangleData> sanshaHistory = new List<SanshaTriangleData>();
        private int groupCounter = 0;
        private int sanshaNoCounter = 0;

        /// <summary>
        /// Typed as object rather than ILayerObject; the handlers here test it against the concrete
        /// shape types and pass it to GetGroupIdOfObject.
        /// </summary>
        private object selectedObject = null;

        // コピー＆ペースト用の保存リスト
        private List<ILayerObject> copiedObjectsList = new List<ILayerObject>();
        /// <summary>
        /// Uses -1, like GroupId throughout this class, to mean no group.
        /// </summary>
        private int copiedOrigGroupId = -1;

        private PointD selectedVertex = null;
        private int selectedVertexGroupId = -1;
        private List<CustomLine> selectedVertexLines = new List<CustomLine>();
        private List<bool> selectedVertexIsStart = new List<bool>();

        private List<ILayerObject> groupMovingObjects = new List<ILayerObject>();
        private List<ILayerObject> origGroupObjects = new List<ILayerObject>();
        private PointD origSinglePos = null;
        private List<PointD> connectedPointsToMove = new List<PointD>();
        private List<PointD> origConnectedPoints = new List<PointD>();

        private bool isMouseLeftPressed = false;

        // 回転・リサイズハンドルをドラッグ中
        private bool isHandlingTransform = false;

        // 画像リサイズ（範囲変更ハンドル）およびマウス操作用の状態変数
        private int activeResizeHandleIndex = -1;
        private PointD dragStartMouse = null;
        private double dragStartImgWidth = 0, dragStartImgHeight = 0;
        private float dragStartAngle = 0;
        private double dragStartBaseAngle = 0;

        /// <summary>
        /// 1.0 corresponds to the "100%" shown in lblZoom at startup.
        /// </summary>
        private float zoomFactor = 1.0f;
        private PointF panOffset = new PointF(50f, 50f);
        private bool isPanning = false;

        private bool isDraggingNewElement = false;
        private PointD dragStartLogicalPt = null;
        private PointD dragCurrentLogicalPt = null;

        private bool isSelectingBox = false;
        private Rectangle selectionBox = Rectangle.Empty;

        // リアルタイム線作成用の現在地点
        private bool isDrawingLineRealtime = false;
        private PointD lineCurrentPoint = null;

        // 用紙上の 1mm のピクセル数 (96dpi)
        private const double pixelsPerMm = 3.7795275590551185;
        /// <summary>
        /// Pixels per metre of ground at the chosen drawing scale; dimension labels divide pixel
        /// lengths by it, and the grid steps by it. pixelsPerMm is 96 / 25.4. At 1/250 a metre is 4
        /// mm of paper, so the default is 4 × 3.7795 ≈ 15.12 px, matching cmbPresetScale's initial
        /// index 2.
        /// </summary>
        private double scale = 4.0 * pixelsPerMm;
        /// <summary>
        /// Global text size in points, used by dimension labels, the table and any CustomText
        /// without a positive LocalFontSize.
        /// </summary>
        private float fontSize = 9f;

        private Color currentLineColor = Color.Black;
        private LineType currentLineStyle = LineType.Solid;
        private int currentLineThickness = 2;

        private Color currentFillColor = Color.White;
        private FillType currentFillPattern = FillType.None;
        private float currentFillOpacity = 0.5f;

        /// <summary>
        /// Paper size in pixels at 96 dpi. The default matches cmbPaperSize's initial index 1 (A3
        /// landscape): 1587 / 3.7795 ≈ 420 mm and 1123 / 3.7795 ≈ 297 mm.
        /// </summary>
        private Size paperSizePixels = new Size(1587, 1123);
        /// <summary>
        /// While true, the control handlers below return before applying their values, so code can
        /// set controls to reflect a selection without writing those values back into it.
        /// </summary>
        private bool isUpdatingUI = false;
        /// <summary>
        /// Toggled by the layout button; when set, the renderer draws a frame 30 pixels inside the
        /// paper edge.
        /// </summary>
        private bool showLayoutFrame = false;
        /// <summary>
        /// When true, the context-menu recalculation does nothing, even for a grouped selection.
        /// </summary>
        private bool isSingleSelected = false;

        private string currentFilePath = "";
        /// <summary>
        /// Cleared at the end of the constructor, after the initial undo snapshot, so a new form
        /// starts unmodified.
        /// </summary>
        private bool isDirty = false;

        // ==========================================
        // コンストラクタ
        // ==========================================
        public MainForms()
        {
            // KeyPreview lets the form see key presses before the focused control does, so
            // keyboard shortcuts work whichever control has focus.
            this.Size = new Size(1450, 950);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.KeyPreview = true;
            this.Text = "かんたん地積測量図ver1.08 【無料お試し版】";

            // ==========================================
            // 右クリックコンテキストメニューの構築
            // ==========================================
            contextMenu = new ContextMenuStrip();
            // Copy and Delete act only when something is selected; Paste runs in every case.
            contextMenu.Items.Add("コピー (Ctrl+C)", null, (s, e) => { if (selectedObject != null) ExecuteCopyObject(selectedObject); });
            contextMenu.Items.Add("ペースト (Ctrl+V)", null, (s, e) => { ExecutePasteObject(); });
            contextMenu.Items.Add("要素削除 (Delete)", null, (s, e) => { if (selectedObject != null) ExecuteDeleteObject(selectedObject); });
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("📐 面積・寸法を再計算", null, (s, e) => {
                // Recalculation needs a selection that is not singly selected and belongs to a
                // group. It refreshes dimensions, then the area, then takes an undo snapshot and
                // repaints. A selection whose group id is -1 does nothing.
                if (selectedObject != null && !isSingleSelected)
                {
                    int gid = GetGroupIdOfObject(selectedObject);
                    if (gid != -1)
                    {
                        UpdatePolygonDimensions(gid);
                        UpdatePolygonArea(gid);
                        SaveStateForUndo(true);
                        canvas.Invalidate();
                    }
                }
            });
            // This item, like btnConvertImage, only calls ShowTrialMessage.
            contextMenu.Items.Add("選択グループを画像化", null, (s, e) => { 
                ShowTrialMessage();
            });
            contextMenu.Items.Add(new ToolStripSeparator());
            // The ordering items pass selectedObject as it is, including null; each move method
            // decides how to handle it.
            contextMenu.Items.Add("最前面へ移動 (Home)", null, (s, e) => MoveToFront(selectedObject));
            contextMenu.Items.Add("前面へ移動 (PageUp)", null, (s, e) => MoveForward(selectedObject));
            contextMenu.Items.Add("背面へ移動 (PageDown)", null, (s, e) => MoveBackward(selectedObject));
            contextMenu.Items.Add("最背面へ移動 (End)", null, (s, e) => MoveToBack(selectedObject));

            contextMenu.Opening += ContextMenu_Opening;

            // Docked panels are added before the canvas; the canvas is brought to the front last
            // and fills the space they leave.
            Panel topPanel = new Panel { Dock = DockStyle.Top, Height = 110, BackColor = Color.LightGray, BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(topPanel);

            btnUndo = new Button { Text = "↩ 戻る", Location = new Point(15, 12), Width = 65, Height = 28 };
            btnRedo = new Button { Text = "↪ 進む", Location = new Point(85, 12), Width = 65, Height = 28 };
            btnSave = new Button { Text = "上書保存", Location = new Point(160, 12), Width = 75, Height = 28, BackColor = Color.LightGreen };
            btnSaveAs = new Button { Text = "新規保存", Location = new Point(240, 12), Width = 75, Height = 28, BackColor = Color.LightGreen };
            btnLoad = new Button { Text = "読込", Location = new Point(320, 12), Width = 60, Height = 28 };
            btnPrint = new Button { Text = "印刷", Location = new Point(385, 12), Width = 60, Height = 28, BackColor = Color.LightPink };
            btnExportImage = new Button { Text = "🖼\uFE0F 画像出力", Location = new Point(450, 12), Width = 90, Height = 28, BackColor = Color.LightSkyBlue };
            btnClear = new Button { Text = "全クリア", Location = new Point(545, 12), Width = 65, Height = 28 };
            lblArea = new Label { Text = "総地積: 0.00 ㎡", Location = new Point(615, 18), Width = 150, Font = new Font("MS UI Gothic", 11, FontStyle.Bold) };

            Label lblZoomTitle = new Label { Text = "表示倍率:", Location = new Point(770, 18), AutoSize = true };
            btnZoomOut = new Button { Text = "－", Location = new Point(830, 13), Width = 30, Height = 26 };
            lblZoom = new Label { Text = "100%", Location = new Point(865, 18), Width = 40, TextAlign = ContentAlignment.MiddleCenter };
            btnZoomIn = new Button { Text = "＋", Location = new Point(910, 13), Width = 30, Height = 26 };
            btnZoomReset = new Button { Text = "全体表示", Location = new Point(945, 13), Width = 65, Height = 26 };

            Label lblScale = new Label { Text = "図面縮尺:", Location = new Point(15, 48), AutoSize = true };
            cmbPresetScale = new ComboBox { Location = new Point(75, 45), Width = 75, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbPresetScale.Items.AddRange(new object[] { "1/100", "1/200", "1/250", "1/300", "1/500", "1/600" });
            // Set before the SelectedIndexChanged handler is attached further down, so it triggers
            // no rescale; scale already holds the matching 1/250 value.
            cmbPresetScale.SelectedIndex = 2;

            Label lblPaper = new Label { Text = "用紙サイズ:", Location = new Point(160, 48), AutoSize = true };
            cmbPaperSize = new ComboBox { Location = new Point(230, 45), Width = 85, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbPaperSize.Items.AddRange(new object[] { "A4 (横)", "A3 (横)", "B4 (横)", "A4 (縦)", "A3 (縦)", "B4 (縦)" });
            // Index 1 matches the initial paperSizePixels; as with the scale list, the handler is
            // not yet attached.
            cmbPaperSize.SelectedIndex = 1;

            // The grid spacing is scale pixels, so each grid cell is one metre on the ground.
            chkShowGrid = new CheckBox { Text = "田 グリッド表示(1m)", Location = new Point(325, 47), AutoSize = true };
            chkSnapGrid = new CheckBox { Text = "🧲 グリッド吸着", Location = new Point(460, 47), AutoSize = true };

            btnTable = new Button { Text = "📊 求積表", Location = new Point(570, 44), Width = 85, Height = 28, BackColor = Color.LightCyan };
            btnLayout = new Button { Text = "📋 自動枠", Location = new Point(660, 44), Width = 85, Height = 28, BackColor = Color.LightGoldenrodYellow };
            btnClearGroup = new Button { Text = "🔓 グループ解除", Location = new Point(750, 44), Width = 100, Height = 28, BackColor = Color.White };
            btnConvertImage = new Button { Text = "📦 画像化", Location = new Point(855, 44), Width = 80, Height = 28, BackColor = Color.Lavender };
            chkLockImage = new CheckBox { Text = "🔒 画像ロック", Location = new Point(945, 47), AutoSize = true, Font = new Font("MS UI Gothic", 9f, FontStyle.Bold), ForeColor = Color.Crimson };

            Label lblLC = new Label { Text = "線/文字色:", Location = new Point(5, 78), AutoSize = true };
            cmbLineColor = new ComboBox { Location = new Point(65, 75), Width = 50, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbLineColor.Items.AddRange(new object[] { "黒", "赤", "青" });
            cmbLineColor.SelectedIndex = 0;

            Label lblLS = new Label { Text = "種類:", Location = new Point(120, 78), AutoSize = true };
            cmbLineStyle = new ComboBox { Location = new Point(155, 75), Width = 70, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbLineStyle.Items.AddRange(new object[] { "実線", "破線", "細破線", "矢印", "寸法線" });
            cmbLineStyle.SelectedIndex = 0;

            Label lblT = new Label { Text = "太さ:", Location = new Point(230, 78), AutoSize = true };
            cmbThickness = new ComboBox { Location = new Point(265, 75), Width = 40, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbThickness.Items.AddRange(new object[] { "1", "2", "3", "4", "5" });
            cmbThickness.SelectedIndex = 1;

            Label lblFC = new Label { Text = "塗色:", Location = new Point(315, 78), AutoSize = true };
            cmbFillColor = new ComboBox { Location = new Point(350, 75), Width = 55, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFillColor.Items.AddRange(new object[] { "白", "黒", "赤", "青", "緑", "黄" });
            cmbFillColor.SelectedIndex = 0;

            Label lblFP = new Label { Text = "塗り:", Location = new Point(410, 78), AutoSize = true };
            cmbFillPattern = new ComboBox { Location = new Point(445, 75), Width = 75, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFillPattern.Items.AddRange(new object[] { "なし", "べた塗り", "斜線", "クロス", "縦縞", "横縞", "斜め格子", "ドット" });
            cmbFillPattern.SelectedIndex = 0;

            Label lblFO = new Label { Text = "濃淡:", Location = new Point(525, 78), AutoSize = true };
            // Fill opacity runs from 10 to 100 percent, so the stored value ranges from 0.1 to 1.0
            // and never reaches zero; the image opacity slider below has the same range.
            trkFillOpacity = new TrackBar { Minimum = 10, Maximum = 100, Value = 50, Width = 80, Location = new Point(560, 71), TickStyle = TickStyle.None };
            lblFillOpacityValue = new Label { Text = "50%", Location = new Point(640, 78), Width = 35 };

            Label lblIS = new Label { Text = "記号サイズ:", Location = new Point(680, 78), AutoSize = true };
            // Symbol size multiplier from 0.1 to 10.0 in steps of 0.1; it applies only to a
            // selected boundary mark or slope.
            numItemScale = new NumericUpDown { Minimum = 0.1m, Maximum = 10.0m, DecimalPlaces = 1, Increment = 0.1m, Value = 1.0m, Width = 45, Location = new Point(755, 75) };

            Label lblFS = new Label { Text = "文字サイズ:", Location = new Point(805, 78), AutoSize = true };
            // Initialised from fontSize (9), which lies inside the 6 to 48 range as NumericUpDown
            // requires.
            numFontSize = new NumericUpDown { Minimum = 6m, Maximum = 48m, Value = (decimal)fontSize, Width = 45, Location = new Point(875, 75) };

            Label lblO = new Label { Text = "画像不透明度:", Location = new Point(925, 78), AutoSize = true };
            trkOpacity = new TrackBar { Minimum = 10, Maximum = 100, Value = 100, Width = 80, Location = new Point(1010, 71), TickStyle = TickStyle.None };
            lblOpacityValue = new Label { Text = "100%", Location = new Point(1090, 78), Width = 35 };

            Panel layerPanel = new Panel { Dock = DockStyle.Bottom, Height = 35, BackColor = Color.WhiteSmoke, BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(layerPanel);

            Label lblLayerTitle = new Label { Text = "【表示レイヤー】:", Location = new Point(15, 9), AutoSize = true, Font = new Font("MS UI Gothic", 9f, FontStyle.Bold) };
            chkLayerImage = new CheckBox { Text = "下絵・画像", Checked = true, Location = new Point(130, 8), AutoSize = true };
            chkLayerShape = new CheckBox { Text = "図形・境界線", Checked = true, Location = new Point(230, 8), AutoSize = true };
            chkLayerText = new CheckBox { Text = "文字・求積表", Checked = true, Location = new Point(340, 8), AutoSize = true };
            Label lblHint = new Label { Text = "💡階層操作: 右クリック または [Home][End][PgUp][PgDn]", Location = new Point(450, 9), AutoSize = true, ForeColor = Color.DarkBlue, Font = new Font("MS UI Gothic", 9f, FontStyle.Bold) };
            layerPanel.Controls.AddRange(new Control[] { lblLayerTitle, chkLayerImage, chkLayerShape, chkLayerText, lblHint });

            // A scale change rescales existing geometry so ground distances stay the same. Pixels
            // per metre per preset are mm of paper per metre times pixelsPerMm: 1/100 uses 10 mm,
            // 1/200 5, 1/250 4, 1/300 3.33, 1/500 2 and 1/600 1.67.
            cmbPresetScale.SelectedIndexChanged += (s, e) => {
                double oldScale = scale;
                switch (cmbPresetScale.SelectedIndex)
                {
                    case 0: scale = 10.0 * pixelsPerMm; break;
                    case 1: scale = 5.0 * pixelsPerMm; break;
                    case 2: scale = 4.0 * pixelsPerMm; break;
                    case 3: scale = 10.0 / 3.0 * pixelsPerMm; break;
                    case 4: scale = 2.0 * pixelsPerMm; break;
                    case 5: scale = 5.0 / 3.0 * pixelsPerMm; break;
                    default: scale = 4.0 * pixelsPerMm; break;
                }
                // Geometry is rescaled only when the scale actually changed and objects exist;
                // otherwise only the field changes before the repaint. Going from 1/250 to 1/100
                // gives ratio 37.795 / 15.118 = 2.5.
                if (oldScale > 0 && oldScale != scale && canvasObjects.Count > 0)
                {
                    double ratio = scale / oldScale;
                    // The centre of scaling is the mean of each object's reference points: both
                    // endpoints for lines and slopes, Pos for the rest. A line from (0,0) to
                    // (100,0) and a text at (50,30) give the centre (50,10).
                    double cx = 0, cy = 0; int cnt = 0;
                    foreach (var obj in canvasObjects)
                    {
                        if (obj is CustomLine ln) { cx += (ln.Start.X + ln.End.X); cy += (ln.Start.Y + ln.End.Y); cnt += 2; }
                        else if (obj is CustomText txt) { cx += txt.Pos.X; cy += txt.Pos.Y; cnt++; }
                        else if (obj is CustomImage img) { cx += img.Pos.X; cy += img.Pos.Y; cnt++; }
                        else if (obj is CustomSlope slp) { cx += (slp.Start.X + slp.End.X); cy += (slp.Start.Y + slp.End.Y); cnt += 2; }
                        else if (obj is CustomBoundaryMark bm) { cx += bm.Pos.X; cy += bm.Pos.Y; cnt++; }
                        else if (obj is CustomEllipse eo) { cx += eo.Pos.X; cy += eo.Pos.Y; cnt++; }
                        else if (obj is SanshaTableObject stoScale) { cx += stoScale.Pos.X; cy += stoScale.Pos.Y; cnt++; }
                    }
                    // cnt stays 0 only when no entry is one of the listed types; the paper centre
                    // is then used.
                    double centerX = cnt > 0 ? cx / cnt : paperSizePixels.Width / 2.0;
                    double centerY = cnt > 0 ? cy / cnt : paperSizePixels.Height / 2.0;

                    // Each point moves to centre + (point − centre) × ratio: with centre (50,10)
                    // and ratio 2.5, (100,0) goes to (175,-15). HashSet.Add returns false for a
                    // point already in the set, so a line endpoint reached through another line is
                    // not moved twice. Ellipse and image sizes scale with ratio; text,
                    // boundary-mark and table sizes do not. Slope endpoints are moved without this
                    // check.
                    HashSet<PointD> updatedNodes = new HashSet<PointD>();
                    foreach (var obj in canvasObjects)
                    {
                        if (obj is CustomLine ln) { if (updatedNodes.Add(ln.Start)) { ln.Start.X = centerX + (ln.Start.X - centerX) * ratio; ln.Start.Y = centerY + (ln.Start.Y - centerY) * ratio; } if (updatedNodes.Add(ln.End)) { ln.End.X = centerX + (ln.End.X - centerX) * ratio; ln.End.Y = centerY + (ln.End.Y - centerY) * ratio; } }
                        else if (obj is CustomSlope slp) { slp.Start.X = centerX + (slp.Start.X - centerX) * ratio; slp.Start.Y = centerY + (slp.Start.Y - centerY) * ratio; slp.End.X = centerX + (slp.End.X - centerX) * ratio; slp.End.Y = centerY + (slp.End.Y - centerY) * ratio; }
                        else if (obj is CustomEllipse el) { el.Pos.X = centerX + (el.Pos.X - centerX) * ratio; el.Pos.Y = centerY + (el.Pos.Y - centerY) * ratio; el.Width *= ratio; el.Height *= ratio; }
                        else if (obj is CustomText txt) { txt.Pos.X = centerX + (txt.Pos.X - centerX) * ratio; txt.Pos.Y = centerY + (txt.Pos.Y - centerY) * ratio; }
                        else if (obj is CustomImage img) { img.Pos.X = centerX + (img.Pos.X - centerX) * ratio; img.Pos.Y = centerY + (img.Pos.Y - centerY) * ratio; img.Width *= ratio; img.Height *= ratio; }
                        else if (obj is CustomBoundaryMark bm) { bm.Pos.X = centerX + (bm.Pos.X - centerX) * ratio; bm.Pos.Y = centerY + (bm.Pos.Y - centerY) * ratio; }
                        else if (obj is SanshaTableObject stoUpdate) { stoUpdate.Pos.X = centerX + (stoUpdate.Pos.X - centerX) * ratio; stoUpdate.Pos.Y = centerY + (stoUpdate.Pos.Y - centerY) * ratio; }
                    }
                    // Each group's dimensions and area are recomputed once after the geometry
                    // moved. The loop runs over a copy, so it stays valid even if those calls
                    // change canvasObjects.
                    HashSet<int> updatedPolys = new HashSet<int>();
                    List<ILayerObject> objsCopy = new List<ILayerObject>(canvasObjects);
                    foreach (var obj in objsCopy)
                    {
                        if (obj.GroupId != -1 && !updatedPolys.Contains(obj.GroupId))
                        {
                            updatedPolys.Add(obj.GroupId);
                            UpdatePolygonDimensions(obj.GroupId);
                            UpdatePolygonArea(obj.GroupId);
                        }
                    }
                    SaveStateForUndo(true);
                }
                canvas.Invalidate();
            };
            cmbPaperSize.SelectedIndexChanged += (s, e) => {
                // Sizes are pixels at 96 dpi: 1123 × 794 ≈ 297 × 210 mm and 1371 × 969 ≈ 363 × 256
                // mm, and the portrait entries swap width and height. Existing objects are not
                // moved.
                if (cmbPaperSize.SelectedIndex == 0) paperSizePixels = new Size(1123, 794);
                else if (cmbPaperSize.SelectedIndex == 1) paperSizePixels = new Size(1587, 1123);
                else if (cmbPaperSize.SelectedIndex == 2) paperSizePixels = new Size(1371, 969);
                else if (cmbPaperSize.SelectedIndex == 3) paperSizePixels = new Size(794, 1123);
                else if (cmbPaperSize.SelectedIndex == 4) paperSizePixels = new Size(1123, 1587);
                else if (cmbPaperSize.SelectedIndex == 5) paperSizePixels = new Size(969, 1371);
                canvas.Invalidate();
            };

            btnUndo.Click += BtnUndo_Click;
            btnRedo.Click += BtnRedo_Click;
            btnSave.Click += (s, e) => PerformSave(false);
            btnSaveAs.Click += (s, e) => PerformSave(true);
            btnLoad.Click += BtnLoad_Click;
            btnPrint.Click += BtnPrint_Click;
            btnExportImage.Click += BtnExportImage_Click;
            btnClear.Click += BtnClear_Click;
            btnTable.Click += BtnTable_Click;
            // The button colour shows the frame state (sky blue when on), and each toggle records
            // an undo snapshot.
            btnLayout.Click += (s, e) => { showLayoutFrame = !showLayoutFrame; btnLayout.BackColor = showLayoutFrame ? Color.LightSkyBlue : Color.LightGoldenrodYellow; SaveStateForUndo(true); canvas.Invalidate(); };
            btnClearGroup.Click += BtnClearGroup_Click;
            btnConvertImage.Click += (s, e) => ShowTrialMessage();
            // The zoom buttons reuse the wheel handler with a synthetic event at the canvas
            // centre. ±120 is one standard wheel notch, so each click zooms like one wheel step
            // about the middle of the view.
            btnZoomIn.Click += (s, e) => Canvas_MouseWheel(s, new MouseEventArgs(MouseButtons.None, 0, canvas.Width / 2, canvas.Height / 2, 120));
            btnZoomOut.Click += (s, e) => Canvas_MouseWheel(s, new MouseEventArgs(MouseButtons.None, 0, canvas.Width / 2, canvas.Height / 2, -120));
            btnZoomReset.Click += BtnZoomReset_Click;

            chkShowGrid.CheckedChanged += (s, e) => canvas.Invalidate();

            // Hiding a layer drops the selection if it belongs to that layer, so no hidden object
            // stays selected for editing. Images form one layer; lines, slopes, ellipses and
            // boundary marks another; texts and tables the third.
            chkLayerImage.CheckedChanged += (s, e) => {
                if (selectedObject is CustomImage && !chkLayerImage.Checked) selectedObject = null;
                canvas.Invalidate();
            };
            chkLayerShape.CheckedChanged += (s, e) => {
                if ((selectedObject is CustomLine || selectedObject is CustomSlope || selectedObject is CustomEllipse || selectedObject is CustomBoundaryMark) && !chkLayerShape.Checked) selectedObject = null;
                canvas.Invalidate();
            };
            chkLayerText.CheckedChanged += (s, e) => {
                if ((selectedObject is CustomText || selectedObject is SanshaTableObject) && !chkLayerText.Checked) selectedObject = null;
                canvas.Invalidate();
            };

            // Symbol size applies only in SelectEdit, and only to a selected boundary mark or
            // slope. A mark gets radius 3.5 × value, so 1.0 gives 3.5; a slope gets the value as
            // its SymbolScale. No undo snapshot is recorded.
            numItemScale.ValueChanged += (s, e) => {
                if (isUpdatingUI) return;
                if (currentMode == EditMode.SelectEdit && selectedObject != null)
                {
                    if (selectedObject is CustomBoundaryMark bm) bm.Size = 3.5 * (double)numItemScale.Value;
                    if (selectedObject is CustomSlope slp) slp.SymbolScale = (double)numItemScale.Value;
                    canvas.Invalidate();
                }
            };

            // Indices map to black, red and blue. Each line and fill handler stores the new
            // current setting, then calls ApplyStyleToSelectedLine.
            cmbLineColor.SelectedIndexChanged += (s, e) => { if (isUpdatingUI) return; currentLineColor = cmbLineColor.SelectedIndex == 0 ? Color.Black : (cmbLineColor.SelectedIndex == 1 ? Color.Red : Color.Blue); ApplyStyleToSelectedLine(); };
            // Index order must match this chain: 0 Solid, 1 Dash, 2 FineDash, 3 Arrow, and any
            // other index Dimension.
            cmbLineStyle.SelectedIndexChanged += (s, e) => { if (isUpdatingUI) return; currentLineStyle = cmbLineStyle.SelectedIndex == 0 ? LineType.Solid : (cmbLineStyle.SelectedIndex == 1 ? LineType.Dash : (cmbLineStyle.SelectedIndex == 2 ? LineType.FineDash : (cmbLineStyle.SelectedIndex == 3 ? LineType.Arrow : LineType.Dimension))); ApplyStyleToSelectedLine(); };
            // Thickness is parsed from the item text, so the items must stay plain integers.
            cmbThickness.SelectedIndexChanged += (s, e) => { if (isUpdatingUI) return; currentLineThickness = int.Parse(cmbThickness.SelectedItem.ToString()); ApplyStyleToSelectedLine(); };
            cmbFillColor.SelectedIndexChanged += (s, e) => {
                if (isUpdatingUI) return;
                switch (cmbFillColor.SelectedIndex)
                {
                    case 0: currentFillColor = Color.White; break;
                    case 1: currentFillColor = Color.Black; break;
                    case 2: currentFillColor = Color.Red; break;
                    case 3: currentFillColor = Color.Blue; break;
                    case 4: currentFillColor = Color.Green; break;
                    case 5: currentFillColor = Color.Yellow; break;
                    default: currentFillColor = Color.White; break;
                }
                ApplyStyleToSelectedLine();
            };
            // The index is cast directly to FillType, so the item order must match the enum's
            // declaration order.
            cmbFillPattern.SelectedIndexChanged += (s, e) => { if (isUpdatingUI) return; currentFillPattern = (FillType)cmbFillPattern.SelectedIndex; ApplyStyleToSelectedLine(); };
            // The percent label updates even while isUpdatingUI is set, so programmatic changes
            // still show; a value of 50 becomes 0.5.
            trkFillOpacity.ValueChanged += (s, e) => { lblFillOpacityValue.Text = $"{trkFillOpacity.Value}%"; if (isUpdatingUI) return; currentFillOpacity = trkFillOpacity.Value / 100f; ApplyStyleToSelectedLine(); };

            numFontSize.ValueChanged += (s, e) => {
                if (isUpdatingUI) return;
                // In SelectEdit with a text selected, the size goes to that text only. In every
                // other case it changes the global fontSize used by labels, the table and texts
                // without a local size.
                if (currentMode == EditMode.SelectEdit && selectedObject is CustomText txt) { txt.LocalFontSize = (float)numFontSize.Value; } else { fontSize = (float)numFontSize.Value; }
                canvas.Invalidate();
            };

            trkOpacity.ValueChanged += (s, e) => {
                lblOpacityValue.Text = $"{trkOpacity.Value}%";
                if (isUpdatingUI) return;
                // Image opacity applies only to a selected image in SelectEdit; no default is
                // stored for new images.
                if (currentMode == EditMode.SelectEdit && selectedObject is CustomImage img) { img.Opacity = trkOpacity.Value / 100f; canvas.Invalidate(); }
            };

            topPanel.Controls.AddRange(new Control[] { btnUndo, btnRedo, btnSave, btnSaveAs, btnLoad, btnPrint, btnExportImage, btnClear, lblArea, lblZoomTitle, btnZoomOut, lblZoom, btnZoomIn, btnZoomReset, lblScale, cmbPresetScale, lblPaper, cmbPaperSize, chkShowGrid, chkSnapGrid, btnTable, btnLayout, btnClearGroup, btnConvertImage, chkLockImage, lblLC, cmbLineColor, lblLS, cmbLineStyle, lblT, cmbThickness, lblFC, cmbFillColor, lblFP, cmbFillPattern, lblFO, trkFillOpacity, lblFillOpacityValue, lblIS, numItemScale, lblFS, numFontSize, lblO, trkOpacity, lblOpacityValue });

            Panel leftPanel = new Panel { Dock = DockStyle.Left, Width = 150, BackColor = Color.WhiteSmoke, BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(leftPanel);

            Label lblTools = new Label { Text = "【 ツール 】", Location = new Point(10, 15), AutoSize = true, Font = new Font("MS UI Gothic", 10f, FontStyle.Bold) };
            // Tool buttons are stacked 40 pixels apart starting at y = 40; the delete and scroll
            // buttons get an extra 15-pixel gap.
            int sW = 125, sH = 35, lL = 10, sT = 40, sG = 40;
            rbSelect = new RadioButton { Text = "👆 選択・移動", Location = new Point(lL, sT), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
            rbSansha = new RadioButton { Text = "📐 三斜作図", Checked = true, Location = new Point(lL, sT + sG), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
            rbPolygon = new RadioButton { Text = "⬡ 多角形作図", Location = new Point(lL, sT + sG * 2), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
            rbAddLine = new RadioButton { Text = "／ 線追加", Location = new Point(lL, sT + sG * 3), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
            rbRectangle = new RadioButton { Text = "█ 長方形", Location = new Point(lL, sT + sG * 4), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
            rbEllipse = new RadioButton { Text = "〇 楕円/正円", Location = new Point(lL, sT + sG * 5), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
            rbAddBoundaryMark = new RadioButton { Text = "📍 境界杭", Location = new Point(lL, sT + sG * 6), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
            rbAddSlope = new RadioButton { Text = "◢ 法面記号", Location = new Point(lL, sT + sG * 7), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
            rbAddText = new RadioButton { Text = "Ａ 文字追加", Location = new Point(lL, sT + sG * 8), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
            rbAddImage = new RadioButton { Text = "🖼\uFE0F 画像貼付", Location = new Point(lL, sT + sG * 9), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
            rbDelete = new RadioButton { Text = "❌ 要素削除", Location = new Point(lL, sT + sG * 10 + 15), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Red };
            rbPan = new RadioButton { Text = "✋ スクロール", Location = new Point(lL, sT + sG * 11 + 15), Width = sW, Height = sH, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };

            // Each tool button switches mode through ResetPolyState when it becomes checked. The
            // Checked test ignores the event raised when the previous button is unchecked.
            rbSansha.CheckedChanged += (s, e) => { if (rbSansha.Checked) ResetPolyState(EditMode.Sansha); };
            rbPolygon.CheckedChanged += (s, e) => { if (rbPolygon.Checked) ResetPolyState(EditMode.Polygon); };
            rbAddLine.CheckedChanged += (s, e) => { if (rbAddLine.Checked) ResetPolyState(EditMode.AddLine); };
            rbRectangle.CheckedChanged += (s, e) => { if (rbRectangle.Checked) ResetPolyState(EditMode.Rectangle); };
            rbEllipse.CheckedChanged += (s, e) => { if (rbEllipse.Checked) ResetPolyState(EditMode.Ellipse); };
            rbAddText.CheckedChanged += (s, e) => { if (rbAddText.Checked) ResetPolyState(EditMode.AddText); };
            rbAddImage.CheckedChanged += (s, e) => { if (rbAddImage.Checked) ResetPolyState(EditMode.AddImage); };
            rbAddBoundaryMark.CheckedChanged += (s, e) => { if (rbAddBoundaryMark.Checked) ResetPolyState(EditMode.AddBoundaryMark); };
            rbAddSlope.CheckedChanged += (s, e) => { if (rbAddSlope.Checked) ResetPolyState(EditMode.AddSlope); };
            rbSelect.CheckedChanged += (s, e) => { if (rbSelect.Checked) ResetPolyState(EditMode.SelectEdit); };
            rbDelete.CheckedChanged += (s, e) => { if (rbDelete.Checked) ResetPolyState(EditMode.Delete); };
            rbPan.CheckedChanged += (s, e) => { if (rbPan.Checked) ResetPolyState(EditMode.Pan); };

            leftPanel.Controls.AddRange(new Control[] { lblTools, rbSelect, rbSansha, rbPolygon, rbAddLine, rbRectangle, rbEllipse, rbAddBoundaryMark, rbAddSlope, rbAddText, rbAddImage, rbDelete, rbPan });

            Label lblGuideTitle = new Label { Text = "【便利な操作】", Font = new Font("MS UI Gothic", 9f, FontStyle.Bold), ForeColor = Color.DarkBlue, Location = new Point(10, 535), AutoSize = true };
            Label lblGuideBody = new Label { Text = "図の移動: カーソルキー\n（Shift+で大きく移動）\n画面スクロール\nマウスホイール押下＋ドラッグ\n頂点の調整\n頂点付近で右クリック\n削除: [Delete] キー\nコピー／貼付\n[Ctrl+C] ／ [Ctrl+V]", Font = new Font("MS UI Gothic", 8.5f, FontStyle.Regular), ForeColor = Color.DimGray, Location = new Point(10, 560), AutoSize = true };
            leftPanel.Controls.Add(lblGuideTitle);
            leftPanel.Controls.Add(lblGuideBody);

            // The canvas repaints through Canvas_Paint. Focusing it on mouse entry lets it receive
            // wheel events, which WinForms sends to the focused control.
            canvas = new DoubleBufferedPanel { Dock = DockStyle.Fill, BackColor = Color.DarkGray };
            canvas.MouseDown += Canvas_MouseDown;
            canvas.MouseMove += Canvas_MouseMove;
            canvas.MouseUp += Canvas_MouseUp;
            canvas.Paint += Canvas_Paint;
            canvas.MouseWheel += Canvas_MouseWheel;
            canvas.MouseEnter += (s, e) => canvas.Focus();
            canvas.DoubleClick += Canvas_DoubleClick;
            this.Controls.Add(canvas);
            // WinForms docks controls from the back of the z-order forward. Bringing the canvas to
            // the front makes it dock last, so Fill takes only the area left by the top, bottom
            // and left panels.
            canvas.BringToFront();

            // The initial snapshot gives undo a base state to return to. isDirty is reset
            // afterwards so the new form counts as unmodified when the title bar is set.
            SaveStateForUndo(true);
            isDirty = false;
            UpdateTitleBar();
        }
    }
}
