/*
 * Declares the form's state as fields: the canvas panel, two points used for mouse tracking, a
 * context menu, and the labels, combo boxes, radio buttons, track bars, numeric inputs, check
 * boxes and buttons of its UI; only the two points get initial values here.
 */
using System.Drawing;
using System.Windows.Forms;

namespace かんたん地積測量図ver1_08
{
    public partial class MainForms : Form
    {
        // --- 座標変換とキャンバス ---
        private Panel canvas;

        /// <summary>
        /// Starts at the origin, so it holds a valid point before it is first assigned.
        /// </summary>
        private Point lastMousePos = new Point(0, 0);
        /// <summary>
        /// Point.Empty has X and Y of 0, so comparing against it also matches a point at the canvas
        /// origin.
        /// </summary>
        private Point boxStartPoint = Point.Empty;

        // --- コンテキストメニュー ---
        private ContextMenuStrip contextMenu;

        // --- UI Controls ---
        private Label lblArea;

        private ComboBox cmbLineColor;
        private ComboBox cmbLineStyle;
        private ComboBox cmbPresetScale;
        private ComboBox cmbPaperSize;
        private ComboBox cmbThickness;
        private ComboBox cmbFillColor;
        private ComboBox cmbFillPattern;
        private Label lblOpacityValue;
        private Label lblZoom;

        private RadioButton rbSansha, rbAddLine, rbRectangle, rbEllipse, rbAddText, rbAddImage, rbAddBoundaryMark, rbAddSlope, rbPolygon;
        private RadioButton rbSelect, rbDelete, rbPan;
        private TrackBar trkOpacity; private TrackBar trkFillOpacity;
        private Label lblFillOpacityValue;
        private NumericUpDown numFontSize;
        private CheckBox chkLockImage; private CheckBox chkShowGrid; private CheckBox chkSnapGrid;
        private NumericUpDown numItemScale; private CheckBox chkLayerImage; private CheckBox chkLayerShape; private CheckBox chkLayerText;
        private Button btnUndo, btnRedo, btnSave, btnSaveAs, btnLoad, btnPrint, btnExportImage, btnClear, btnTable, btnLayout, btnClearGroup, btnConvertImage, btnZoomIn, btnZoomOut, btnZoomReset;
    }
}
