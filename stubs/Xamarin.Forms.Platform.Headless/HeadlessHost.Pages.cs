// Stand-in for a Xamarin.Forms platform (renderer), which cannot be had here: the renderer's share of the page life cycle.
// Page.SendAppearing/SendDisappearing already forward to IPageContainer<Page>.CurrentPage (NavigationPage, TabbedPage)
// and do nothing when the page has already appeared/disappeared, so only the page that changes is sent.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms.Platform.Headless
{
    public static partial class HeadlessHost
    {
        static Application application;
        static Page shownMainPage;
        static readonly ConditionalWeakTable<Page, object> hooked = new ConditionalWeakTable<Page, object>();
        static readonly HashSet<Page> visible = new HashSet<Page>(); // pages between their Appearing and Disappearing

        // Shows the application's main page and follows its navigation from now on.
        public static void Show(Application app) => Invoke(() =>
        {
            application = app;
            app.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    MainPageChanged();
            };
            app.ModalPushed += (s, e) =>
            {
                IReadOnlyList<Page> modals = ModalStack();
                Disappear(modals.Count > 1 ? modals[modals.Count - 2] : app.MainPage);
                Appear(e.Modal);
            };
            app.ModalPopped += (s, e) =>
            {
                Disappear(e.Modal);
                Appear(TopPage());
            };
            MainPageChanged();
        });

        static void MainPageChanged()
        {
            if (application.MainPage == shownMainPage)
                return;
            Disappear(shownMainPage);
            shownMainPage = application.MainPage;
            if (ModalStack().Count == 0)
                Appear(shownMainPage);
        }

        static IReadOnlyList<Page> ModalStack() =>
            application?.MainPage?.Navigation.ModalStack ?? new List<Page>();

        // The modal stack top, else the main page.
        static Page TopPage()
        {
            IReadOnlyList<Page> modals = ModalStack();
            return modals.Count > 0 ? modals[modals.Count - 1] : application?.MainPage;
        }

        // The top page and, container by container, the current page inside it.
        static List<Page> ShownChain(Page page)
        {
            var chain = new List<Page>();
            for (Page p = page; p != null; p = (p as IPageContainer<Page>)?.CurrentPage)
                chain.Add(p);
            return chain;
        }

        static void Appear(Page page)
        {
            if (page == null)
                return;
            foreach (Page p in ShownChain(page))
            {
                Hook(p);
                p.IsPlatformEnabled = true; // without it DisplayAlert waits for a renderer
                if (visible.Contains(p))
                    continue;
                Print($"SHOW {p.GetType().Name} \"{p.Title}\"");
                if (p is TabbedPage tabs)
                    Print("TABS " + string.Join(" | ", tabs.Children.Select(c => c.Title)));
            }
            page.SendAppearing();
        }

        static void Disappear(Page page) => page?.SendDisappearing();

        static void Hook(Page page)
        {
            if (hooked.TryGetValue(page, out _))
                return;
            hooked.Add(page, null);
            page.Appearing += (s, e) => visible.Add(page);
            page.Disappearing += (s, e) => visible.Remove(page);
            if (page is NavigationPage nav)
            {
                nav.Pushed += (s, e) => CurrentPageChanged(nav, nav.Navigation.NavigationStack);
                nav.Popped += (s, e) => CurrentPageChanged(nav, new[] { e.Page });
                nav.PoppedToRoot += (s, e) => CurrentPageChanged(nav, ((PoppedToRootEventArgs)e).PoppedPages);
            }
            if (page is TabbedPage tabs)
                tabs.CurrentPageChanged += (s, e) => CurrentPageChanged(tabs, tabs.Children);
        }

        // The pages no longer current get Disappearing, the current one Appearing if the container is shown.
        static void CurrentPageChanged(Page container, IEnumerable<Page> oldPages)
        {
            Page current = ((IPageContainer<Page>)container).CurrentPage;
            foreach (Page p in oldPages.ToList())
                if (p != current)
                    Disappear(p);
            if (visible.Contains(container))
                Appear(current);
        }
    }
}
