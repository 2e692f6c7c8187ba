/*
 * Helpers for the self-check: FirstWord checks a row's first prompt word, and Invoke clicks an
 * action button, waits for it to open the editor, then closes it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

internal sealed partial class Shelf
{
        private static bool FirstWord(Entry row)
    {
        // Only the first word of the prompt counts, so a match later in the prompt does not
        // satisfy the filter check.
        var first = Words.Split(row.Prompt)[0];
        return first.Contains("test",StringComparison.OrdinalIgnoreCase) || first=="青空";
    }
    private async Task Invoke(System.Windows.Controls.Primitives.ButtonBase button,string description)
    {
        if (!button.IsEnabled) throw new Exception($"{description} action is disabled");
        button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // Polls for at most 80 × 50 ms = 4 s for editor to be set.
        for(int i=0;i<80&&editor==null;i++) await Task.Delay(50);
        if(editor==null) throw new Exception($"{description} action did not open the editor");
        // The editor is closed through the dispatcher and the field is reset, so the next call
        // waits for a new window.
        editor.Owner=this; await Dispatcher.InvokeAsync(editor.Close).Task; editor=null;
    }
}
