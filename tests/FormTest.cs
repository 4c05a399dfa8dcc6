using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using かんたん地積測量図ver1_08;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Program と同じく new MainForms() で作った画面を、利用者と同じ入口から操作する
public abstract class FormTest : IDisposable
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    protected readonly MainForms form = new MainForms();
    protected readonly List<string> seen = new List<string>();
    readonly Queue<object> answers = new Queue<object>();
    readonly Timer timer = new Timer { Interval = 30 };

    protected FormTest()
    {
        timer.Tick += AnswerDialog;
        timer.Start();
        form.Show();
    }

    public void Dispose() { timer.Dispose(); form.Dispose(); }

    protected T Get<T>(string name) => (T)typeof(MainForms).GetField(name, Any).GetValue(form);
    protected void Set(string name, object value) => typeof(MainForms).GetField(name, Any).SetValue(form, value);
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
        var dlg = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form && f.Visible && f.Modal);
        if (dlg == null || answers.Count == 0) return;
        object a = answers.Dequeue();
        var boxes = Flatten(dlg).Where(c => c is TextBox || (c is ComboBox cb && cb.DropDownStyle == ComboBoxStyle.DropDown)).ToList();
        string text = dlg.GetType().GetField("msgbox_text", Any)?.GetValue(dlg) as string ?? string.Join("/", boxes.Select(b => b.Text));
        seen.Add(dlg.Text + ":" + text);
        if (a is DialogResult r) { dlg.DialogResult = r; return; }
        var values = ((string)a).Split('|');
        for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
        ((Button)dlg.AcceptButton).PerformClick();
    }

    static IEnumerable<Control> Flatten(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Flatten(x)));

    // キャンバスの座標 (用紙の左上から、表示倍率 100% で) でマウスを操作する
    protected void Mouse(string what, MouseButtons button, double x, double y, int delta = 0)
    {
        var pan = Get<System.Drawing.PointF>("panOffset");
        float zoom = Get<float>("zoomFactor");
        var args = new MouseEventArgs(button, 1, (int)Math.Round(x * zoom + pan.X), (int)Math.Round(y * zoom + pan.Y), delta);
        typeof(Control).GetMethod("On" + what, Any).Invoke(Canvas, new object[] { args });
    }

    protected void Click(double x, double y, MouseButtons button = MouseButtons.Left)
    {
        Mouse("MouseDown", button, x, y);
        Mouse("MouseUp", button, x, y);
    }

    protected void Drag(double x1, double y1, double x2, double y2, MouseButtons button = MouseButtons.Left)
    {
        Mouse("MouseDown", button, x1, y1);
        Mouse("MouseMove", button, x2, y2);
        Mouse("MouseUp", button, x2, y2);
    }

    protected double M(double meters) => meters * Get<double>("scale");

    // 三斜作図: 3 回クリックして辺長ダイアログに答える (A=(100,400), B=(400,400), C=(250,200))
    protected void DrawSansha(string ab, string bc, string ca)
    {
        Answer(ab + "|" + bc + "|" + ca);
        Click(100, 400); Click(400, 400); Click(250, 200);
    }

    protected bool Key(Keys keys)
    {
        var msg = new Message();
        return (bool)typeof(MainForms).GetMethod("ProcessCmdKey", Any).Invoke(form, new object[] { msg, keys });
    }
}
