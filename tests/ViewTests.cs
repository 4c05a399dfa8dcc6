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
        Assert.Equal(Canvas.Width / 2.0, pan.X + 1587 * 0.7 / 2, 0);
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
        Assert.Equal(5, seen.Count);
        Assert.All(seen, s => Assert.Contains("【無料お試し版の制限】", s));
        Assert.Single(Objects);
        Assert.Equal(title, form.Text);
    }
}
