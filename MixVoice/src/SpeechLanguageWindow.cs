/*
 * Edits the speech-language policy on a working policy, which is assigned to Preferences.Speech
 * only on Save. Mode, chosen language and preferred languages are read back from the controls by
 * explain, which also shows the model the policy would pick. Per-language pins are edited through
 * the pin-language and pin-model pair, kept in step by update. Every list indexes the same codes
 * array.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MixSpeech;
namespace MixVoice {
internal sealed class SpeechLanguageWindow:AppWindow
{
    /// <summary>
    /// For example, "ru" becomes its native culture name followed by " (RU)". An unknown code is
    /// shown only in upper case.
    /// </summary>
    internal static string LanguageName(string code)
    {
        try{return CultureInfo.GetCultureInfo(code).NativeName+" ("+code.ToUpperInvariant()+")";}catch(CultureNotFoundException){return code.ToUpperInvariant();}
    }
    internal SpeechLanguageWindow(SpeechEngine engine,bool sample=false)
    {
        Text=L10n.T("Язык речи");ClientSize=new Size(776,748);
        // The policy is built from text lines of the current settings. Pins are copied in
        // afterwards, because they are not part of those lines.
        SpeechLanguagePolicy policy=Preferences.ReadSpeech(new[]{"speechMode="+Preferences.Speech.Mode,"speechLanguage="+Preferences.Speech.Language,"speechPreferred="+string.Join(",",Preferences.Speech.Preferred)});
        foreach(System.Collections.Generic.KeyValuePair<string,string> pin in Preferences.Speech.Pins)policy.Pins[pin.Key]=pin.Value;
        // Only installed models that are not revoked and whose status is "ready" count as
        // candidates.
        ModelInfo[] installed=engine.EnumerateModels().Where(m=>!m.Revoked&&m.Definition.status=="ready").ToArray();
        if(sample){
            policy.Mode="manual";policy.Language="ru";policy.Preferred=new[]{"ru","en"};policy.Pins["ru"]="gigaam-v3-e2e-rnnt-int8";
            // Sample mode fixes the policy and treats three catalog models as installed, with
            // paths under ModelRoot, id and revision.
            installed=engine.EnumerateCatalog().Where(m=>m.id=="parakeet-tdt-0.6b-v3-int8"||m.id=="whisper-base-int8"||m.id=="gigaam-v3-e2e-rnnt-int8").Select(m=>new ModelInfo(Path.Combine(engine.ModelRoot,m.id,m.revision),m,false)).ToArray();
        }
        // Codes listed in L10n.Languages come first, in that order. All others share rank 100 and
        // sort by code.
        string[] codes=engine.EnumerateCatalog().SelectMany(m=>m.languages).Distinct().OrderBy(c=>Array.IndexOf(L10n.Languages,c)<0?100:Array.IndexOf(L10n.Languages,c)).ThenBy(c=>c).ToArray();
        Label title=Theme.Text(L10n.T("Язык речи"),32,20,712,42);title.Font=new Font(Font.FontFamily,22,FontStyle.Bold);Controls.Add(title);
        // Index 1 means manual and 2 means preferred. Any other stored mode shows as Auto.
        ComboBox mode=SettingsWindow.Combo(new[]{"Авто","Выбранный язык","Предпочтительные языки"},policy.Mode=="manual"?1:policy.Mode=="preferred"?2:0,712);Place(mode,32,76);mode.AccessibleName=L10n.T("Режим языка речи");
        ComboBox language=Languages(codes,policy.Language,344);Place(language,32,124);language.AccessibleName=L10n.T("Выбранный язык");
        Controls.Add(Theme.Text(L10n.T("Авто работает только в пределах языков модели. Предпочтения выбирают одну модель для всех отмеченных языков, без определения языка и без загрузок."),32,172,712,76,true));
        Controls.Add(Theme.Text(L10n.T("Предпочтительные языки"),32,256,712,28));
        CheckedListBox preferred=new CheckedListBox{Width=712,Height=132,CheckOnClick=true,BorderStyle=BorderStyle.None,AccessibleName=L10n.T("Предпочтительные языки")};
        foreach(string code in codes)preferred.Items.Add(LanguageName(code),policy.Preferred.Contains(code));Place(preferred,32,292);
        Controls.Add(Theme.Text(L10n.T("Модель для языка"),32,442,712,28));
        ComboBox pinLanguage=Languages(codes,policy.Language,344);Place(pinLanguage,32,480);pinLanguage.AccessibleName=L10n.T("Язык закрепления");
        PrintableComboBox pinModel=new PrintableComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=344,AccessibleName=L10n.T("Модель для языка")};Place(pinModel,400,480);
        // update rebuilds the model list for the chosen pin language. modelIds runs parallel to
        // the list items, with "" at index 0 for no pin. updating stops the change handlers from
        // writing pins or recomputing while the list is refilled.
        string[] modelIds=new string[0];bool updating=false;Action update=delegate{
            updating=true;string code=codes[pinLanguage.SelectedIndex];string current;policy.Pins.TryGetValue(code,out current);
            // Models are matched by language and deduplicated by Id, keeping the first one.
            ModelInfo[] models=installed.Where(m=>m.Definition.languages.Contains(code)).GroupBy(m=>m.Id).Select(g=>g.First()).ToArray();
            var ids=new System.Collections.Generic.List<string>{""};pinModel.Items.Clear();pinModel.Items.Add(L10n.T("Без закрепления"));
            foreach(ModelInfo model in models){ids.Add(model.Id);pinModel.Items.Add(ModelPresentation.Name(model.Definition)+" · "+model.Definition.displayName);}
            // A pin to a model that is not installed is kept as an extra entry, so it is not
            // dropped silently.
            if(current!=null&&!ids.Contains(current)){ids.Add(current);pinModel.Items.Add(L10n.T("Закреплённая модель не установлена"));}
            modelIds=ids.ToArray();pinModel.SelectedIndex=current==null?0:Array.IndexOf(modelIds,current);updating=false;};
        // Choosing index 0 removes the pin for that language; any other choice pins the matching
        // model id.
        pinLanguage.SelectedIndexChanged+=delegate{update();};pinModel.SelectedIndexChanged+=delegate{if(updating)return;string code=codes[pinLanguage.SelectedIndex];if(pinModel.SelectedIndex<=0)policy.Pins.Remove(code);else policy.Pins[code]=modelIds[pinModel.SelectedIndex];};update();
        Label selectedModel=Theme.Text("",32,534,712,28);Controls.Add(selectedModel);Label note=Theme.Text("",32,574,712,76,true);Controls.Add(note);
        Action explain=delegate{
            policy.Mode=mode.SelectedIndex==1?"manual":mode.SelectedIndex==2?"preferred":"auto";policy.Language=codes[language.SelectedIndex];policy.Preferred=preferred.CheckedIndices.Cast<int>().Select(i=>codes[i]).ToArray();
            // The active model is chosen from the same installed set, so in sample mode it
            // reflects the sample models.
            ModelInfo active=policy.Select(installed,Preferences.ModelId,Preferences.ModelRevision);
            selectedModel.Text=L10n.T("Активная модель")+": "+(active==null?L10n.T("Не установлена"):ModelPresentation.Name(active.Definition)+" · "+active.Definition.displayName);
            note.Text=L10n.T(active==null?"Для выбранного языка нет установленной модели. Откройте настройки языка речи.":active.Definition.family=="whisper"?"Whisper получает выбранный язык. В режиме Авто язык определяет модель.":"Эта модель не принимает указание языка. Выбор влияет на подбор модели, но не ограничивает язык её ответа.");
            // Each selector is enabled only in the mode that uses it.
            language.Enabled=mode.SelectedIndex==1;preferred.Enabled=mode.SelectedIndex==2;};
        // ItemCheck fires before the checked state changes, so explain is deferred with
        // BeginInvoke until the new state is visible. It is skipped before the handle exists.
        mode.SelectedIndexChanged+=delegate{explain();};language.SelectedIndexChanged+=delegate{explain();};pinModel.SelectedIndexChanged+=delegate{if(!updating)explain();};preferred.ItemCheck+=delegate{if(IsHandleCreated)BeginInvoke(explain);};explain();
        // explain runs once more so the policy matches the controls before it is stored.
        Button save=Theme.Button("Сохранить",delegate{explain();Preferences.Speech=policy;Preferences.SaveAll();Close();},true);Place(save,32,676);AcceptButton=save;
        Button close=Theme.Button("Закрыть",Close,false);Place(close,184,676);CancelButton=close;Theme.Apply(this);
    }
    private static ComboBox Languages(string[] codes,string selected,int width)
    {
        // An unknown selected code falls back to the first entry.
        PrintableComboBox box=new PrintableComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=width};foreach(string code in codes)box.Items.Add(LanguageName(code));box.SelectedIndex=Math.Max(0,Array.IndexOf(codes,selected));return box;
    }
    private void Place(Control child,int x,int y){child.Location=new Point(x,y);Controls.Add(child);}
}
}
