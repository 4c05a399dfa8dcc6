/*
 * Base for the form tests: it creates and shows a MainForms and works it through the same handlers
 * a user triggers. Modal dialogs block the test thread, so a WinForms timer polls every 100 ms. It
 * answers the newest modal form from the Answer queue and records each dialog's title and text in
 * seen. Private fields are read by reflection. Mouse input is passed to the canvas's protected On*
 * handlers after converting paper coordinates with the current zoom and pan. Shift and Ctrl are
 * simulated by writing Mono's X11 key-state table, which Dispose resets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using かんたん地積測量図ver1_08;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Program と同じく new MainForms() で作った画面を、利用者と同じ入口から操作する
public abstract class FormTest : IDisposable
{
    /// <summary>
    /// Covers public and non-public instance members, as needed for the form's private fields and
    /// protected handlers.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    protected readonly MainForms form = new MainForms();
    protected readonly List<string> seen = new List<string>();
    readonly Queue<object> answers = new Queue<object>();
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so it can reach dialogs while ShowDialog runs its
    /// nested message loop.
    /// </summary>
    readonly Timer timer = new Timer { Interval = 100 };
    Form opened;

    protected FormTest()
    {
        timer.Tick += AnswerDialog;
        timer.Start();
        form.Show();
    }

    /// <summary>
    /// The key-state table is static, so Shift and Ctrl are released here or they would stay
    /// pressed in the next test.
    /// </summary>
    public void Dispose() { Hold(Keys.ShiftKey, false); Hold(Keys.ControlKey, false); timer.Dispose(); form.Dispose(); }

    /// <summary>
    /// Throws if the field is missing or has another type, so renamed form fields fail loudly in
    /// tests.
    /// </summary>
    protected T Get<T>(string name) => (T)typeof(MainForms).GetField(name, Any).GetValue(form);
    protected List<MainForms.ILayerObject> Objects => Get<List<MainForms.ILayerObject>>("canvasObjects");
    protected List<T> All<T>() => Objects.OfType<T>().ToList();
    protected string Area => Get<Label>("lblArea").Text;
    protected Control Canvas => Get<Control>("canvas");
    protected void Tool(string name) => Get<RadioButton>(name).Checked = true;
    protected void Press(string name) => Get<Button>(name).PerformClick();

    // 次に開くモーダルダイアログへの答え: DialogResult か、テキスト欄・ファイル名に順に入れる文字列 ('|' 区切り)
    protected void Answer(params object[] next) { foreach (var a in next) answers.Enqueue(a); }

    void AnswerDialog(object sender, EventArgs e)
    {
        // The search covers the process-wide OpenForms list, which is one reason parallel test
        // runs are turned off.
        var dlg = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form && f.Visible && f.Modal);
        if (dlg == null || answers.Count == 0) return;
        // 開いた次の tick で答える (Mono のファイルダイアログは縮小画像を作り終える前に閉じると止まる)
        if (dlg != opened) { opened = dlg; return; }
        object a = answers.Dequeue();
        // Text boxes and editable combos are collected in control-tree order; answer values fill
        // them in that order.
        var boxes = Flatten(dlg).Where(c => c is TextBox || (c is ComboBox cb && cb.DropDownStyle == ComboBoxStyle.DropDown)).ToList();
        // Mono's message box keeps its text in a private field; other dialogs report their boxes'
        // contents joined with '/'.
        string text = dlg.GetType().GetField("msgbox_text", Any)?.GetValue(dlg) as string ?? string.Join("/", boxes.Select(b => b.Text));
        seen.Add(dlg.Text + ":" + text);
        // A DialogResult closes the dialog directly. A string fills the boxes, and the dialog's
        // accept button must be a Button.
        if (a is DialogResult r) { dlg.DialogResult = r; return; }
        var values = ((string)a).Split('|');
        for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
        ((Button)dlg.AcceptButton).PerformClick();
    }

    // 新しい一時フォルダのファイル名
    protected static string TempFile(string name)
    {
        // A random folder per call keeps files from different tests apart while still allowing
        // fixed file names.
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    /// <summary>
    /// Depth-first: each control comes before its children.
    /// </summary>
    static IEnumerable<Control> Flatten(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Flatten(x)));

    // キャンバスの座標 (用紙の左上から、表示倍率 100% で) でマウスを操作する
    System.Drawing.Point ToScreen(double x, double y)
    {
        var pan = Get<System.Drawing.PointF>("panOffset");
        float zoom = Get<float>("zoomFactor");
        // Paper point × zoom + pan gives the canvas client pixel; the result is rounded to whole
        // pixels.
        return new System.Drawing.Point((int)Math.Round(x * zoom + pan.X), (int)Math.Round(y * zoom + pan.Y));
    }

    protected void Mouse(string what, MouseButtons button, double x, double y, int delta = 0)
    {
        var pt = ToScreen(x, y);
        // Calls the protected handler on the canvas so the form's event code runs as it would for
        // real input, without a real pointer.
        typeof(Control).GetMethod("On" + what, Any).Invoke(Canvas, new object[] { new MouseEventArgs(button, 1, pt.X, pt.Y, delta) });
    }

    protected void Click(double x, double y, MouseButtons button = MouseButtons.Left)
    {
        Mouse("MouseDown", button, x, y);
        Mouse("MouseUp", button, x, y);
    }

    protected void Drag(double x1, double y1, double x2, double y2, MouseButtons button = MouseButtons.Left)
    {
        Mouse("MouseDown", button, x1, y1);
        // A single move event to the end point is enough; intermediate positions are not sent.
        Mouse("MouseMove", button, x2, y2);
        Mouse("MouseUp", button, x2, y2);
    }

    /// <summary>
    /// Converts metres to paper pixels at the form's current scale, so results change after the
    /// scale is changed.
    /// </summary>
    protected double M(double meters) => meters * Get<double>("scale");

    // 三斜作図: 3 回クリックして辺長ダイアログに答える (A=(100,400), B=(400,400), C=(250,200))
    protected void DrawSansha(string ab, string bc, string ca)
    {
        Answer(ab + "|" + bc + "|" + ca);
        Click(100, 400); Click(400, 400); Click(250, 200);
    }

    // Mono の X11 キーボード状態で Shift / Ctrl を押したままにする (Control.ModifierKeys が読む)
    protected void Hold(Keys key, bool down)
    {
        var keyboard = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        ((byte[])keyboard.GetType().GetField("key_state_table", Any).GetValue(keyboard))[(int)key] = (byte)(down ? 0x80 : 0);
    }

    // キャンバスを描いて、用紙の座標 (x, y) の色を返す
    protected System.Drawing.Color Pixel(double x, double y)
    {
        using (var bmp = new System.Drawing.Bitmap(Canvas.Width, Canvas.Height))
        {
            // Draws the whole canvas off-screen, so the colour reflects the current zoom and pan.
            Canvas.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, Canvas.Width, Canvas.Height));
            var pt = ToScreen(x, y);
            return bmp.GetPixel(pt.X, pt.Y);
        }
    }

    // 多角形作図: グリッド吸着で 4 m × 5 m の四角形を閉じる
    protected void DrawPolygon()
    {
        Tool("rbPolygon");
        Get<CheckBox>("chkSnapGrid").Checked = true;
        foreach (var (x, y) in new[] { (2, 2), (6, 2), (6, 7), (2, 7) }) Click(M(x), M(y));
        // The right click closes the polygon; its position is not part of the shape.
        Click(500, 500, MouseButtons.Right);
    }

    protected bool Key(Keys keys)
    {
        var msg = new Message();
        // Calls the form's shortcut handler with an empty message and returns whether it handled
        // the key.
        return (bool)typeof(MainForms).GetMethod("ProcessCmdKey", Any).Invoke(form, new object[] { msg, keys });
    }
}
