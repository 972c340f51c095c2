/*
 * Builds the settings form from four cards and fills each control from Preferences. Nothing is
 * stored until Save. Save writes the autostart entry first, then every preference, then applies
 * the interface language and runs the apply callback. The speech-language dialog and the models
 * callback are opened from the Model card.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MixSpeech;
using Microsoft.Win32;
namespace MixVoice {
internal sealed class SettingsWindow : AppWindow
{
    private readonly MicrophoneControl microphone;
    internal SettingsWindow(SpeechEngine engine, System.Action showModels, System.Action apply, bool sample = false, IStartupStore startup = null, CatalogModel sampleModel = null)
    {
        Text = L10n.T("Настройки"); ClientSize = new Size(832, 768);
        Label title=Theme.Text(L10n.T("Настройки"),32,24,768,48); title.Font=new Font(Font.FontFamily,22,FontStyle.Bold); Controls.Add(title);
        CardPanel record=Group("Запись",32,88), mic=Group("Микрофон",424,88), model=Group("Модель",32,368), general=Group("Общие",424,368);
        // The key list order must match RecordingKey, because Save casts the selected index back
        // to that enum. Toggle mode is index 1.
        ComboBox keys=Combo(new[] {"Правый Ctrl","Правый Alt","Ctrl+Shift+Space"},(int)Preferences.Key,328); ComboBox mode=Combo(new[] {"Режим: удерживать","Режим: нажать-нажать"},Preferences.ToggleMode?1:0,328);
        record.Controls.Add(Theme.Text(L10n.T("Клавиша записи"),24,56,328,24,true)); Place(record,keys,24,88); Place(record,mode,24,136);
        CheckBox sounds=Check("Звук начала и конца записи",Preferences.Sounds,328); Place(record,sounds,24,184); sounds.Height=48;
        microphone=new MicrophoneControl(sample,328); Place(mic,microphone,24,56);
        // In sample mode the shown model is sampleModel, or else the first catalog model whose id
        // contains "parakeet". Otherwise it is the model the speech policy picks from the
        // installed ones, or null when there is none.
        ModelInfo active=Preferences.Speech.Select(engine.EnumerateModels(),Preferences.ModelId,Preferences.ModelRevision); CatalogModel shown=sample?sampleModel??engine.Store.Catalog.models.First(m=>m.id.Contains("parakeet")):active==null?null:active.Definition;
        model.Controls.Add(Theme.Text(L10n.T("Активная модель"),24,56,328,24,true));
        Label name=Theme.Text(shown==null?L10n.T("Не установлена"):ModelPresentation.Name(shown),24,88,328,32); name.Font=new Font(Font.FontFamily,15,FontStyle.Bold); model.Controls.Add(name);
        Label technical=Theme.Text(shown==null?"":shown.displayName,24,128,328,28,true,9); model.Controls.Add(technical);
        Label recognitionMode=Theme.Text(shown==null?"":ModelPresentation.Mode(shown),24,156,328,36,true,8.5f); model.Controls.Add(recognitionMode);
        // The speech-language dialog may change the policy, so the active model is selected again
        // and the three labels are refreshed; sample mode keeps its sample model.
        Button language=Theme.Button("Язык речи…",()=>{using(SpeechLanguageWindow window=new SpeechLanguageWindow(engine,sample))window.ShowDialog(this);if(sample)return;ModelInfo current=Preferences.Speech.Select(engine.EnumerateModels(),Preferences.ModelId,Preferences.ModelRevision);name.Text=current==null?L10n.T("Не установлена"):ModelPresentation.Name(current.Definition);technical.Text=current==null?"":current.Definition.displayName;recognitionMode.Text=current==null?"":ModelPresentation.Mode(current.Definition);},false);language.AutoSize=false;language.Width=204;Place(model,language,148,192);
        Place(model,Theme.Button("Модели…",showModels,false),24,192);
        general.Controls.Add(Theme.Text(L10n.T("Язык интерфейса"),24,56,328,24,true));
        // Item 0 is Auto and the languages follow in L10n.Languages order. "auto" or an unlisted
        // code gives IndexOf -1, so index 0 is selected; the code at position 2 selects index 3.
        PrintableComboBox lang=new PrintableComboBox{Width=328,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName=L10n.T("Язык интерфейса")}; lang.Items.Add(L10n.T("Авто"));foreach(string code in L10n.Languages)lang.Items.Add(L10n.NativeName(code));lang.SelectedIndex=System.Array.IndexOf(L10n.Languages,Preferences.Language)+1; Place(general,lang,24,88);
        general.Controls.Add(Theme.Text(L10n.T("Применяется после сохранения"),24,124,328,28,true,8.5f)); general.Height=312;
        CheckBox updates=Check("Проверять обновления",Preferences.CheckUpdates,328); Place(general,updates,24,248);
        CheckBox copy=Check("Только копировать",Preferences.CopyOnly,328); Place(general,copy,24,152);
        // A supplied store wins. Without one, sample mode keeps the command in memory and the real
        // window uses the registry.
        IStartupStore storage=startup??(sample?(IStartupStore)new SampleStartupStore():new WindowsStartupStore());
        // The box is checked only when the stored value equals the quoted executable path exactly.
        // The changed flag limits the startup write to the case where the user toggled it.
        CheckBox autorun=Check("Запускать с Windows",storage.Read()==Startup.Command(Application.ExecutablePath),328); bool changed=false; autorun.CheckedChanged+=(s,e)=>changed=true; Place(general,autorun,24,200);
        // On a startup write error a message is shown and Save returns before any preference is
        // stored, so the window stays open.
        Button save=Theme.Button("Сохранить",()=>{try {if(changed)Startup.Set(storage,autorun.Checked,Application.ExecutablePath);} catch(System.Exception ex){MessageBox.Show(this,UiErrors.Message(ex),Text);return;}
            // Interface index 0 stores "auto"; any other index maps back to L10n.Languages[index -
            // 1], the reverse of the mapping used when the list was filled.
            Preferences.CheckUpdates=updates.Checked;Preferences.Key=(RecordingKey)keys.SelectedIndex;Preferences.ToggleMode=mode.SelectedIndex==1;Preferences.CopyOnly=copy.Checked;Preferences.Sounds=sounds.Checked;Preferences.Language=lang.SelectedIndex==0?"auto":L10n.Languages[lang.SelectedIndex-1];Preferences.SaveAll();Preferences.ApplyLanguage();apply();Close();}, true);
        Place(this,save,32,704);
        Button close=Theme.Button("Закрыть",Close,false);
        Place(this,close,184,704);
        AcceptButton=save;CancelButton=close;Theme.Apply(this);
    }
    /// <summary>
    /// Each card is 376 by 264, holds a bold localized title, and is added to the form before it is
    /// returned. The key is localized for both the title and the accessible name.
    /// </summary>
    private CardPanel Group(string key,int x,int y){CardPanel card=new CardPanel{Left=x,Top=y,Width=376,Height=264,AccessibleName=L10n.T(key)};Label title=Theme.Text(L10n.T(key),24,16,328,32);title.Font=new Font(Font.FontFamily,13,FontStyle.Bold);card.Controls.Add(title);Controls.Add(card);return card;}
    private static void Place(Control parent,Control child,int x,int y){child.Location=new Point(x,y);parent.Controls.Add(child);}
    /// <summary>
    /// Also used by the speech-language window. selected must be a valid index into keys, or
    /// setting SelectedIndex throws.
    /// </summary>
    internal static ComboBox Combo(string[] keys,int selected,int width=688)
    {
        PrintableComboBox box=new PrintableComboBox{Width=width,DropDownStyle=ComboBoxStyle.DropDownList,Margin=new Padding(0,8,0,8)};
        foreach(string key in keys)box.Items.Add(L10n.T(key)); box.SelectedIndex=selected; return box;
    }
    /// <summary>
    /// The localized text is also the accessible name, so screen readers announce the same label.
    /// </summary>
    internal static CheckBox Check(string key,bool value,int width=688)
    {
        return new MixCheckBox{Text=L10n.T(key),Checked=value,Width=width,Height=40,
            AccessibleName=L10n.T(key)};
    }
    /// <summary>
    /// The microphone control is disposed explicitly before the base form disposal.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing)microphone.Dispose();base.Dispose(disposing);}
}
/// <summary>
/// Keeps the command only in memory, so sample mode never changes the registry.
/// </summary>
internal sealed class SampleStartupStore : IStartupStore { internal string Value; public string Read() { return Value; } public void Write(string command) { Value = command; } }
}
