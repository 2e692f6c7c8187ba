/*
 * Holds the shelf window's settings dialog for where encrypted prompts are read, its clipboard
 * pasting, and its handling of requests from the generator app. Pasting tries raw PNG clipboard
 * formats first, then a generic bitmap, then a single copied image file. Generator requests go
 * either to ExecuteOrganization, which marks, renames, moves or trashes one file, or to
 * ExecuteMuseBatch, which converts or trashes the checked images. Before acting, both check the
 * name, reparse points, favourites and the file's size and timestamp again, and both keep outcomes
 * by request id so a repeated request gets the same reply. museEpoch is bumped whenever receiving
 * stops, and running work compares its epoch through MuseActive so it stops early; busy blocks
 * other actions while files are changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using IO = System.IO;

sealed partial class Shelf:Window{
    readonly DispatcherTimer museTimer;
    readonly CheckBox autoMuse;
    readonly HashSet<string> staleMuseWrites;
    /// <summary>
    /// Outcome of a single-file request, keyed by request id. It is stored before the reply is sent
    /// and removed only after the reply succeeds, so if Reply throws, a retry of the same id
    /// replays the outcome instead of moving the file again.
    /// </summary>
    readonly Dictionary<string,string> museWriteOutcomes;
    /// <summary>
    /// museEpoch is incremented when receiving is switched off or the window closes, so any work
    /// captured under an earlier value sees itself as stopped.
    /// </summary>
    int museEpoch,armedEpoch;
    /// <summary>
    /// Same replay rule as museWriteOutcomes, but holding whole batch results.
    /// </summary>
    readonly Dictionary<string,MuseBatchOutcome> museBatchOutcomes;
    readonly Button openImage;bool openingExternalImage;
    string restoreKeyFile;
    readonly Button restoreKeyButton,forgetRestoreKey;
    readonly Button restorePromptButton;
    readonly Button editImage,pasteImage;
    readonly ListBox png,webp;
    readonly TextBlock pngTotal,webpTotal;
    readonly CheckBox largeThumbs;
    readonly Image image;
    readonly TextBlock title,status,folder;
    readonly TextBox info;readonly Expander details;
    readonly Slider quality;
    readonly TextBlock qLabel;
    readonly CheckBox trash;readonly Button convert,remove;
    readonly DispatcherTimer timer;ListBox active;FileSystemWatcher watch;
    bool refreshing,busy;int revision;string path;
    string SelectPath;readonly SemaphoreSlim thumbJobs=new SemaphoreSlim(2);
    readonly Dictionary<Entry,BitmapSource> thumbs=new Dictionary<Entry,BitmapSource>();
    readonly Dictionary<object,(long When,int Step)> wheel=new Dictionary<object,(long When,int Step)>();
    /// <summary>
    /// Checked entries; because an Entry carries path, write time and size, a file changed after
    /// checking no longer matches its mark.
    /// </summary>
    string museConfig;bool receiving;readonly HashSet<Entry> marks=new HashSet<Entry>();
    readonly Button slideShow;double slideSeconds=8;bool slideLoop,slideRandom;
    private Func<SlideWindow,Task> exerciseSlideWindow;
    readonly HashSet<string> favorites,tagsSelected;
    readonly ConcurrentDictionary<Entry,PromptInfo> prompts;
    readonly WrapPanel tagChips;readonly TextBox searchBox;readonly CheckBox onlyFavorites,onlyChecked;
    bool indexRunning,filterRefresh,fixtureMode,checkedRefreshScheduled;string indexFolder;Entry[] indexQueue,allRows;
    readonly Button batchPng,clearPng;
    static string PromptRulePath=>IO.Path.Combine(IO.Path.GetDirectoryName(Pref),"prompt-cipher-rule.json");
    /// <summary>
    /// If the rule file is missing, unreadable or malformed, an empty rule with both names blank is
    /// activated and false is returned, so no stale rule stays active.
    /// </summary>
    static bool TryLoadPromptRule(){
        try{PromptCipherRule.Activate(PromptCipherRule.Load(PromptRulePath));return true;}
        catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException||ex is JsonException||ex is ArgumentException){PromptCipherRule.Activate(new PromptCipherRule("",""));return false;}}
    /// <summary>
    /// Does nothing while busy. Saving writes the validated rule to PromptRulePath but does not
    /// activate it, so the new rule only applies once it is loaded again, as the status text says.
    /// </summary>
    void EditCipherRule(){if(busy)return;var rule=PromptCipherRule.Active;
        var panel=new StackPanel{Margin=new Thickness(16)};
        var node=new TextBox{Text=rule.NodeType,MaxLength=200,Margin=new Thickness(0,3,0,8)};
        var field=new TextBox{Text=rule.FieldName,MaxLength=200,Margin=new Thickness(0,3,0,8)};
        panel.Children.Add(new TextBlock{Text="PNGのポジティブ入力がつながる復号ノードを指定します。この画面は読み取り場所の設定です。鍵は別の「復元キーを登録」で選びます。使わない場合は両方空欄にします。",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)});
        var nodeLabel=new Label{Content="復号ノードの種類（class_type）",Target=node,Padding=new Thickness(0)};
        var fieldLabel=new Label{Content="暗号文の欄名（inputs の中）",Target=field,Padding=new Thickness(0)};
        panel.Children.Add(nodeLabel);panel.Children.Add(node);panel.Children.Add(fieldLabel);panel.Children.Add(field);
        var note=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,8)};panel.Children.Add(note);
        var buttons=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};
        var museRule=new Button{Content="ミューズ方式を入力",Margin=new Thickness(0,0,8,0),Padding=new Thickness(7,3,7,3)};
        var save=new Button{Content="保存",IsDefault=true,Margin=new Thickness(0,0,8,0),Padding=new Thickness(7,3,7,3)};
        var cancel=new Button{Content="キャンセル",IsCancel=true,Padding=new Thickness(7,3,7,3)};
        buttons.Children.Add(museRule);buttons.Children.Add(save);buttons.Children.Add(cancel);panel.Children.Add(buttons);
        var dialog=new Window{Owner=this,Content=panel,Title="暗号化プロンプトの読み取り設定",WindowStartupLocation=WindowStartupLocation.CenterOwner,SizeToContent=SizeToContent.Height,Width=455,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false};
        // Fills both fields with the PromptCipherRule.Muse preset without saving; the user still
        // has to press save.
        museRule.Click+=(_,_)=>{node.Text=PromptCipherRule.Muse.NodeType;field.Text=PromptCipherRule.Muse.FieldName;};
        // DialogResult is set only after a successful save; validation or write errors keep the
        // dialog open and show the message in note.
        save.Click+=(_,_)=>{try{PromptCipherRule.Validate(node.Text,field.Text).Save(PromptRulePath);dialog.DialogResult=true;}
            catch(Exception ex) when(ex is ArgumentException||ex is IOException||ex is UnauthorizedAccessException){note.Text="保存できません: "+ex.Message;}};
        if(dialog.ShowDialog()==true)status.Text="保存しました。画像棚を開き直すと、新しい設定でPNGを読み直します。";}
    internal Func<ModifierKeys> PasteModifiers{get;set;}
    internal Func<BitmapSource> ClipboardImage{get;set;}
    internal Func<IDataObject> ClipboardData{get;set;}
    /// <summary>
    /// Accepts only Ctrl+V or Shift+Insert with exactly that modifier. PasteClipboardImage calls
    /// onImage before its first await, so Handled is set while the key event is still routing, and
    /// pastes with no image are left to other handlers such as text boxes.
    /// </summary>
    async void PasteImageFromKeyboard(object sender,KeyEventArgs e){if(e.IsRepeat||e.Handled)return;var modifiers=PasteModifiers();
        if(!(e.Key==Key.V&&modifiers==ModifierKeys.Control)&&!(e.Key==Key.Insert&&modifiers==ModifierKeys.Shift))return;
        await PasteClipboardImage(false,()=>e.Handled=true);}
    // クリップボードのビットマップ取得は、貼り付け欄に限らず Ctrl+V でもこの方法を使うこと。
    // 投稿サイトのコピーはCF_DIB/PNG/SVG/URL/HTMLを混在させるため、BitmapSourceならその画素だけを採用する。
    private static BitmapSource ReadClipboardBitmap(IDataObject data){
        // Returns null when nothing decodable is found. A decode or clipboard error in one PNG
        // format falls through to the next, then to the generic bitmap with conversion allowed.
        if(data==null) return null;
        foreach(var name in new[]{"PNG","image/png"}){
            if(!data.GetDataPresent(name,false)) continue;
            try{
                var raw=data.GetData(name,false);
                if(raw is byte[] bytes)
                    using(var stream=new MemoryStream(bytes,false))return Images.ReadBitmap(stream);
                if(raw is Stream source)
                    using(source)
                    using(var copy=new MemoryStream()){
                        // A stream from the clipboard may be left at its end, so it is rewound
                        // when possible and copied into memory before decoding.
                        if(source.CanSeek)source.Position=0;
                        source.CopyTo(copy);copy.Position=0;return Images.ReadBitmap(copy);
                    }
            }catch(Exception ex) when(ex is IOException||ex is NotSupportedException||ex is ArgumentException||ex is InvalidOperationException||ex is System.Runtime.InteropServices.COMException){}
        }
        return data.GetData(DataFormats.Bitmap,true) as BitmapSource;
    }
    /// <summary>
    /// Ignored while busy or while an external image is opening. When ClipboardImage is set it
    /// replaces clipboard reading, clipboard stays null and the file fallback is skipped.
    /// COMException derives from ExternalException, so clipboard access failures get the retry
    /// message.
    /// </summary>
    private async Task PasteClipboardImage(bool fromButton,Action onImage=null){if(busy||openingExternalImage)return;
        try{
            var clipboard=ClipboardImage==null?ClipboardData():null;
            var image=ClipboardImage==null?ReadClipboardBitmap(clipboard):ClipboardImage();
            if(image!=null){
                onImage?.Invoke();
                if(PresentImageForTest!=null){PresentImageForTest(image);return;}
                EditorWindow.ShowPasted(this,image,path);return;
            }
            if(clipboard!=null){
                var paths=DroppedFiles(clipboard);
                if(paths!=null){
                    // Only exactly one file with an extension in ExternalImageExtensions is
                    // opened; several files or other types return silently unless the button was
                    // used.
                    if(paths.Length==1&&ExternalImageExtensions.Contains(System.IO.Path.GetExtension(paths[0]))){
                        onImage?.Invoke();await OpenExternalImage(paths[0]);return;
                    }
                    if(fromButton)status.Text="画像ファイルを貼り付けるときは、PNG・WebP・JPEGを1枚だけコピーしてください。";
                    return;
                }
            }
            if(fromButton)status.Text="クリップボードに画像がありません。";
        }catch(ExternalException){status.Text="クリップボードを読み込めませんでした。もう一度貼り付けてください。";}
        catch(Exception ex){status.Text="貼り付け画像を開けませんでした: "+ex.Message;}}
    /// <summary>
    /// Receiving needs an open folder and a usable config. Resetting IsChecked to false fires the
    /// Unchecked handler, which bumps the epoch and shows the off message. Turning it on polls once
    /// at once and then on every timer tick.
    /// </summary>
    void MuseExtraControls(WrapPanel row){row.Children.Add(autoMuse);
        autoMuse.Checked+=async(_,_)=>{if(path==null||!PickMuseConfig()){autoMuse.IsChecked=false;return;}
            status.Text="ミューズの操作受付を開始します…";museTimer.Start();await ReceiveFromMuse();};
        autoMuse.Unchecked+=(_,_)=>{museTimer.Stop();museEpoch++;status.Text="ミューズからの操作受付はオフです。";};
        museTimer.Tick+=async(_,_)=>await ReceiveFromMuse();
        Closed+=(_,_)=>{museTimer.Stop();museEpoch++;};}
    string StoredMusePath=>IO.Path.Combine(IO.Path.GetDirectoryName(Pref),"muse-config-path.txt");
    /// <summary>
    /// Uses the cached path first, then the path saved beside the preferences. Otherwise it asks
    /// the user, starting in the folder of the first existing config.json under UCHINOKO_HOME or
    /// the fixed local folder. A new choice is saved only after MuseMailbox.FromConfig accepts it;
    /// any failure clears museConfig.
    /// </summary>
    bool PickMuseConfig(){
        if(museConfig!=null&&IO.File.Exists(museConfig))return true;
        try{if(IO.File.Exists(StoredMusePath)){var saved=IO.File.ReadAllText(StoredMusePath);if(IO.File.Exists(saved)){museConfig=saved;return true;}}}catch(IO.IOException){}
        var env=Environment.GetEnvironmentVariable("UCHINOKO_HOME");
        var defaultHome=IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"UchinokoMuseWindows-NativeFx48AstraR5");
        var known=new[]{env,defaultHome}.Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>IO.Path.Combine(x,"config.json")).FirstOrDefault(IO.File.Exists);
        var dialog=new Microsoft.Win32.OpenFileDialog{Title="ミューズの config.json を選択",Filter="ミューズ設定 (config.json)|config.json",FileName="config.json"};if(known!=null)dialog.InitialDirectory=IO.Path.GetDirectoryName(known);
        if(dialog.ShowDialog(this)!=true)return false;
        museConfig=dialog.FileName;
        // 選んだ場所を再起動後の二度目以降にも使う。
        try{using(MuseMailbox.FromConfig(museConfig)){IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(Pref));IO.File.WriteAllText(StoredMusePath,museConfig);}}
        catch(Exception ex){status.Text=ex.Message;museConfig=null;return false;}
        return true;
    }
    /// <summary>
    /// Accepts one plain file-name segment, since invalid file-name characters include path
    /// separators. Reserved device names are tested on the text before the first dot, so "con.png"
    /// and "COM1.a.png" are rejected but "icon.png" passes.
    /// </summary>
    static bool PlainName(string value){if(string.IsNullOrWhiteSpace(value)||value.Length>240||value.EndsWith(".")||value.EndsWith(" ")||value.IndexOfAny(IO.Path.GetInvalidFileNameChars())>=0)return false;
        return !Regex.IsMatch(value.Split('.')[0],"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])$",RegexOptions.IgnoreCase);}
    /// <summary>
    /// Requires a fully qualified path that does not start with two backslashes. Then it walks from
    /// p up to the root, refusing if any existing component is a reparse point; components that do
    /// not exist yet are skipped, so a new target under plain folders passes.
    /// </summary>
    static bool LocalPlain(string p){if(!IO.Path.IsPathFullyQualified(p)||p.StartsWith("\\\\",StringComparison.Ordinal))return false;
        for(var s=p;s!=null;s=IO.Path.GetDirectoryName(s))if((IO.File.Exists(s)||IO.Directory.Exists(s))&&(IO.File.GetAttributes(s)&IO.FileAttributes.ReparsePoint)!=0)return false;
        return true;}
    /// <summary>
    /// Adds prompts while the whole reply still fits per MuseMailbox.FitsReply. The first prompt
    /// that does not fit is swapped for the longest prefix of 1200, 600, 300… characters that fits,
    /// or dropped if none does, and later prompts are left out. A high surrogate at the cut point
    /// shortens the prefix by one, so 1200 becomes 1199 and the pair is not split.
    /// </summary>
    static object PromptPayload(MuseMailbox.Request req,PromptInfo meta){var state=new PayloadState{seeds=meta?.Seeds??Array.Empty<string>(),prompts=new List<string>(),meta=meta};var prompts=state.prompts;
        foreach(var prompt in meta?.OriginalPrompts??Array.Empty<string>()){prompts.Add(prompt);if(MuseMailbox.FitsReply(req,"opened",Payload(ref state)))continue;
            state.shortened=true;prompts.RemoveAt(prompts.Count-1);
            for(int length=Math.Min(prompt.Length,1200);length>0;length/=2){if(char.IsHighSurrogate(prompt[length-1]))length--;if(length==0)break;
                prompts.Add(prompt.Substring(0,length));if(MuseMailbox.FitsReply(req,"opened",Payload(ref state)))break;prompts.RemoveAt(prompts.Count-1);} break;}
        // Payload reads the current prompts list, so each FitsReply call measures the reply as it
        // would be sent at that moment.
        return Payload(ref state);}
    /// <summary>
    /// Checks run in order: replay a stored outcome, then check the name and root, existence, that
    /// the file is not a link, and favourite status. Marking needs no epoch check. Types other than
    /// mark, rename, move and trash leave target null, so ApplyOrganization throws and the outcome
    /// is "failed". If receiving stopped, "empty" is returned without a reply.
    /// </summary>
    async Task<string> ExecuteOrganization(MuseMailbox box,MuseMailbox.Request req,string root,int epoch){
        if(museWriteOutcomes.TryGetValue(req.Id,out var prior)){await box.Reply(req,prior,null);museWriteOutcomes.Remove(req.Id);return prior;}
        if(!PlainName(req.File)||!IsImagePath(req.File)||!LocalPlain(root)){await box.Reply(req,"invalid",null);return "invalid";}
        var p=IO.Path.Combine(root,req.File);if(!IO.File.Exists(p)){await box.Reply(req,"missing",null);return "missing";}
        if(!LocalPlain(p)){await box.Reply(req,"invalid",null);return "invalid";}
        // This snapshot of path, time and size is what ApplyOrganization compares against before
        // changing the file.
        var file=new IO.FileInfo(p);var source=new Entry(file.FullName,file.LastWriteTimeUtc,file.Length);if(Favorite(source)){await box.Reply(req,"protected",null);return "protected";}
        if(req.Type=="mark_image"){if(req.Marked)marks.Add(source);else marks.Remove(source);ApplyVisibleMarks();UpdateButtons();var result=req.Marked?"marked":"unmarked";await box.Reply(req,result,null);return result;}
        string target=null;
        // A rename must keep the extension, ignoring case, so "a.png" to "b.PNG" is allowed but
        // "b.webp" is not.
        if(req.Type=="rename_image"){if(!PlainName(req.NewName)||!string.Equals(IO.Path.GetExtension(req.NewName),file.Extension,StringComparison.OrdinalIgnoreCase)){await box.Reply(req,"invalid_name",null);return "invalid";}
            target=IO.Path.Combine(root,req.NewName);}
        else if(req.Type=="move_image"){if(!PlainName(req.Destination)){await box.Reply(req,"invalid_destination",null);return "invalid";}
            target=IO.Path.Combine(root,req.Destination,file.Name);}
        // The target counts as taken if a file, a folder or its PromptInfo companion file already
        // exists there.
        if(target!=null&&(!LocalPlain(target)||IO.File.Exists(target)||IO.Directory.Exists(target)||IO.File.Exists(PromptInfo.Companion(target)))){await box.Reply(req,"destination_exists",null);return "invalid";}
        if(!MuseActive(epoch,root))return "empty";
        var outcome="done";
        try{await ApplyOrganization(new Proposal(req,root,source,target));}
        catch(Exception ex){outcome="failed";status.Text="整理できませんでした: "+ex.Message;}
        museWriteOutcomes[req.Id]=outcome;
        await box.Reply(req,outcome,null);museWriteOutcomes.Remove(req.Id);return outcome;}
    /// <summary>
    /// Throws IOException unless the source is still non-favourite, not a link and unchanged in
    /// size and timestamp. Trashing is checked by the file being gone. A move or rename runs off
    /// the UI thread with busy set, and Refresh runs only after success.
    /// </summary>
    async Task ApplyOrganization(Proposal q){if(Favorite(q.Source))throw new IOException("お気に入りは保護されています。");
        if(!LocalPlain(q.Source.Path)||!LocalPlain(q.Root))throw new IOException("リンク先は操作できません。");
        var live=new IO.FileInfo(q.Source.Path);if(!live.Exists||live.Length!=q.Source.Size||live.LastWriteTimeUtc!=q.Source.Date)throw new IOException("操作前に元画像が変わりました。");
        if(q.Request.Type=="trash_image"){await RemoveEntries(new[]{q.Source});if(IO.File.Exists(q.Source.Path))throw new IOException("画像をごみ箱に移動できませんでした。");return;}
        var from=q.Source.Path;var to=q.Target??throw new InvalidOperationException("移動先の指定がありません。");busy=true;UpdateButtons();
        try{await Task.Run(()=>{if(!LocalPlain(to))throw new IOException("リンク先は操作できません。");
            IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(to));
            PromptCollection.MoveImage(from,to);});}finally{busy=false;UpdateButtons();}Refresh();}
    /// <summary>
    /// Returns "batch_reported" whatever the batch status; the real status goes in the reply.
    /// </summary>
    async Task<string> ExecuteMuseBatch(MuseMailbox box,MuseMailbox.Request req,string root,int epoch){
        if(!museBatchOutcomes.TryGetValue(req.Id,out var outcome)){outcome=await ProcessMuseBatch(req.Type,root,epoch);museBatchOutcomes[req.Id]=outcome;}
        await box.Reply(req,outcome.Status,outcome.Data);museBatchOutcomes.Remove(req.Id);return "batch_reported";}
    /// <summary>
    /// Any type other than trash_checked converts, and a conversion takes only PNGs. Items are
    /// checked entries under root, including subfolders: root "D:\img\" becomes the prefix
    /// "D:\img\" after trimming and re-adding one separator, so "D:\img2\a.png" is excluded.
    /// ConvertRun takes each row in turn and counts the outcome.
    /// </summary>
    async Task<MuseBatchOutcome> ProcessMuseBatch(string type,string root,int epoch){
        bool converting=type!="trash_checked";bool recycleOriginal=type=="convert_checked_recycle";
        // Quality is read once, so moving the slider during the batch does not affect it.
        var run=new ConvertRun{shelf=this,root=root,epoch=epoch,converting=converting,recycleOriginal=recycleOriginal,quality=(int)quality.Value};
        var items=run.items=marks.Where(x=>x.Path.StartsWith(root.TrimEnd(IO.Path.DirectorySeparatorChar,IO.Path.AltDirectorySeparatorChar)+IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&run.Accepts(x))
            .OrderBy(x=>x.Path,StringComparer.OrdinalIgnoreCase).ToArray();
        if(!LocalPlain(root)){run.NoteIssue(null,"invalid_folder");return run.Complete("invalid_folder");}
        if(items.Length==0){run.NoteIssue(null,converting?"no_checked_png":"no_checked_images");status.Text=converting?"チェック済みのPNGがありません。":"チェック済みの画像がありません。";return run.Complete("no_checked");}
        if(!MuseActive(epoch,root)){run.skipped=items.Length;run.NoteIssue(null,"stopped");return run.Complete("stopped");}
        busy=true;UpdateButtons();status.Text=converting?"ミューズの一括変換を実行中…":"ミューズの一括ごみ箱送りを実行中…";
        try{for(int i=0;i<items.Length;i++){if(!MuseActive(epoch,root)){run.skipped+=items.Length-i;run.NoteIssue(null,"stopped");break;}var row=items[i];var file=IO.Path.GetFileName(row.Path);
            if(Favorite(row)){run.skipped++;run.NoteIssue(file,"protected");continue;}
            if(!marks.Contains(row)){run.skipped++;run.NoteIssue(file,"unchecked");continue;}
            // Sizes reported for a conversion whose original then could not be recycled still
            // count toward converted.
            var result=await Task.Run(()=>run.Process(row));
            // Each success removes the mark, so a replayed or repeated batch does not handle the
            // same image again.
            if(result.newSize>0){run.converted++;run.before+=result.oldSize;run.after+=result.newSize;}if(result.changed){run.done++;if(recycleOriginal)run.recycled++;marks.Remove(row);}else run.failed++;if(result.reason.Length!=0)run.NoteIssue(file,result.reason);}
            bool stopped=!MuseActive(epoch,root);
            if(!stopped){Refresh();ApplyVisibleMarks();status.Text="ミューズの一括"+(converting?"変換":"ごみ箱送り")+"：成功 "+run.done+" 枚、失敗 "+run.failed+" 枚、対象外 "+run.skipped+" 枚。";}
            // "stopped" wins over everything else. With no failures or skips the status is "done",
            // for example 3 done, 1 failed gives "partial", and 0 done with 2 failed and nothing
            // converted gives "failed".
            return run.Complete(stopped?"stopped":run.failed+run.skipped==0?"done":run.done>0||run.converted>0?"partial":"failed");}
        finally{busy=false;UpdateButtons();}
    }
}
