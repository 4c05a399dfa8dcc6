/*
 * Runs the program's entry point and, from a timer, reads the first MainForms window's title, area
 * label, scale, paper, mode and sansha button, then closes it. The checks after Invoke only work
 * if the entry point keeps running until that window has closed.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using かんたん地積測量図ver1_08;
using Xunit;

public class StartTests
{
    [Fact]
    public void Job1_MainOpensTheTrialWindowWithItsDefaults()
    {
        string[] shown = null;
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            var main = Application.OpenForms.OfType<MainForms>().FirstOrDefault();
            if (main == null) return;
            // Stopped first so a later tick cannot read or close the window again.
            timer.Stop();
            T Get<T>(string name) => (T)typeof(MainForms).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main);
            shown = new[] { main.Text, Get<Label>("lblArea").Text, Get<ComboBox>("cmbPresetScale").Text, Get<ComboBox>("cmbPaperSize").Text, Get<object>("currentMode").ToString(), Get<RadioButton>("rbSansha").Checked.ToString() };
            main.Close();
        };
        timer.Start();
        typeof(MainForms).Assembly.EntryPoint.Invoke(null, null);
        Assert.Equal(new[] { "かんたん地積測量図ver1.08【無料お試し版】 - [新規作成]", "総地積: 0.00 ㎡", "1/250", "A3 (横)", "Sansha", "True" }, shown);
    }
}
