/*
 * Drives each drawing tool through the form's own mouse handlers and checks the shapes, dimension
 * texts and area it leaves behind. Many tests rely on the sansha triangle A=(100,400),
 * B=(400,400), C=(250,200) from DrawSansha. AB is 300 px and BC and CA are 250 px, which the
 * dialog shows as 19.84/16.54/16.54 m. That means M(1) is about 15.12 px per metre at the starting
 * scale, and the same factor yields the measured values in the line, rectangle and ellipse
 * prompts.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static かんたん地積測量図ver1_08.MainForms;

public class DrawTests : FormTest
{
    /// <summary>
    /// Plain Euclidean distance between the two ends, in canvas pixels, so it can be compared with
    /// M(metres).
    /// </summary>
    double Length(CustomLine l) => System.Math.Sqrt(System.Math.Pow(l.End.X - l.Start.X, 2) + System.Math.Pow(l.End.Y - l.Start.Y, 2));
    /// <summary>
    /// Sorted so the checks do not depend on the order the form adds dimension texts; only texts
    /// flagged as sansha dimensions are kept, which excludes the name and area labels.
    /// </summary>
    string[] DimTexts => All<CustomText>().Where(t => t.IsSanshaDimension).Select(t => t.Text).OrderBy(t => t).ToArray();

    [Fact]
    public void Job2_SanshaRedrawsTheTriangleToTheEnteredSides()
    {
        // 20, 16 and 12 form a right triangle (12² + 16² = 20²), so the expected area is 16 × 12 /
        // 2 = 96 m², and Heron's formula gives the same result: s = 24, √(24·4·8·12) = 96.
        DrawSansha("20", "16", "12");

        // The recorded text is the dialog title, a colon and the measured side lengths that were
        // prefilled into its three boxes, as built by AnswerDialog.
        Assert.Equal("三斜辺長の手動調整:19.84/16.54/16.54", seen.Single());
        var lines = All<CustomLine>();
        Assert.All(lines, l => Assert.Equal(1, l.GroupId));
        // Lines are rounded to 6 places and compared within 1e-6, so floating-point noise from
        // redrawing the triangle does not fail the test.
        Assert.Equal(new[] { M(20), M(16), M(12) }, lines.Select(l => System.Math.Round(Length(l), 6)).ToArray(), new RoundedComparer());
        Assert.Equal(new[] { "12.00m", "16.00m", "20.00m" }, DimTexts);
        var label = All<CustomText>().Single(t => !t.IsSanshaDimension);
        Assert.Equal(("S1", Color.Red), (label.Text, label.TextColor));
        // The history row is read straight from the private field, so the test checks the stored
        // area and not only the label.
        var row = Get<System.Collections.Generic.List<SanshaTriangleData>>("sanshaHistory").Single();
        Assert.Equal(("S1", 96.0), (row.Name, System.Math.Round(row.Area, 6)));
        Assert.Equal("総地積: 96.00 ㎡", Area);
    }

    [Fact]
    public void Job2_SidesThatMakeNoTriangleKeepTheClickedPointAndGiveNoArea()
    {
        // 5 + 5 is less than 20, so no triangle exists; the test expects C to stay where it was
        // clicked and no area to be added.
        DrawSansha("20", "5", "5");
        var c = All<CustomLine>()[1].End;
        Assert.Equal((250.0, 200.0), (c.X, c.Y));
        Assert.Equal("総地積: 0.00 ㎡", Area);
    }

    [Fact]
    public void Job2_TextThatIsNoNumberKeepsTheMeasuredSide()
    {
        // A side that does not parse keeps its measured 300 px, so its dimension text still reads
        // 19.84 m while the other two take the entered values.
        DrawSansha("x", "16", "12");
        Assert.Equal(300.0, Length(All<CustomLine>()[0]), 6);
        Assert.Equal(new[] { "12.00m", "16.00m", "19.84m" }, DimTexts);
    }

    [Fact]
    public void Job3_PolygonClosesWithSideAndAreaTexts()
    {
        // The grid-snapped corners span 4 m × 5 m, which gives 20 m² and its converted value on
        // the second line of the area label.
        DrawPolygon();

        Assert.Equal(4, All<CustomLine>().Count(l => l.GroupId == 1));
        Assert.Equal(new[] { "4.00m", "4.00m", "5.00m", "5.00m" }, DimTexts);
        Assert.Equal("20.00 ㎡\n(6.05 坪)", All<CustomText>().Single(t => !t.IsSanshaDimension).Text);
    }

    [Fact]
    public void Job4_LineTakesColourKindThicknessAndTheDimensionLength()
    {
        Tool("rbAddLine");
        Get<ComboBox>("cmbLineColor").SelectedIndex = 1;
        Get<ComboBox>("cmbLineStyle").SelectedIndex = 4;
        Get<ComboBox>("cmbThickness").SelectedIndex = 2;
        // The 100 px drag is prefilled as 6.61 m (100 / 15.12); entering 8 sets the end to 100 +
        // M(8) along the drag direction.
        Answer("8");
        Drag(100, 100, 200, 100);

        Assert.Equal("長さの調整:6.61", seen.Single());
        var line = All<CustomLine>().Single();
        // Combo indices 1, 4 and 2 are expected to select red, the dimension line type and
        // thickness 3.
        Assert.Equal((Color.Red, LineType.Dimension, 3), (line.LineColor, line.Style, line.Thickness));
        Assert.Equal(100 + M(8), line.End.X, 6);
    }

    [Fact]
    public void Job5_RectangleTakesTheEnteredSizes()
    {
        Tool("rbRectangle");
        // The 150 × 80 px drag shows as 9.92/5.29 m; the answer 10|5 replaces both values.
        Answer("10|5");
        Drag(100, 100, 250, 180);

        Assert.Equal("長方形寸法の調整:9.92/5.29", seen.Single());
        var lines = All<CustomLine>();
        Assert.Equal(4, lines.Count(l => l.GroupId == 1));
        Assert.Equal(new[] { M(10), M(5), M(10), M(5) }, lines.Select(Length).ToArray(), new RoundedComparer());
        Assert.Equal(new[] { "10.00m", "10.00m", "5.00m", "5.00m" }, DimTexts);
    }

    [Fact]
    public void Job6_EllipseTakesTheEnteredSizes()
    {
        Tool("rbEllipse");
        Answer("6|4");
        Drag(100, 100, 200, 160);

        Assert.StartsWith("楕円寸法の調整", seen.Single());
        var e = All<CustomEllipse>().Single();
        // Pos is the ellipse centre, so a 6 × 4 m ellipse dragged from (100,100) has its centre at
        // M(3), M(2) from that corner.
        Assert.Equal(new[] { M(6), M(4), 100 + M(3), 100 + M(2) }, new[] { e.Width, e.Height, e.Pos.X, e.Pos.Y }, new RoundedComparer());
    }

    [Fact]
    public void Job6_ShiftDrawsACircle()
    {
        Tool("rbEllipse");
        Hold(Keys.ShiftKey, true);
        // With Shift held, both prefilled boxes show 6.61 m, taken from the 100 px side, and
        // accepting them unchanged gives equal width and height.
        Answer(DialogResult.OK);
        Drag(100, 100, 200, 160);

        Assert.Equal("楕円寸法の調整:6.61/6.61", seen.Single());
        var e = All<CustomEllipse>().Single();
        Assert.Equal(e.Width, e.Height);
    }

    [Fact]
    public void Job7_BoundaryMarkSnapsToALineMidpointAndTakesTheSymbolSize()
    {
        Tool("rbAddLine");
        Drag(100, 100, 300, 100);
        Tool("rbAddBoundaryMark");
        Get<NumericUpDown>("numItemScale").Value = 2.0m;
        // The click at (205,105) is off the line but is expected to snap to the midpoint
        // (200,100); scale 2.0 gives size 7, or 3.5 per unit of scale.
        Click(205, 105);

        var mark = All<CustomBoundaryMark>().Single();
        Assert.Equal((200.0, 100.0, 7.0), (mark.Pos.X, mark.Pos.Y, mark.Size));
    }

    [Fact]
    public void Job8_SlopeSymbolTakesTheSymbolSize()
    {
        Tool("rbAddSlope");
        Get<NumericUpDown>("numItemScale").Value = 1.5m;
        Drag(100, 100, 100, 200);

        var slope = All<CustomSlope>().Single();
        Assert.Equal((100.0, 200.0, 1.5), (slope.Start.X, slope.End.Y, slope.SymbolScale));
    }

    [Fact]
    public void Job9_TextIsPlacedAtTheClick()
    {
        Tool("rbAddText");
        Answer("境界");
        Click(300, 250);

        var text = All<CustomText>().Single();
        Assert.Equal(("境界", 300.0, 250.0), (text.Text, text.Pos.X, text.Pos.Y));
    }

    [Fact]
    public void Job10_ImageIsPlacedAtHalfSizeWithTheOpacity()
    {
        string path = TempFile("図.png");
        // A 40 × 20 bitmap is expected at half size (20 × 10); trackbar value 60 becomes opacity
        // 0.6.
        using (var bmp = new Bitmap(40, 20)) bmp.Save(path);
        Tool("rbAddImage");
        Get<TrackBar>("trkOpacity").Value = 60;
        Answer(path);
        Click(300, 250);

        var image = All<CustomImage>().Single();
        Assert.Equal((20.0, 10.0, 0.6f, 300.0), (image.Width, image.Height, image.Opacity, image.Pos.X));
    }

    [Fact]
    public void HarmlessMistakesAddNothing()
    {
        Tool("rbAddText");
        Answer("  ");
        Click(300, 250);
        Tool("rbPolygon");
        Click(100, 100); Click(200, 100); Click(200, 200, MouseButtons.Right);
        Tool("rbAddLine");
        Drag(100, 100, 102, 100);
        Press("btnTable");

        Assert.Single(seen);
        Assert.Empty(Objects);
    }
}

/// <summary>
/// Compares doubles within 1e-6 for Assert.Equal on sequences.
/// </summary>
class RoundedComparer : System.Collections.Generic.IEqualityComparer<double>
{
    public bool Equals(double a, double b) => System.Math.Abs(a - b) < 1e-6;
    /// <summary>
    /// Values inside the tolerance must share a hash code, so every value gets the same one.
    /// </summary>
    public int GetHashCode(double d) => 0;
}
