/*
 * Shows a fixed-size about dialog. A top-down, non-wrapping flow panel stacks the name, version,
 * two notes, help and licence links and two buttons, and the theme is applied once the panel is on
 * the form.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
namespace MixVoice {
internal sealed class AboutWindow : AppWindow
{
    internal AboutWindow(System.Action check=null)
    {
        // Each row is 496 wide, which is the 560 client width minus the 32 padding on each side.
        Text=L10n.T("О программе"); ClientSize=new Size(560,468); var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(32),FlowDirection=FlowDirection.TopDown,WrapContents=false};
        // The title keeps the form's own font family at 26 points bold, inside a 56-high row.
        Label name=Theme.Label("MixVoice",496,56); name.Font=new Font(Font.FontFamily,26,FontStyle.Bold); panel.Controls.Add(name);
        panel.Controls.Add(new Label{Text=AppInfo.Version,Width=496,Height=32,ForeColor=Theme.Teal,Margin=new Padding(0,8,0,0)});
        panel.Controls.Add(Theme.Label("Распознавание работает локально",496,32));
        panel.Controls.Add(Theme.Label("Голос никуда не отправляется",496,32));
        panel.Controls.Add(Theme.Link("Справка",()=>HelpWindow.Open(this)));
        // UseShellExecute lets the shell choose the program that opens the notices file in the
        // application folder.
        panel.Controls.Add(Theme.Link("Лицензии",()=>Process.Start(new ProcessStartInfo(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,"THIRD_PARTY_NOTICES.md")){UseShellExecute=true})));
        // Without a check callback this button does nothing.
        panel.Controls.Add(Theme.Button("Проверить сейчас",()=>{if(check!=null)check();},false));
        panel.Controls.Add(Theme.Button("Закрыть",Close,true)); Controls.Add(panel);Theme.Apply(this);
    }
}
}
