/*
 * Checks zoom buttons, wheel zoom limits, panning and the trial-version limits on saving, printing
 * and export. Zoom is read from the zoom label, and pan from the panOffset field that ToScreen
 * also uses.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ViewTests : FormTest
{
    string Zoom => Get<Label>("lblZoom").Text;

    [Fact]
    public void Job14_ZoomButtonsStepAndZoomResetCentresThePaper()
    {
        Press("btnZoomIn");
        Assert.Equal("107%", Zoom);
        Press("btnZoomOut");
        Assert.Equal("100%", Zoom);
        Press("btnZoomReset");
        Assert.Equal("70%", Zoom);
        var pan = Get<System.Drawing.PointF>("panOffset");
        // After reset the paper's horizontal centre, pan.X + 1587 × 0.7 / 2, must lie at the
        // canvas centre.
        Assert.Equal(Canvas.Width / 2.0, pan.X + 1587 * 0.7 / 2, 0);
        Assert.DoesNotContain(form.Controls.Cast<Control>(), c => c != Canvas && c.Bounds.IntersectsWith(Canvas.Bounds));
    }

    [Fact]
    public void Job17_TrialLimitsShowTheMessageAndChangeNothing()
    {
        Tool("rbAddBoundaryMark");
        Click(100, 100);
        string title = form.Text;
        foreach (var button in new[] { "btnSave", "btnSaveAs", "btnPrint", "btnExportImage", "btnConvertImage" })
        {
            Answer(DialogResult.OK);
            Press(button);
        }
        // Each of the five buttons shows exactly one limit message and changes neither objects nor
        // title.
        Assert.Equal(5, seen.Count);
        Assert.All(seen, s => Assert.Contains("【無料お試し版の制限】", s));
        Assert.Single(Objects);
        Assert.Equal(title, form.Text);
    }

    [Fact]
    public void WheelZoomsAboutThePointerWithinItsLimitsAndDragsPan()
    {
        Get<ComboBox>("cmbPresetScale").Focus();
        // Entering the canvas is expected to take focus from the combo box.
        Mouse("MouseEnter", MouseButtons.None, 400, 300);
        Assert.True(Canvas.Focused);
        Mouse("MouseWheel", MouseButtons.None, 400, 300, 120);
        Assert.Equal("107%", Zoom);
        var pan = Get<System.Drawing.PointF>("panOffset");
        // The pointer sits at screen x 450 at 100% (pan 50). After zooming to 107%, paper x 400
        // must still map to 450.
        Assert.Equal(400 + 50, 400 * 1.07 + pan.X, 0);
        // A hundred steps either way stop at the 10% and 600% limits.
        for (int i = 0; i < 100; i++) Mouse("MouseWheel", MouseButtons.None, 400, 300, -120);
        Assert.Equal("10%", Zoom);
        for (int i = 0; i < 100; i++) Mouse("MouseWheel", MouseButtons.None, 400, 300, 120);
        Assert.Equal("600%", Zoom);

        Press("btnZoomReset");
        pan = Get<System.Drawing.PointF>("panOffset");
        // At 70%, a 100 × 50 paper-unit middle drag moves the pan by 70 × 35, and it adds no point
        // to the current sansha.
        Drag(100, 100, 200, 150, MouseButtons.Middle);
        Assert.Equal(pan + new System.Drawing.SizeF(70, 35), Get<System.Drawing.PointF>("panOffset"));
        Assert.Empty(Get<System.Collections.Generic.List<かんたん地積測量図ver1_08.MainForms.PointD>>("currentPoints"));
        Tool("rbPan");
        // ToScreen reads the new pan, so this second drag again moves the pan by 70 × 35, for 140
        // × 70 in total.
        Drag(100, 100, 200, 150);
        Assert.Equal(pan + new System.Drawing.SizeF(140, 70), Get<System.Drawing.PointF>("panOffset"));
    }
}
