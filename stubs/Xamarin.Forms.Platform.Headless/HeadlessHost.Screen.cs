// Stand-in for a Xamarin.Forms platform (renderer), which cannot be had here: what the screen shows, as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using FFImageLoading.Forms;
using Lottie.Forms;
using Xamarin.Forms.Maps;

namespace Xamarin.Forms.Platform.Headless
{
    public static partial class HeadlessHost
    {
        /// <summary>
        /// Turns shown views into text lines for the show command and builds list row cells from
        /// the item templates. Each item gets one cell, kept in a weak table so that show and tap
        /// use the same cell for as long as the item lives.
        /// </summary>
        static readonly ConditionalWeakTable<object, Cell> cells = new ConditionalWeakTable<object, Cell>();

        // The lines show prints for a view other than a list.
        static IEnumerable<string> Describe(Element e)
        {
            switch (e)
            {
                case Label _ when !string.IsNullOrWhiteSpace(TextOf(e)):
                    return new[] { TextOf(e).Replace('\n', ' ') };
                case Button button:
                    return new[] { $"[{button.Text}]" };
                case ImageButton imageButton:
                    return new[] { $"[{SourceText(imageButton.Source)}]" };
                case Image image:
                    return new[] { "image: " + SourceText(image.Source) };
                case CachedImage cachedImage:
                    return new[] { "image: " + SourceText(cachedImage.Source) };
                case CarouselView carousel:
                    return (carousel.ItemsSource ?? new object[0]).Cast<object>().Select(item => "image: " + SourceText(item));
                case Switch toggle:
                    return new[] { "switch: " + OnOff(toggle) };
                case AnimationView animation:
                    return new[] { $"animation: {animation.Animation}" + (animation.MaxFrame > 0 ? $" played {animation.MinFrame}-{animation.MaxFrame}" : "") };
                case Map map:
                    return new[] { $"map: {map.MapType}" }
                        .Concat(map.Pins.Select(p => $"pin: {p.Label} ({p.Position.Latitude}, {p.Position.Longitude})"))
                        .Concat(map.MapElements.OfType<Polyline>().Select(l => $"line: {l.Geopath.Count} points"));
                default:
                    return new string[0];
            }
        }

        static string OnOff(Switch toggle) => toggle.IsToggled ? "on" : "off";

        static string SourceText(object source)
        {
            switch (source)
            {
                case FileImageSource file:
                    return file.File;
                case UriImageSource uri:
                    return uri.Uri?.ToString();
                case StreamImageSource stream:
                    using (Stream data = stream.Stream(CancellationToken.None).Result)
                    using (var copy = new MemoryStream())
                    {
                        data?.CopyTo(copy);
                        return $"{copy.Length} bytes";
                    }
                default:
                    return source?.ToString() ?? "none";
            }
        }

        // The buttons, image buttons, switches and context actions of a row, by the name a tap gives them.
        static IEnumerable<(string name, object control)> RowControls(ListView list, object item)
        {
            Cell cell = CellOf(list, item);
            foreach (Element e in VisibleElements((cell as ViewCell)?.View))
                if (e is Button || e is ImageButton || e is Switch)
                    yield return (e is Switch ? "switch" : e is ImageButton i ? SourceText(i.Source) : ((Button)e).Text, e);
            foreach (MenuItem action in cell?.ContextActions ?? new List<MenuItem>())
                yield return (action.Text, action);
        }

        // A row's cell, made from the list's template once per item, as a renderer makes it when the row comes into view.
        static Cell CellOf(ListView list, object item)
        {
            if (item == null || list.ItemTemplate == null)
                return null;
            return cells.GetValue(item, i =>
            {
                DataTemplate template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(i, list) : list.ItemTemplate;
                var cell = (Cell)template.CreateContent();
                cell.BindingContext = i;
                cell.Parent = list;
                return cell;
            });
        }
    }
}
