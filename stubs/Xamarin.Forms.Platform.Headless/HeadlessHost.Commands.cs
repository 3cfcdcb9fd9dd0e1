// Stand-in for a Xamarin.Forms platform (renderer), which cannot be had here: console commands in place of touch.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms.Platform.Headless
{
    public static partial class HeadlessHost
    {
        // Reads lines to the end of input (call it off the main thread): a line answers the waiting alert, prompt or
        // action sheet if any, else it is a command: tap <text>|#name|<row> > <control>, type #name <text>,
        // tab <title>, back, refresh, show.
        public static void RunCommands(TextReader input)
        {
            // Runs the app from text lines: once the main thread is idle, each line either answers
            // the pending alert, prompt or sheet, or runs as a command on the main thread against
            // the chain of shown pages. A tap looks for its target by name, then by row and
            // control, then by button or toolbar text, then by list row, and last by any view's
            // text. A line that is not understood prints a question mark.
            Start();
            lock (questions)
                commandInput = input;
            try
            {
                while (true)
                {
                    WaitIdle(); // what the last line started (a dialog, a page) is there before the next line is read
                    string line;
                    lock (input)
                    {
                        if ((line = input.ReadLine()) == null)
                            break;
                        if (Answer(line))
                            continue;
                    }
                    Command(line);
                }
            }
            finally
            {
                lock (questions)
                    commandInput = null;
            }
            if (input == Input)
                while (Answer(null)) { } // the end of input cancels what is still asked
        }

        static void Command(string line)
        {
            if ((line = line.Trim()).Length == 0)
                return;
            try
            {
                if (!Invoke(() => Execute(line)))
                    Print("? " + line);
            }
            catch (Exception e) { Print("ERROR " + e); }
        }

        static bool Execute(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";
            List<Page> chain = ShownChain(TopPage());
            Page page = chain.LastOrDefault();
            if (page == null)
                return false;
            switch (words[0])
            {
                case "tap":
                    return Tap(chain, page, arg);
                case "type":
                    string[] nameText = arg.Split(new[] { ' ' }, 2);
                    if (!nameText[0].StartsWith("#") || !(page.FindByName(nameText[0].Substring(1)) is InputView input))
                        return false; // Entry, SearchBar, Editor
                    // Sets the text in one step: one TextChanged and no Completed, which a
                    // platform raises when the keyboard's return key is pressed.
                    input.Text = nameText.Length > 1 ? nameText[1] : "";
                    return true;
                case "tab":
                    TabbedPage tabs = chain.OfType<TabbedPage>().LastOrDefault();
                    Page tab = tabs?.Children.FirstOrDefault(c => Same(c.Title, arg));
                    if (tab != null)
                        tabs.CurrentPage = tab;
                    return tab != null;
                case "back":
                    NavigationPage nav = chain.OfType<NavigationPage>().LastOrDefault();
                    // Pops without calling SendBackButtonPressed, so a page's OnBackButtonPressed
                    // cannot stop it, unlike the Android back key.
                    if (ModalStack().Count > 0)
                        application.MainPage.Navigation.PopModalAsync();
                    else if (nav != null && nav.Navigation.NavigationStack.Count > 1)
                        nav.PopAsync();
                    else
                        return false;
                    return true;
                case "refresh": // pull to refresh
                    ListView pulled = VisibleElements(page).OfType<ListView>().FirstOrDefault(l => l.IsPullToRefreshEnabled);
                    ((IListViewController)pulled)?.SendRefreshing();
                    return pulled != null;
                case "show":
                    Print($"PAGE {page.GetType().Name} \"{page.Title}\"");
                    foreach (Element e in VisibleElements(NavigationPage.GetTitleView(page)).Concat(VisibleElements(page)))
                        if (e is ListView list)
                            foreach ((object item, bool isGroup) in Rows(list).Take(30))
                                Print((isGroup ? "  # " : "  - ") + string.Join(" · ", Strings(item)
                                    .Concat(isGroup ? new string[0] : RowControls(list, item).Select(c => c.control is Switch s ? $"[switch: {OnOff(s)}]" : $"[{c.name}]"))));
                        else
                            foreach (string text in Describe(e))
                                Print("  " + text);
                    return true;
                default:
                    return false;
            }
        }

        static bool Tap(List<Page> chain, Page page, string text)
        {
            if (text.StartsWith("#"))
                return Activate(page.FindByName(text.Substring(1)));
            List<Element> shown = VisibleElements(page).ToList();
            int split = text.LastIndexOf(" > "); // <row text> > <control>
            foreach (ListView list in split > 0 ? shown.OfType<ListView>() : new ListView[0])
            {
                object row = FindRow(list, text.Substring(0, split));
                object control = row == null ? null : RowControls(list, row).FirstOrDefault(c => Same(c.name, text.Substring(split + 3))).control;
                if (control is Switch toggle)
                {
                    toggle.IsToggled = !toggle.IsToggled; // raises Toggled, as a touch does
                    return true;
                }
                if (control != null)
                    return Activate(control);
            }
            object clickable = shown.FirstOrDefault(e => e is Button b && b.Text == text)
                ?? chain.SelectMany(p => p.ToolbarItems).FirstOrDefault(t => t.Text == text);
            if (clickable != null)
                return Activate(clickable);
            foreach (ListView list in shown.OfType<ListView>())
            {
                object item = FindRow(list, text);
                if (item != null)
                {
                    // Raises no ItemTapped, and raises nothing at all when the row is already
                    // selected, unlike a touch on a platform list.
                    list.SelectedItem = item; // raises ItemSelected
                    return true;
                }
            }
            return Activate(shown.FirstOrDefault(e => e is View && TextOf(e) == text));
        }

        // Clicks a button or toolbar item; for another view, taps the nearest view (itself or a parent) with tap gestures.
        static bool Activate(object target)
        {
            switch (target)
            {
                // Raises only Clicked, whereas a touch on a platform button also raises Pressed
                // and Released.
                case Button button: button.SendClicked(); return true;
                case ImageButton imageButton: imageButton.SendClicked(); return true;
                case MenuItem item: ((IMenuItemController)item).Activate(); return true; // toolbar item, context action
                case TapGestureRecognizer tap when tap.Parent is View holder: tap.SendTapped(holder); return true;
            }
            for (Element e = target as View; e is View view; e = e.Parent)
            {
                List<TapGestureRecognizer> taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                taps.ForEach(t => t.SendTapped(view));
                if (taps.Count > 0)
                    return true;
            }
            return false;
        }

        static IEnumerable<Element> VisibleElements(Element element)
        {
            if (element == null || element is VisualElement v && !v.IsVisible)
                return new Element[0];
            return new[] { element }.Concat(element.LogicalChildren.SelectMany(VisibleElements));
        }

        // A ListView's items; when grouped, each group followed by its items.
        static IEnumerable<(object item, bool isGroup)> Rows(ListView list)
        {
            foreach (object o in list.ItemsSource ?? new object[0])
            {
                bool isGroup = list.IsGroupingEnabled && o is IEnumerable && !(o is string);
                yield return (o, isGroup);
                if (isGroup)
                    foreach (object item in (IEnumerable)o)
                        yield return (item, false);
            }
        }

        // The first row with a string equal to text, else containing it.
        static object FindRow(ListView list, string text)
        {
            List<object> items = Rows(list).Where(r => !r.isGroup).Select(r => r.item).ToList();
            return items.FirstOrDefault(i => Strings(i).Any(s => s == text))
                ?? items.FirstOrDefault(i => Strings(i).Any(s => s.Contains(text)));
        }

        // An item's non-empty public string property values (the item itself if it is a string).
        static IEnumerable<string> Strings(object item)
        {
            if (item == null || item is string)
                return new[] { item as string }.Where(s => !string.IsNullOrEmpty(s));
            return item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0)
                .Select(p => p.GetValue(item) as string).Where(s => !string.IsNullOrEmpty(s));
        }

        static string TextOf(object element) => element is Label label
            ? label.Text ?? label.FormattedText?.ToString()
            : element.GetType().GetProperty("Text", typeof(string))?.GetValue(element) as string;
    }
}
