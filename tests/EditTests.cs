/*
 * Checks undo/redo, clearing, the area table, the layout frame, rescaling, the grid, layers and
 * the close prompt. Each test changes the drawing through buttons, combos and clicks, then reads
 * the form's private lists and labels. The sansha triangle from DrawSansha adds seven objects
 * (three lines, three dimension texts and a name label) and one history row of 96 m², and several
 * counts below depend on that.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static かんたん地積測量図ver1_08.MainForms;

public class EditTests : FormTest
{
    /// <summary>
    /// The form's per-triangle history; undo, clear and delete are expected to keep it in step with
    /// the canvas.
    /// </summary>
    List<SanshaTriangleData> History => Get<List<SanshaTriangleData>>("sanshaHistory");

    [Fact]
    public void Job15_UndoAndRedoEveryChange()
    {
        DrawSansha("20", "16", "12");
        Tool("rbAddBoundaryMark");
        Click(600, 600);

        // The first undo removes only the last change (the mark). The second removes the whole
        // triangle in one step, including its history row and area.
        Press("btnUndo");
        Assert.Empty(All<CustomBoundaryMark>());
        Press("btnUndo");
        Assert.Empty(Objects);
        Assert.Empty(History);
        Assert.Equal("総地積: 0.00 ㎡", Area);
        Press("btnRedo");
        Assert.Equal(7, Objects.Count);
        Assert.Equal("総地積: 96.00 ㎡", Area);
        Press("btnRedo");
        Assert.Single(All<CustomBoundaryMark>());
    }

    [Fact]
    public void UndoAndRedoStopAtTheirEndsAndANewChangeDropsRedo()
    {
        // Undo with nothing to undo, and redo with nothing to redo, must leave the canvas
        // unchanged.
        Press("btnUndo");
        Tool("rbAddBoundaryMark");
        Click(100, 100);
        Press("btnRedo");
        Assert.Single(Objects);
        Press("btnUndo");
        Press("btnUndo");
        Assert.Empty(Objects);
        // A new change after undo discards the undone mark at x = 100, so redo leaves the new mark
        // at x = 200 as the only one.
        Click(200, 200);
        Press("btnRedo");
        Assert.Equal(200.0, All<CustomBoundaryMark>().Single().Pos.X);
    }

    [Fact]
    public void Job18_ClearAsksFirstAndEmptiesTheDrawing()
    {
        DrawSansha("20", "16", "12");
        // Yes leads to the trial-limit message and the drawing stays as it was; No clears canvas,
        // history and area.
        Answer(DialogResult.Yes, DialogResult.OK);
        Press("btnClear");
        Assert.StartsWith("機能制限:【無料お試し版の制限】", seen.Last());
        Assert.Equal(7, Objects.Count);

        Answer(DialogResult.No);
        Press("btnClear");
        Assert.StartsWith("クリアの確認:", seen.Last());
        Assert.Empty(Objects);
        Assert.Empty(History);
        Assert.Equal("総地積: 0.00 ㎡", Area);
    }

    [Fact]
    public void Job19_AreaTableListsTheTrianglesAndFollowsNewOnes()
    {
        DrawSansha("20", "16", "12");
        Press("btnTable");
        var table = All<SanshaTableObject>().Single();
        // Expected at the paper's bottom-right: paper 1587 × 1123 minus the 280 × 72 table minus a
        // 50 px margin.
        Assert.Equal((1587 - 280 - 50.0, 1123 - 72 - 50.0), (table.Pos.X, table.Pos.Y));
        // The row holds name, base 20.00, height 9.60 (2 × 96 / 20) and area.
        Assert.Equal(new[] { "S1", "20.00", "9.60", "96.00" }, table.Rows.Single());

        // The existing table object is expected to pick up the second triangle and update its
        // total to 2 × 96.
        DrawSansha("20", "16", "12");
        Assert.Equal(new[] { "S1", "S2" }, table.Rows.Select(r => r[0]));
        Assert.Equal("192.00", table.TotalAreaText);
    }

    [Fact]
    public void Job20_LayoutFrameTogglesAndIsUndoable()
    {
        Press("btnLayout");
        Assert.Equal((true, Color.LightSkyBlue), (Get<bool>("showLayoutFrame"), Get<Button>("btnLayout").BackColor));
        // With the frame shown, the pixel at paper (30,200) is black, which assumes a frame line
        // is drawn there.
        Assert.Equal(Color.Black.ToArgb(), Pixel(30, 200).ToArgb());
        Press("btnUndo");
        Assert.Equal((false, Color.LightGoldenrodYellow), (Get<bool>("showLayoutFrame"), Get<Button>("btnLayout").BackColor));
    }

    [Fact]
    public void Job22_ScaleRescalesAboutTheCentreAndPaperResizes()
    {
        DrawPolygon();
        // The polygon spans 2 to 6 m horizontally. Its centre is captured at the old scale so the
        // test can check that rescaling keeps that point fixed.
        double centre = M(4);

        Get<ComboBox>("cmbPresetScale").SelectedIndex = 0;
        var lines = All<CustomLine>();
        // M reads the new scale, so the sides must still measure 4 m and 5 m at the new scale.
        Assert.Equal(new[] { M(4), M(5) }, new[] { lines[0].End.X - lines[0].Start.X, lines[1].End.Y - lines[1].Start.Y }, new RoundedComparer());
        Assert.Equal(centre, (lines[0].Start.X + lines[0].End.X) / 2, 6);
        Assert.Equal(new[] { "4.00m", "4.00m", "5.00m", "5.00m" }, All<CustomText>().Where(t => t.IsSanshaDimension).Select(t => t.Text).OrderBy(t => t));
        Assert.Equal("20.00 ㎡\n(6.05 坪)", All<CustomText>().Single(t => !t.IsSanshaDimension).Text);

        Get<ComboBox>("cmbPaperSize").SelectedIndex = 3;
        Assert.Equal(new Size(794, 1123), Get<Size>("paperSizePixels"));
    }

    [Fact]
    public void Job23_GridIsDrawnEveryMetreAndSnapsNewPoints()
    {
        Get<CheckBox>("chkShowGrid").Checked = true;
        Assert.NotEqual(Color.White.ToArgb(), Pixel(M(10), M(10)).ToArgb());
        // Grid lines fall on whole metres, so M(10) is off-white and M(10.5), halfway between,
        // stays white.
        Assert.Equal(Color.White.ToArgb(), Pixel(M(10.5), M(10.5)).ToArgb());

        Get<CheckBox>("chkSnapGrid").Checked = true;
        Tool("rbAddBoundaryMark");
        // A click a few pixels off the grid intersection at 3 m, 4 m is expected to snap exactly
        // onto it.
        Click(M(3) + 4, M(4) - 3);
        var mark = All<CustomBoundaryMark>().Single();
        Assert.Equal(new[] { M(3), M(4) }, new[] { mark.Pos.X, mark.Pos.Y }, new RoundedComparer());
    }

    [Fact]
    public void Job24_LayersHideTheirKindAndLockKeepsImages()
    {
        string path = TempFile("図.png");
        using (var bmp = new Bitmap(40, 40)) bmp.Save(path);
        Tool("rbAddImage");
        Answer(path);
        Click(300, 300);
        Tool("rbAddText");
        Answer("境界");
        Click(500, 300);
        Tool("rbSelect");

        Click(300, 300);
        Assert.IsType<CustomImage>(Get<object>("selectedObject"));
        Get<CheckBox>("chkLayerImage").Checked = false;
        // Hiding a layer drops a selection of that kind, and a click on a hidden image selects
        // nothing.
        Assert.Null(Get<object>("selectedObject"));
        Click(300, 300);
        Assert.Null(Get<object>("selectedObject"));
        Get<CheckBox>("chkLayerImage").Checked = true;

        Click(500, 300);
        Get<CheckBox>("chkLayerText").Checked = false;
        Assert.Null(Get<object>("selectedObject"));

        // A locked image can be neither selected nor removed by the delete tool.
        Get<CheckBox>("chkLockImage").Checked = true;
        Click(300, 300);
        Assert.Null(Get<object>("selectedObject"));
        Tool("rbDelete");
        Click(300, 300);
        Assert.Single(All<CustomImage>());
    }

    [Fact]
    public void Job25_ClosingWithUnsavedChangesWarnsAndCancelKeepsTheWindow()
    {
        Tool("rbAddBoundaryMark");
        Click(100, 100);
        // Cancel on the unsaved-changes warning leaves the form open and not disposed; OK lets it
        // close.
        Answer(DialogResult.Cancel);
        form.Close();
        Assert.StartsWith("終了の確認:【無料お試し版】のため、作成したデータは保存できません。", seen.Single());
        Assert.False(form.IsDisposed);

        Answer(DialogResult.OK);
        form.Close();
        Assert.True(form.IsDisposed);
    }
}
