/*
 * Checks selecting and editing drawn objects: group selection and dragging, handles, box
 * selection, sansha vertex edits, keyboard moves, text re-editing, toolbar changes, the context
 * menu, shortcuts, the delete tool and ungrouping. DrawRectangle leaves four lines and four
 * dimension texts in group 1, and DrawAndSelectEllipse leaves one ellipse selected by its centre.
 * Object order in canvasObjects is the stacking order that the ordering commands change.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static かんたん地積測量図ver1_08.MainForms;

public class SelectTests : FormTest
{
    object Selected => Get<object>("selectedObject");
    ToolStripItemCollection Menu => Get<ContextMenuStrip>("contextMenu").Items;

    void DrawRectangle()
    {
        Tool("rbRectangle");
        Answer("10|5");
        Drag(100, 100, 250, 180);
        Tool("rbSelect");
    }

    CustomEllipse DrawAndSelectEllipse(double x, double y)
    {
        Tool("rbEllipse");
        Answer("6|4");
        // Selection clicks go to e.Pos, which is the ellipse centre.
        Drag(x, y, x + 100, y + 60);
        Tool("rbSelect");
        var e = All<CustomEllipse>().Single();
        Click(e.Pos.X, e.Pos.Y);
        return e;
    }

    [Fact]
    public void Job11_ClickSelectsTheGroupAndDragMovesIt()
    {
        DrawRectangle();
        var before = All<CustomText>().Select(t => t.Pos.Y).ToList();
        // The press at (110,100) lands on the top side, selecting group 1; the move adds (20,30)
        // to every member.
        Drag(110, 100, 130, 130);

        Assert.Equal(1, ((ILayerObject)Selected).GroupId);
        Assert.Equal(new[] { 120.0, 130.0, 120 + M(10), 130 + M(5) }, new[] { All<CustomLine>()[0].Start.X, All<CustomLine>()[0].Start.Y, All<CustomLine>()[2].Start.X, All<CustomLine>()[2].Start.Y }, new RoundedComparer());
        Assert.Equal(before.Select(y => y + 30), All<CustomText>().Select(t => t.Pos.Y), new RoundedComparer());
    }

    [Fact]
    public void HandlesRotateAndResizeEllipsesAndRotateText()
    {
        var e = DrawAndSelectEllipse(100, 100);
        var handle = e.GetRotateHandlePoint();
        // Dragging the rotate handle to a point due right of the centre is expected to give 90°.
        Drag(handle.X, handle.Y, e.Pos.X + 100, e.Pos.Y);
        Assert.Equal(90, e.Angle, 0);
        var corner = e.GetCornerPoint(e.Width / 2, e.Height / 2);
        // Doubling the corner's distance from the centre doubles the width from M(6) to M(12).
        Drag(corner.X, corner.Y, e.Pos.X + (corner.X - e.Pos.X) * 2, e.Pos.Y + (corner.Y - e.Pos.Y) * 2);
        Assert.Equal(M(12), e.Width, 0);

        Tool("rbAddText");
        Answer("境界");
        Click(500, 300);
        Tool("rbSelect");
        var t = All<CustomText>().Single();
        Drag(540, 280, 500, 260);
        // From the text at (500,300), the grab point (540,280) lies at −26.57° and the release
        // point (500,260) at −90°. The expected angle is the difference between them.
        Assert.Equal(-90 + 26.57, t.Angle, 1);
    }

    [Fact]
    public void BoxDragGroupsWhatItEnclosesAndCtrlClickJoins()
    {
        Tool("rbAddBoundaryMark");
        Click(100, 100); Click(200, 150); Click(400, 400);
        Tool("rbSelect");
        // The box encloses only the first two marks, which share new group 1, and the first
        // becomes the selected object.
        Drag(50, 50, 250, 250);
        var marks = All<CustomBoundaryMark>();
        Assert.Equal(new[] { 1, 1, -1 }, marks.Select(m => m.GroupId));
        Assert.Same(marks[0], Selected);

        Hold(Keys.ControlKey, true);
        // Ctrl+click adds the outside mark to the existing group instead of replacing the
        // selection.
        Click(400, 400);
        Assert.Equal(new[] { 1, 1, 1 }, marks.Select(m => m.GroupId));
    }

    [Fact]
    public void RightDragOfASanshaVertexRecomputesItsTextsHistoryAndTotal()
    {
        DrawSansha("20", "16", "12");
        Press("btnTable");
        Tool("rbSelect");
        var c = All<CustomLine>()[1].End;
        double cx = c.X, cy = c.Y;
        // A right-drag moves vertex C up by 100 px while A and B stay put.
        Drag(cx, cy, cx, cy - 100, MouseButtons.Right);

        // Base AB stays 300 px = 20 m, and the height grows by 100 / M(1) m. The area therefore
        // grows by 20 × that / 2 = 10 × 100 / M(1), reaching 162.15.
        double area = 96 + 10 * 100 / M(1);
        Assert.Equal($"総地積: {area:F2} ㎡", Area);
        Assert.Equal("162.15", $"{area:F2}");
        var row = Get<System.Collections.Generic.List<SanshaTriangleData>>("sanshaHistory").Single();
        Assert.Equal(area, row.Area, 3);
        Assert.Equal($"{area:F2}", All<SanshaTableObject>().Single().TotalAreaText);
        var dims = All<CustomText>().Where(t => t.IsSanshaDimension).Select(t => t.Text).ToList();
        Assert.Equal(3, dims.Count);
        Assert.Contains("20.00m", dims);
        Assert.DoesNotContain("12.00m", dims);
    }

    [Fact]
    public void ArrowKeysMoveTheSelectionAndCtrlArrowsResize()
    {
        DrawRectangle();
        Click(110, 100);
        Key(Keys.Right);
        Key(Keys.Shift | Keys.Down);
        var start = All<CustomLine>()[0].Start;
        // Right moves the selection by 0.01 m; Shift+Down moves it by 0.1 m.
        Assert.Equal(new[] { 100 + M(0.01), 100 + M(0.1) }, new[] { start.X, start.Y }, new RoundedComparer());

        var e = DrawAndSelectEllipse(400, 400);
        Key(Keys.Control | Keys.Right);
        // Ctrl+Right widens the ellipse by a factor of 1.005.
        Assert.Equal(M(6) * 1.005, e.Width, 6);
    }

    [Fact]
    public void DoubleClickReEditsText()
    {
        Tool("rbAddText");
        Answer("境界");
        Click(300, 250);
        Tool("rbSelect");
        Click(300, 250);
        Answer("境界杭");
        typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(Canvas, new object[] { System.EventArgs.Empty });

        // The re-edit dialog is prefilled with the current text, which seen records.
        Assert.Equal("文字の再編集:境界", seen.Last());
        Assert.Equal("境界杭", All<CustomText>().Single().Text);
    }

    [Fact]
    public void ToolbarAppliesToTheSelectionAndFillsAClosedGroup()
    {
        Tool("rbAddText");
        Answer("境界");
        Click(500, 300);
        Tool("rbAddBoundaryMark");
        Click(600, 300);
        DrawRectangle();

        Click(500, 300);
        Get<ComboBox>("cmbLineColor").SelectedIndex = 2;
        Get<NumericUpDown>("numFontSize").Value = 14;
        var text = All<CustomText>().First(t => !t.IsSanshaDimension);
        // Line-colour index 2 is expected to be blue; colour and font size go to the selected text
        // only.
        Assert.Equal((Color.Blue, 14f), (text.TextColor, text.LocalFontSize));

        Click(600, 300);
        Get<NumericUpDown>("numItemScale").Value = 3;
        // Item scale 3 gives a mark size of 10.5, again 3.5 per unit of scale.
        Assert.Equal(10.5, All<CustomBoundaryMark>().Single().Size, 6);

        // The rectangle's inside is white before a fill is chosen, and the point (150,140) lies
        // inside it.
        Assert.Equal(Color.White.ToArgb(), Pixel(150, 140).ToArgb());
        Click(110, 100);
        Get<ComboBox>("cmbFillColor").SelectedIndex = 2;
        Get<ComboBox>("cmbFillPattern").SelectedIndex = 1;
        var inside = Pixel(150, 140);
        Assert.Equal("255,128,128", $"{inside.R},{inside.G},{inside.B}");
    }

    [Fact]
    public void Job12_ContextMenuCopiesPastesOrdersAndDeletes()
    {
        DrawRectangle();
        Click(130, 100, MouseButtons.Right);
        Menu[0].PerformClick();
        Click(130, 100, MouseButtons.Right);
        Menu[1].PerformClick();
        var pasted = All<CustomLine>().Where(l => l.GroupId == 2).ToList();
        // The paste is offset by 30 px and becomes a new group 2: four lines and four texts, 16
        // objects in all.
        Assert.Equal((130.0, 130.0), (pasted[0].Start.X, pasted[0].Start.Y));
        Assert.Equal(16, Objects.Count);

        // Items 10 and 7 move the selected group to the start and the end of the list.
        Menu[10].PerformClick();
        Assert.Equal(2, Objects[0].GroupId);
        Menu[7].PerformClick();
        Assert.Equal(2, Objects.Last().GroupId);

        Answer(DialogResult.OK);
        Menu[5].PerformClick();
        Assert.Contains("【無料お試し版の制限】", seen.Last());

        // Item 2 deletes the selected pasted group, leaving only group 1's eight objects.
        Menu[2].PerformClick();
        Assert.Equal(8, Objects.Count(o => o.GroupId == 1));
        Assert.Equal(8, Objects.Count);
    }

    [Fact]
    public void ShortcutKeysCopyPasteOrderAndDelete()
    {
        Tool("rbAddBoundaryMark");
        Click(100, 100); Click(200, 100); Click(300, 100);
        Tool("rbSelect");
        var first = All<CustomBoundaryMark>()[0];
        Click(100, 100);
        Key(Keys.Control | Keys.C);
        Key(Keys.Control | Keys.V);
        var copy = (CustomBoundaryMark)Selected;
        // Ctrl+V pastes 30 px away and selects the copy.
        Assert.Equal((130.0, 130.0), (copy.Pos.X, copy.Pos.Y));
        // End moves the copy to index 0 and Home to the last index; PageUp moves it up one index
        // and PageDown down one.
        Key(Keys.End);
        Assert.Same(copy, Objects[0]);
        Key(Keys.PageUp);
        Assert.Same(copy, Objects[1]);
        Key(Keys.Home);
        Assert.Same(copy, Objects[3]);
        Key(Keys.PageDown);
        Assert.Same(copy, Objects[2]);
        Key(Keys.Delete);
        Assert.Equal(3, Objects.Count);
        Assert.Same(first, Objects[0]);
    }

    [Fact]
    public void Job13_DeleteToolRemovesTheWholeSanshaGroupAndItsHistory()
    {
        DrawSansha("20", "16", "12");
        Tool("rbAddBoundaryMark");
        Click(600, 600);
        Tool("rbDelete");
        // A click on side AB removes all seven sansha objects and the history row, leaving only
        // the mark.
        Click(200, 400);

        Assert.IsType<CustomBoundaryMark>(Objects.Single());
        Assert.Empty(Get<System.Collections.Generic.List<SanshaTriangleData>>("sanshaHistory"));
        Assert.Equal("総地積: 0.00 ㎡", Area);
    }

    [Fact]
    public void Job21_UngroupClearsTheGroup()
    {
        DrawRectangle();
        Click(110, 100);
        Press("btnClearGroup");

        // Ungrouping sets every member's GroupId to −1 and clears the selection.
        Assert.All(Objects, o => Assert.Equal(-1, o.GroupId));
        Assert.Null(Selected);
    }
}
