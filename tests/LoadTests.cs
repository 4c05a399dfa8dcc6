/*
 * Checks opening a drawing file and the polygon builder behind area totals. WriteFile writes a
 * pipe-delimited file to a fresh temp folder. The load test answers the file dialog with that path
 * and then confirms the completion message. Afterwards it checks the objects, scale, paper, frame,
 * title and zoom the form shows.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static かんたん地積測量図ver1_08.MainForms;

public class LoadTests : FormTest
{
    static string WriteFile(params string[] lines)
    {
        string path = TempFile("土地.chiseki");
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void Job16_LoadReadsEveryKindOfLineAndTheTable()
    {
        string path = WriteFile(
            "CONFIG|7.559055118110237|9|1123|794|True",
            "LINE|100|100|251.18|100|0|-16777216|2|1|True|-1|0|0.5",
            "LINE|251.18|100|100|172.57|0|-16777216|2|1|False|-1|0|0.5",
            "LINE|100|172.57|100|100|0|-16777216|2|1|False|-1|0|0.5",
            "TEXT|150|124|S1|-65536|9|False|0|1|False|-1|0|0.5",
            "IMAGE|500|300|" + Path.Combine(Path.GetTempPath(), "gone", "gone.png") + "|100|80|0|1|-1|-1|0|0.5",
            "TABLE_START|800|500|280|72|96.00|-1|0|0|0.5",
            "TABLE_ROW|S1|20.00|9.60|96.00",
            "TABLE_END",
            "SANSHAHIST|S1|20|9.6|96",
            "FUTURE|1|2");
        // The path goes into the file dialog, and OK closes the completion message.
        Answer(path, DialogResult.OK);
        Press("btnLoad");

        Assert.Equal("読込完了:図面データを読み込みました。", seen.Last());
        var table = All<SanshaTableObject>().Single();
        Assert.Equal(new[] { "S1", "20.00", "9.60", "96.00" }, table.Rows.Single());
        Assert.Equal(3, All<CustomLine>().Count(l => l.GroupId == 1));
        // Three lines, one text, one image and one table, six objects in all.
        Assert.Equal(6, Objects.Count);
        Assert.Equal("総地積: 96.00 ㎡", Area);
        Assert.Equal("1/500", Get<ComboBox>("cmbPresetScale").Text);
        Assert.Equal("A4 (横)", Get<ComboBox>("cmbPaperSize").Text);
        Assert.True(Get<bool>("showLayoutFrame"));
        var placeholder = (Bitmap)All<CustomImage>().Single().Img;
        Assert.Equal(Color.Gainsboro.ToArgb(), placeholder.GetPixel(2, 2).ToArgb());
        Assert.Equal("かんたん地積測量図ver1.08【無料お試し版】 - [土地.chiseki]", form.Text);
        Assert.Equal("70%", Get<Label>("lblZoom").Text);
    }

    [Fact]
    public void LoadAsksToSaveUnsavedChangesFirst()
    {
        Tool("rbAddBoundaryMark");
        Click(100, 100);
        // Yes leads to the trial-limit message and no file dialog; Cancel stops the second load.
        // Either way the mark stays.
        Answer(DialogResult.Yes, DialogResult.OK);
        Press("btnLoad");
        Answer(DialogResult.Cancel);
        Press("btnLoad");

        Assert.Equal(new[] { "読込の確認", "機能制限", "読込の確認" }, seen.Select(s => s.Split(':')[0]));
        Assert.Single(Objects);
    }

    [Fact]
    public void BuildAllPolygonsClosesARingAndLeavesAnOpenChain()
    {
        PointD P(double x, double y) => new PointD(x, y);
        // Two sides run against the ring's direction, so the builder must match shared endpoints
        // whichever way a line points.
        var ring = new System.Collections.Generic.List<CustomLine> { new CustomLine(P(0, 0), P(10, 0)), new CustomLine(P(10, 10), P(10, 0)), new CustomLine(P(10, 10), P(0, 10)), new CustomLine(P(0, 0), P(0, 10)) };
        var chain = new System.Collections.Generic.List<CustomLine> { new CustomLine(P(20, 0), P(30, 0)), new CustomLine(P(30, 0), P(30, 10)), new CustomLine(P(30, 10), P(20, 10)) };
        var build = typeof(かんたん地積測量図ver1_08.MainForms).GetMethod("BuildAllPolygons", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        System.Collections.IList Polys(System.Collections.Generic.List<CustomLine> lines) => (System.Collections.IList)build.Invoke(form, new object[] { lines });

        // Only the closed square forms a polygon; the open chain passed with it adds none.
        Assert.Single(Polys(ring.Concat(chain).ToList()));
        Assert.Empty(Polys(chain));
    }
}
