/*
 * Runs the window's built-in self-check, moves the selection between the PNG and WebP lists from
 * the keyboard, shows a full-screen preview, converts PNGs to WebP and polls an inbox for
 * requests. VerifyUi drives the real controls in a fixed order. Each step relies on state left by
 * the one before it: marks, the active list, filters and files already recycled. It throws at the
 * first broken expectation. SwitchList and Step change the selection in whichever list is active,
 * and both the main window and the full-screen window route their arrow keys through them.
 * ConvertOne and ReceiveFromMuse both check the busy flag, so neither starts while another
 * operation is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IOPath = System.IO.Path;
using System.IO;
using System.Text.Json;

internal sealed partial class Shelf : Window
{
    /// <summary>
    /// Expects a fixture folder with at least 20 PNGs, some WebP files, a sample.png and a
    /// thumb-*.png. fixtureMode is set before the folder loads. The fixed delays give loading,
    /// scrolling and the folder watcher time to settle.
    /// </summary>
    public async Task VerifyUi(string dir)
    { fixtureMode = true; SetFolder(dir, false); await Task.Delay(500); var source = PresentationSource.FromVisual(this); var check = new SelfCheck { shelf = this, dir = dir, source = source };
        // The PNG list must start out active, so the arrow-key checks below begin from PNG index
        // 0.
        if (!ReferenceEquals(active, png) || png.Items.Count < 20 || webp.Items.Count == 0) throw new Exception("lists");
        check.CheckFolderTotals(); check.PressKey(Key.Down); if (png.SelectedIndex != 1) throw new Exception("down");
        check.PressKey(Key.Right); if (!ReferenceEquals(active,webp) || webp.SelectedIndex!=0) throw new Exception("right");
        // Right followed by Left must return to PNG index 1, which shows that switching lists
        // keeps each list's own selection.
        check.PressKey(Key.Left); if (!ReferenceEquals(active,png) || png.SelectedIndex!=1) throw new Exception("left did not retain selection");
        check.PressKey(Key.Up); if (png.SelectedIndex!=0) throw new Exception("up");
        var sc=Scroller(png)??throw new Exception("scroll viewer"); sc.ScrollToTop(); await Task.Delay(130);
        var wheel=new System.Windows.Input.MouseWheelEventArgs(System.Windows.Input.Mouse.PrimaryDevice,Environment.TickCount,-1200){RoutedEvent=System.Windows.Input.Mouse.PreviewMouseWheelEvent};
        // A wheel delta of -1200 must be marked handled and must scroll to an offset between 82
        // and 90 while the selection stays at 0, so the wheel scrolls the list instead of stepping
        // through it.
        png.RaiseEvent(wheel); await Task.Delay(180); if(!wheel.Handled||sc.VerticalOffset<82||sc.VerticalOffset>90||png.SelectedIndex!=0) throw new Exception("wheel: "+sc.VerticalOffset);
        var added=Path.Combine(dir,"added-in-ui-test.png"); File.Copy(Path.Combine(dir,"sample.png"),added); await Task.Delay(1250);
        if(!png.Items.Cast<Entry>().Any(row=>row.Path==added)) throw new Exception("watcher");
        check.CheckFolderTotals();
        png.SelectedIndex=0; png.ScrollIntoView(png.SelectedItem); await Task.Delay(220); var marked=Selected;
        // ContainerFromItem finds a container only for a realized row, which is why the row is
        // scrolled into view and the code waits first.
        var box=Descendant(png.ItemContainerGenerator.ContainerFromItem(marked))??throw new Exception("mark control"); var panel=((Grid)Content).Children.OfType<DockPanel>().First();
        if(Grid.GetRow(panel)!=0||!panel.Children.Contains(editImage)||!panel.Children.Contains(pasteImage)) throw new Exception("image actions are not in the main header");
        if(!editImage.IsEnabled||!pasteImage.IsEnabled) throw new Exception("header actions not enabled for selected image");
        // ClipboardImage is swapped for stubs and restored in finally, so the real clipboard is
        // never read, even when a check throws.
        var savedClipboard=ClipboardImage;
        try
        {
            // A null clipboard image must produce the empty-clipboard status message and must not
            // open the editor.
            ClipboardImage=()=>null; pasteImage.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if(!status.Text.Contains("クリップボードに画像がありません")) throw new Exception("empty clipboard feedback");
            // A 1×1 Bgra32 bitmap with a 4-byte stride is enough for the paste action to open the
            // editor.
            ClipboardImage=() => BitmapSource.Create(1,1,96,96,PixelFormats.Bgra32,null,new byte[4],4);
            await OpenEditorFromHeader(pasteImage,"clipboard"); await OpenEditorFromHeader(editImage,"selected image");
        }
        finally{ClipboardImage=savedClipboard;}
        int count=png.Items.Count; box.IsChecked=true;
        // Marking must keep the row in the list and lower the opacity of the panel's second child
        // below 1, rather than removing the row.
        if(!marks.Contains(marked)||png.Items.Count!=count||!remove.IsEnabled||((Panel)VisualTreeHelper.GetParent(box)).Children[1].Opacity>=1) throw new Exception("mark should dim, not remove");
        box.IsChecked=false; if(marks.Count!=0||!remove.IsEnabled) throw new Exception("unchecked");
        var other=(Entry)png.Items[1]; var webRow=(Entry)webp.SelectedItem; var webCheck=VisibleBox(webp,webRow);
        Toggle(webCheck);
        // Ticking a mark in the inactive WebP list must make that list active and show its image
        // in the title and the preview.
        if(!ReferenceEquals(active,webp)||!object.Equals(Selected,webRow)||title.Text!=Path.GetFileName(webRow.Path)) throw new Exception("WebP check should select its image");
        // The preview loads asynchronously, so this polls for at most 60 × 50 ms = 3 s.
        for(int i=0;i<60&&image.Source==null;i++)await Task.Delay(50);
        if(image.Source==null) throw new Exception("checked WebP preview");
        var otherCheck=VisibleBox(png,other);
        Toggle(otherCheck);
        if(!ReferenceEquals(active,png)||!object.Equals(Selected,other)||title.Text!=Path.GetFileName(other.Path)) throw new Exception("PNG check should select its image");
        for(int i=0;i<60&&image.Source==null;i++)await Task.Delay(50);
        if(image.Source==null) throw new Exception("checked PNG preview");
        // Unticking the WebP mark while the PNG list is active must not switch the selection back
        // to WebP.
        Toggle(webCheck);
        if(!ReferenceEquals(active,png)||!object.Equals(Selected,other)||marks.Contains(webRow)) throw new Exception("unchecking must not switch preview");
        // batchPng ticks every PNG row at once, and the preview must stay on other.
        Toggle(otherCheck); batchPng.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if(!object.Equals(Selected,other)||marks.Count!=png.Items.Count) throw new Exception("bulk check must not switch preview");
        clearPng.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if(!object.Equals(Selected,other)||marks.Count!=0) throw new Exception("bulk clear must not switch preview");
        Toggle(otherCheck); Toggle(webCheck);
        // With onlyChecked on, both lists shrink to the two marked rows. The filter must then
        // combine with search without dropping any marks.
        onlyChecked.IsChecked=true;
        if(png.Items.Count!=1||!object.Equals(png.Items[0],other)||webp.Items.Count!=1||!object.Equals(webp.Items[0],webRow)||marks.Count!=2) throw new Exception("checked filter must show checked PNG and WebP");
        check.CheckFolderTotals();
        searchBox.Text="match-no-test-prompt-xyz";
        if(png.Items.Count+webp.Items.Count!=0||marks.Count!=2) throw new Exception("checked filter should combine with search without clearing marks");
        searchBox.Clear();
        // Yielding at ApplicationIdle lets the lists rebuild and regenerate their row containers
        // before VisibleBox looks up a check box.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        var visibleWebMark=VisibleBox(webp,webRow);
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        if(!visibleWebMark.IsChecked.GetValueOrDefault()) throw new Exception("checked row control not initialized");
        Toggle(visibleWebMark);
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // Under the checked-only filter, unticking must hide the row at once, leaving WebP 0, PNG
        // 1 and marks 1.
        if(webp.Items.Count!=0||png.Items.Count!=1||marks.Count!=1) throw new Exception($"unchecking should immediately hide the row: {webp.Items.Count}/{png.Items.Count}/{marks.Count}");
        // Z toggles the mark on the selected row, so the last checked row must disappear and both
        // lists end up empty.
        png.SelectedItem=other; check.PressKey(Key.Z); await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        if(png.Items.Count+webp.Items.Count!=0||marks.Count!=0) throw new Exception("Z should hide the last checked row");
        batchPng.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // Ticking all PNGs while the filter is on must bring back all count PNG rows and no WebP
        // rows.
        if(png.Items.Count!=count||webp.Items.Count!=0) throw new Exception("batch should reveal newly checked rows");
        clearPng.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        if(png.Items.Count!=0||marks.Count!=0) throw new Exception("batch clear should hide rows");
        // Ticking and then unticking other makes it the selected image again without leaving a
        // mark, so the preview has an image for the size checks.
        onlyChecked.IsChecked=false; Toggle(VisibleBox(png,other)); Toggle(VisibleBox(png,other));
        for(int i=0;i<60&&image.Source==null;i++)await Task.Delay(50);
        webCheck=VisibleBox(webp,webRow); box=VisibleBox(png,marked); box.IsChecked=true;
        // Each row panel holds exactly one Image next to its check box. The size pairs passed to
        // CheckThumbnailSwitch differ between the normal and large thumbnail settings, and
        // switching back must restore the first pair.
        var larger=((Panel)VisualTreeHelper.GetParent(box)).Children.OfType<System.Windows.Controls.Image>().Single();
        var smallWeb=((Panel)VisualTreeHelper.GetParent(webCheck)).Children.OfType<System.Windows.Controls.Image>().Single();
        check.pngThumb=larger; check.webThumb=smallWeb; check.other=other; check.selected=marked; check.CheckThumbnailSwitch(60,48);
        largeThumbs.IsChecked=true; check.CheckThumbnailSwitch(108,86);
        largeThumbs.IsChecked=false; check.CheckThumbnailSwitch(60,48);
        // Delete at PNG index 1 (other) must recycle only that file and leave marked with its
        // mark. The wait polls busy for at most 4 s.
        png.SelectedIndex=1; check.PressKey(Key.Delete); for(int i=0;i<40&&busy;i++)await Task.Delay(100);
        if(File.Exists(other.Path)||!File.Exists(marked.Path)||marks.Count!=1) throw new Exception("Delete should affect selected only");
        // RemoveEntries then recycles the one remaining marked file, which leaves count−2 PNG
        // rows.
        await RemoveEntries(marks.ToArray()); if(File.Exists(marked.Path)||marks.Count!=0||png.Items.Count!=count-2) throw new Exception("batch did not recycle check");
        // A favourite must survive Delete, and its file and favourite state must both remain.
        png.SelectedIndex=0; var star=Selected; ToggleFavorite(star); check.PressKey(Key.Delete); await Task.Delay(250);
        if(!File.Exists(star.Path)||!Favorite(star)) throw new Exception("favorite delete guard");
        onlyFavorites.IsChecked=true; if(png.Items.Count!=1||!object.Equals(Selected,star)) throw new Exception("favorite filter");
        onlyFavorites.IsChecked=false; ToggleFavorite(star);
        foreach(var row in png.Items.Cast<Entry>().Take(2)) marks.Add(row);
        // Two marked PNGs with trash off run ConvertOne in batch mode without the prompt. This
        // must add exactly two WebP rows and clear the marks.
        int webBefore=webp.Items.Count; trash.IsChecked=false; await ConvertOne(false);
        if(webp.Items.Count!=webBefore+2||marks.Count!=0) throw new Exception("batch conversion");
        check.CheckFolderTotals();
        // Every row left visible by the search must have a prompt that HasTestPrompt accepts.
        searchBox.Text="test"; if(png.Items.Count==0||!png.Items.Cast<Entry>().All(check.HasTestPrompt)) throw new Exception("prompt word filter");
        // Adding a tag that nothing carries must empty both lists, because selected tags are
        // combined with the search.
        tagsSelected.Add("no-such-tag"); Refresh(null); if(png.Items.Count+webp.Items.Count!=0) throw new Exception("tag AND filter");
        check.CheckFolderTotals(); searchBox.Clear(); tagsSelected.Clear(); Refresh(null);
        var thumb=Directory.EnumerateFiles(dir,"thumb-*.png").First(); var info=PromptInfo.Read(thumb,true);
        // The thumbnail's prompt data must be stored in the collection file and not in a companion
        // file, and it must keep the maximum unsigned 64-bit seed and the tag test.
        if(!File.Exists(PromptCollection.FileFor(thumb))||File.Exists(PromptInfo.Companion(thumb))||!info.Seeds.Contains("18446744073709551615")||!info.Tags.Contains("test")) throw new Exception("PNG sidecar");
        // ui.ok is written only after every check above has passed.
        File.WriteAllText(IOPath.Combine(dir,"ui.ok"),"OK: arrows, scroll, watcher, individual check preview (PNG/WebP), uncheck and batch keep selection, checked-only review, both thumbnail sizes preserve marks and preview, recycle, favorite guard, batch conversion, prompt filters, live folder totals, PNG sidecar");
    }
    private void SwitchList(System.Windows.Controls.ListBox next)
    {
        // An empty list, or the list that is already active, is ignored. A list with no selection
        // starts at its first row. A list with a selection keeps it and only refreshes the
        // preview.
        if(next.Items.Count!=0 && !ReferenceEquals(active,next))
        {
            active=next; if(next.SelectedItem==null) next.SelectedIndex=0; else ShowSelection(); next.ScrollIntoView(next.SelectedItem);
        }
    }
    private void Step(int step)
    {
        // The new index is clamped to 0..Count−1, so Down on row 19 of 20 stays at 19, and Up from
        // no selection (-1) lands on 0.
        if(active==null||active.Items.Count==0) return; int i=Math.Clamp(active.SelectedIndex+step,0,active.Items.Count-1); active.SelectedIndex=i; active.ScrollIntoView(active.SelectedItem);
    }
    private void Full()
    {
        // Opens a borderless, maximized dialog owned by this window. Its image binds to the main
        // preview's Source, so it follows every change of selection.
        if(Selected==null) return; var full=new Window{Owner=this,Background=Brushes.Black,WindowStyle=WindowStyle.None,WindowState=WindowState.Maximized,ShowInTaskbar=false};
        full.Content=new System.Windows.Controls.Image{Stretch=Stretch.Uniform}; ((System.Windows.Controls.Image)full.Content).SetBinding(System.Windows.Controls.Image.SourceProperty,new System.Windows.Data.Binding("Source"){Source=image});
        // Z and Delete act once per press and ignore auto-repeat. The arrow keys go through
        // SwitchList and Step, so the bound image changes in place.
        full.PreviewKeyDown+=(_,e)=>{switch(e.Key){case Key.Enter or Key.Escape: full.Close(); break; case Key.Z: if(!e.IsRepeat)ToggleSelectedMark(); e.Handled=true; break; case Key.Delete: if(!e.IsRepeat)RemoveSelected(); e.Handled=true; break; case Key.Left or Key.Right: SwitchList(e.Key==Key.Left?png:webp); break; case Key.Up or Key.Down: Step(e.Key==Key.Up?-1:1); break;}};
        full.PreviewMouseWheel+=(_,e)=>PreviewWheel(e); full.ShowDialog();
    }
    /// <summary>
    /// Returns the path of the row after the selection, or of the row before it when the selection
    /// is last, or null. For example, with 5 rows and index 4 it returns row 3. With no selection
    /// (-1) it returns row 0.
    /// </summary>
    private string? NextPath(System.Windows.Controls.ListBox l) => (l.SelectedIndex+1<l.Items.Count?l.Items[l.SelectedIndex+1] as Entry:l.SelectedIndex>0?l.Items[l.SelectedIndex-1] as Entry:null) is {}e?e.Path:null;
    private async Task ConvertOne(bool ask=true)
    {
        if(busy)return;
        // Any marked PNG turns this into a batch of all marked PNGs, whichever list is active.
        // Without marks, only the selected row of an active PNG list is converted.
        var checkedPngs=marks.Where(x=>Path.GetExtension(x.Path).Equals(".png",StringComparison.OrdinalIgnoreCase)).ToArray();
        bool batch=checkedPngs.Length>0; if(!batch && !ReferenceEquals(active,png)) return;
        Entry[] selected=batch?checkedPngs:(Selected is {} one ? new[]{one} : Array.Empty<Entry>());
        if(selected.Length==0) return;
        // Taken before converting, so that Refresh can move to a neighbouring row once the
        // converted PNG leaves the list.
        string? next=ReferenceEquals(active,png) ? NextPath(png) : Selected?.Path;
        bool removeOriginal=trash.IsChecked==true; int q=(int)quality.Value;
        // Favourites are never flagged to lose their original, even when trash is checked.
        var planned=selected.Select(row=>(row,recycle:removeOriginal&&!Favorite(row))).ToArray();
        // Only batch conversions ask for confirmation, and only when ask is true.
        if(ask && batch && System.Windows.MessageBox.Show(this,$"チェックしたPNG {selected.Length} 枚をWebPに変換しますか？"+(removeOriginal?"\n変換・確認後、元PNGをごみ箱へ送ります。":""),"一括変換",MessageBoxButton.OKCancel,MessageBoxImage.Question)!=MessageBoxResult.OK) return;
        busy=true; UpdateButtons(); status.Text="WebPに変換中…";
        var failed=new List<string>(); int done=0; long before=0,after=0;
        try
        {
            foreach(var item in planned)
            {
                try{
                    var selectedFile=new FileInfo(item.row.Path);
                    // A row whose file is gone, or whose size or write time differs from the
                    // listed values, is reported as a failure and not converted.
                    if(!selectedFile.Exists || selectedFile.Length!=item.row.Size || selectedFile.LastWriteTimeUtc!=item.row.Date) throw new IOException("ファイルが変わったため見送りました。");
                    // The conversion runs off the UI thread. Its second and third results are
                    // added up as the before and after byte totals, and a mark is removed only
                    // when the conversion succeeds.
                    var r=await Task.Run(()=>Images.Convert(item.row.Path,q,item.recycle)); done++; before+=r.Before; after+=r.After; marks.Remove(item.row);
                }
                catch(Exception ex){failed.Add(Path.GetFileName(item.row.Path)+": "+ex.Message);}
            } Refresh(next); ApplyVisibleMarks(); status.Text=failed.Count==0?$"{done} 枚を保存　{before:N0} → {after:N0} B":$"{done} 枚保存 / {failed.Count} 件の問題: "+string.Join("　",failed.Take(3));
        }
        finally{busy=false;UpdateButtons();}
    }
    /// <summary>
    /// True only while the inbox option is on, epoch still equals museEpoch and root is still the
    /// shown folder, compared case-insensitively.
    /// </summary>
    private bool MuseActive(int epoch,string root) => autoMuse.IsChecked==true && epoch==museEpoch && string.Equals(root,path,StringComparison.OrdinalIgnoreCase);
    private async Task ReceiveFromMuse()
    {
        // Skips the poll while busy, while a previous receive is still running, when the option is
        // off, or when there is no folder or config. The receiving flag prevents overlapping
        // receives.
        if(busy||receiving||autoMuse.IsChecked!=true||path==null||museConfig==null) return;
        try
        {
            receiving=true; string result=await ReceiveOne(museConfig);
            // The results empty, failed and batch_reported leave the status text unchanged. Any
            // unlisted result falls through to the last message.
            if(result!="empty"&&result!="failed"&&result!="batch_reported") status.Text=result switch
            {
                "opened"=>"ミューズが指定した画像を表示しました。",
                "listed"=>"画像の一覧をミューズへ返しました。",
                "done"=>"ミューズの整理操作を実行しました。",
                "marked"=>"ミューズの依頼で選択チェックを付けました。",
                "unmarked"=>"ミューズの依頼で選択チェックを外しました。",
                "protected"=>"お気に入りは保護されています。操作していません。",
                "missing"=>"指定画像が表示中のフォルダにありません。",
                "invalid"=>"許可されていない指定です。",
                _=>"画像を読み込めませんでした。"
            };
        }
        catch(IOException ex){status.Text=ex.Message;}
        catch(Exception){status.Text="ミューズの受信箱に接続できません。設定と起動状態を確認してください。";}
        finally{receiving=false;}
    }
}
