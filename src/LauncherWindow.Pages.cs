/*
 * Builds parts of the launcher window in code: the persistent header, the provider sign-in
 * buttons, the owner-only admin page, the library page for the current game, the account,
 * payment, settings and help pages, and a full-screen picture gallery. On the library
 * page the banner's picture follows the shared bannerIndex field. The dots, the arrows and the
 * gallery all change it through one show action, and the gallery hands its last index back through
 * onReturn, so the banner ends on the picture last viewed. Small static helpers give gradients,
 * cards, headings, paragraphs and rounded pictures a common look. Only one gallery overlay can
 * exist at a time, guarded by galleryLayer, and focus moves are skipped while drawing is set.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

internal partial class LauncherWindow : Window
{
    /// <summary>
    /// Lays the content out on three columns: a 26-px icon column, a stretching label column, and a
    /// matching empty 26-px column that keeps the label centred across the whole button. Any id
    /// other than "discord" gets the second label and the grey colours.
    /// </summary>
    private System.Windows.Controls.Button ProviderLoginButton(string id, Action login)
    {
        var label = id == "discord" ? "Discord-оор нэвтрэх" : "Google-ээр нэвтрэх";
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        System.Windows.FrameworkElement icon;
        // Uses an embedded resource named id + ".png" when the executing assembly has one;
        // otherwise it falls back to a glyph tinted per provider, so a missing image still leaves
        // a usable button.
        if (System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceInfo(id + ".png") != null)
        {
            icon = Art(id + ".png", System.Windows.Media.Stretch.Uniform);
            icon.Width = 18;
            icon.Height = 18;
        }
        else icon = Glyph("\uE8A7", 15, id == "discord" ? "#B7B4FF" : "#ECEBF2");
        icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        content.Children.Add(icon);
        var word = LabelText(label, 14, LoginInk, true);
        word.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        System.Windows.Controls.Grid.SetColumn(word, 1);
        content.Children.Add(word);
        var button = BasicButton(content, label, login,
            id == "discord" ? "#29283B" : "#24242D",
            id == "discord" ? "#36354B" : "#31313D", 6);
        // Stretch lets the inner grid span the full button width; without it the icon and the
        // centred label would sit bunched together in the middle.
        button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        button.BorderBrush = Ink(id == "discord" ? "#514D6A" : LoginLine);
        button.MinHeight = 39;
        button.Padding = new Thickness(13, 5, 13, 5);
        return button;
    }

    private FrameworkElement AdminPage()
    {
        // Callers who are not the owner get a plain text notice instead of the page.
        if (!IsOwner)
            return LabelText("Энэ хэсэгт админ эрхээр нэвтэрнэ үү.", 17, LoginDim, false);
        // In-progress games are replaced by catalog[0], which requires the catalog to hold at
        // least one entry.
        return new OwnerScreen(this, CurrentGame.InProgress ? catalog[0] : CurrentGame).Build();
    }

    /// <summary>
    /// An angle of 90 runs the gradient top to bottom and 0 runs it left to right; callers often
    /// move these two stops and add more afterwards.
    /// </summary>
    private static System.Windows.Media.LinearGradientBrush Shade(string from, string to, bool vertical)
    {
        return new System.Windows.Media.LinearGradientBrush(Ink(from).Color, Ink(to).Color,
            vertical ? 90 : 0);
    }

    private static Border Padded(UIElement child, double pad = 22)
    {
        return new Border { Child = child, Background = Ink(Card), BorderBrush = Ink(Rule),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(pad) };
    }

    private static TextBlock Heading(string title, double size)
    {
        var text = LabelText(title, size, Paper, true);
        text.FontFamily = new System.Windows.Media.FontFamily("Segoe UI Semibold");
        return text;
    }

    private static TextBlock Paragraph(string text, double size = 15)
    {
        var paragraph = LabelText(text, size, "#C4C4CF", false);
        paragraph.LineHeight = size * 1.55;
        paragraph.Margin = new Thickness(0, 7, 0, 14);
        return paragraph;
    }

    /// <summary>
    /// The clip is rebuilt on every SizeChanged because a RectangleGeometry has a fixed size;
    /// ClipToBounds alone would leave the corners square.
    /// </summary>
    private static Border RoundedArt(UIElement element, double radius)
    {
        var border = new Border { Child = element, ClipToBounds = true };
        border.SizeChanged += (sender, e) =>
        {
            border.Clip = new System.Windows.Media.RectangleGeometry(
                new System.Windows.Rect(0, 0, border.ActualWidth, border.ActualHeight),
                radius, radius);
        };
        return border;
    }

    /// <summary>
    /// Falls back to the game title when there are no gallery titles or the index runs past them,
    /// e.g. with 5 slides and 3 titles, slides 3 and 4 show the game title.
    /// </summary>
    private static string GalleryTitle(GameEntry game, int index)
    {
        return game.GalleryTitles == null || index >= game.GalleryTitles.Length ?
            game.Title : game.GalleryTitles[index];
    }

    private void OpenGallery(GameEntry game, string[] slides, Action<int> onReturn) {
    // Re-entry guard: opening again while an overlay is showing does nothing.
    if (galleryLayer != null) return;
    // Remembered so that dismiss can hand focus back to whatever had it before the overlay opened.
    var focused = Keyboard.FocusedElement;
    var layer = new Grid { Background = Ink("#090B11") };
    galleryLayer = layer;
    // Spanning two columns and two rows at z-index 10 lays the overlay over the rest of the shell;
    // Cycle keeps Tab focus inside the overlay.
    Grid.SetColumnSpan(layer, 2);
    Grid.SetRowSpan(layer, 2);
    Panel.SetZIndex(layer, 10);
    KeyboardNavigation.SetTabNavigation(layer, KeyboardNavigationMode.Cycle);
    layer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
    layer.RowDefinitions.Add(new RowDefinition());
    layer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(66) });
    var headerText = Heading("", 17);
    headerText.VerticalAlignment = VerticalAlignment.Center;
    headerText.Margin = new Thickness(23, 0, 70, 0);
    layer.Children.Add(headerText);
    var photo = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Uniform,
        Margin = new Thickness(16, 0, 16, 0) };
    System.Windows.Media.RenderOptions.SetBitmapScalingMode(photo,
        System.Windows.Media.BitmapScalingMode.HighQuality);
    Grid.SetRow(photo, 1);
    layer.Children.Add(photo);
    var bar = Inline();
    bar.HorizontalAlignment = HorizontalAlignment.Center;
    Grid.SetRow(bar, 2);
    layer.Children.Add(bar);
    var count = LabelText("", 14, Paper, true);
    count.Width = 92;
    count.TextAlignment = TextAlignment.Center;
    count.VerticalAlignment = VerticalAlignment.Center;
    // Starts on the banner's current picture; index is captured by change, dismiss and the key
    // handler, so all three share one position.
    var index = bannerIndex;
    Action<int> change = i => {
        // Wraps in both directions: with 4 slides, change(-1) gives (-1+4)%4 = 3 and change(4)
        // gives 8%4 = 0. Only one step below zero is covered, which is all the callers ever pass.
        index = (i + slides.Length) % slides.Length;
        photo.Source = Picture(slides[index]);
        var title = GalleryTitle(game, index);
        AutomationProperties.SetName(photo, title);
        // The header shows "game title / slide title" only when the slide has a title of its own.
        headerText.Text = title == game.Title ? title : game.Title + "   /   " + title;
        count.Text = (index + 1) + "   /   " + slides.Length;
    };
    // Removes the overlay, clears the guard so the gallery can open again, reports the final index
    // (Library passes its show action, so the banner jumps to it), then restores focus.
    Action dismiss = () => {
        shell.Children.Remove(layer);
        galleryLayer = null;
        onReturn(index);
        if (focused != null && !drawing) Keyboard.Focus(focused);
    };
    var close = Pictogram("\uE8BB", "Хаах (Esc)", dismiss);
    close.HorizontalAlignment = HorizontalAlignment.Right;
    close.Margin = new Thickness(0, 0, 17, 0);
    layer.Children.Add(close);
    // The arrows and the counter appear only for more than one slide; with a single slide the
    // arrow keys just land on the same slide again.
    if (slides.Length > 1) {
        bar.Children.Add(Pictogram("\uE76B", "Өмнөх зураг", () => change(index - 1)));
        bar.Children.Add(count);
        bar.Children.Add(Pictogram("\uE76C", "Дараах зураг", () => change(index + 1)));
    }
    // PreviewKeyDown tunnels before child controls see the key, so the arrows still navigate while
    // a button has focus. Other keys return early and stay unhandled.
    layer.PreviewKeyDown += (sender, e) => {
        if (e.Key == Key.Escape) dismiss();
        else if (e.Key == Key.Left) change(index - 1);
        else if (e.Key == Key.Right) change(index + 1);
        else return;
        e.Handled = true;
    };
    photo.Cursor = Cursors.Hand;
    photo.MouseLeftButtonUp += (sender, e) => dismiss();
    // Fills the picture, header and counter before the layer is shown.
    change(index);
    shell.Children.Add(layer);
    // Focus moves only when drawing is false, the same check that dismiss makes.
    if (!drawing) close.Focus();
}

    private FrameworkElement Library()
    {
        var game = CurrentGame;
        // Games still in progress get the preview page instead of the library.
        if (game.InProgress) return PreviewGame(game);
        var stack = new StackPanel { Margin = new Thickness(30, 2, 29, 36), MaxWidth = 1540 };
        // With no gallery the cover becomes the only banner, so banners is never empty and the
        // modulo in show never divides by zero.
        var banners = game.Gallery != null && game.Gallery.Length > 0 ? game.Gallery :
            new[] { game.Cover };
        var banner = new Grid { Height = 275, ClipToBounds = true, Background = Ink("#131929") };
        var background = new Border();
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(background,
            System.Windows.Media.BitmapScalingMode.HighQuality);
        banner.Children.Add(background);
        // Left-to-right tint for ordinary art. The stops are added out of order, but WPF orders
        // them by offset, so the shade stays dark to about .30 and fades out by .695.
        var tint = Shade("#FC141D32", "#00132034", false);
        tint.GradientStops[1].Offset = .695;
        tint.GradientStops.Add(new System.Windows.Media.GradientStop(Ink("#E21A2945").Color, .30));
        tint.GradientStops.Add(new System.Windows.Media.GradientStop(Ink("#60142439").Color, .53));
        var sideShade = new Border { Background = tint, IsHitTestVisible = false };
        banner.Children.Add(sideShade);
        // Second tint, used for screenshots. fitBanner retunes its stops at indices 1 and 3 by
        // width, which relies on the order in which they are added here.
        var shotTint = Shade("#14182A", "#0014182A", false);
        shotTint.GradientStops[1].Offset = .70;
        shotTint.GradientStops.Add(new System.Windows.Media.GradientStop(
            Ink("#14182A").Color, .33));
        shotTint.GradientStops.Add(new System.Windows.Media.GradientStop(
            Ink("#E414182A").Color, .415));
        shotTint.GradientStops.Add(new System.Windows.Media.GradientStop(
            Ink("#4214182A").Color, .58));
        var bottom = Shade("#00111422", "#8B080F20", true);
        bottom.GradientStops[0].Offset = .68;
        banner.Children.Add(new Border { Background = bottom, IsHitTestVisible = false });
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(36, 12, 12, 20),
            MaxWidth = 330 };
        if (!string.IsNullOrEmpty(game.Logo))
        {
            var logo = Art(game.Logo, System.Windows.Media.Stretch.Uniform);
            logo.Width = 239;
            logo.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(logo, game.Title);
            copy.Children.Add(logo);
        }
        else copy.Children.Add(Heading(game.Title, 38));
        var summary = Paragraph(game.Summary, 15);
        summary.Foreground = Ink("#E2E9F4");
        summary.Margin = new Thickness(0, 12, 0, 17);
        summary.MaxWidth = 314;
        summary.HorizontalAlignment = HorizontalAlignment.Left;
        copy.Children.Add(summary);
        // The offline play path applies only when the server is offline, the game id is "deadlock"
        // and an installed translation is found.
        bool playInstalled = serverOffline && game.Id == "deadlock" && HasInstalledTranslation();
        // Label precedence matches the click handler below: offline play, then not signed in, then
        // has access (busy or play), otherwise obtain access.
        var action = playInstalled ? "Steam-ээр нээх" : profile == null ? "Орчуулга авах" :
            HasAccess ? (gameBusy ? "Шалгаж байна…" : "Тоглох") : "Эрх авах";
        var button = Inline();
        var buttonIcon = Glyph(playInstalled || HasAccess ? "\uE768" : "\uE896", 15, Paper);
        buttonIcon.Margin = new Thickness(0, 0, 9, 0);
        button.Children.Add(buttonIcon);
        button.Children.Add(LabelText(action, 14, Paper, true));
        var buy = BasicButton(button, action, () => {
            // Checked again here although the button is disabled while busy, so a click that
            // arrives anyway cannot start a second action.
            if (gameBusy) return;
            if (playInstalled) OpenSteam();
            else if (profile == null) Navigate("login");
            else if (HasAccess) ActionAsync();
            else Navigate("payment");
        }, "#48475977", "#AE486789", 8);
        buy.Padding = new Thickness(18, 0, 18, 0);
        buy.Height = 42;
        buy.HorizontalAlignment = HorizontalAlignment.Left;
        buy.BorderBrush = Ink("#55FFFFFF");
        buy.IsEnabled = !gameBusy;
        var actions = Inline();
        actions.Children.Add(buy);
        if (playInstalled)
        {
            summary.Text = "Сервертэй холбогдоогүй байна. Суулгасан орчуулгаараа тоглох боломжтой.";
            // Retries by fetching the products; an empty list still counts as offline. Navigating
            // again rebuilds this page with the new state.
            var retry = Link("Дахин холбогдох", async () =>
            {
                var products = await ApiAsync("GET", "/api/products", null);
                serverOffline = products.Count == 0;
                Navigate("library");
            });
            retry.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(retry);
        }
        copy.Children.Add(actions);
        banner.Children.Add(copy);
        var dots = Inline();
        dots.HorizontalAlignment = HorizontalAlignment.Center;
        dots.VerticalAlignment = VerticalAlignment.Bottom;
        dots.Margin = new Thickness(0, 0, 0, 7);
        banner.Children.Add(dots);
        // Height is width * .295 clamped to 275..418: width 1200 gives 354, width 800 gives 236
        // and is raised to 275, width 1600 gives 472 and is capped at 418. The 1-px tolerance
        // skips resets for tiny differences.
        Action fitBanner = () =>
        {
            var shown = banners[bannerIndex];
            // Screenshots, except the hero selection crest, are pushed right by 32.5% of the width
            // so the text on the left stays clear, e.g. width 1200 gives a 390-px margin.
            var screenshot = shown.StartsWith("deadlock-", StringComparison.Ordinal) &&
                shown.EndsWith(".png", StringComparison.Ordinal);
            var crest = shown == "deadlock-hero-selection.png";
            var width = banner.ActualWidth;
            var height = Math.Max(275, Math.Min(418, width * .295));
            if (Math.Abs(banner.Height - height) > 1) banner.Height = height;
            background.Margin = new Thickness(screenshot && !crest ? width * .325: 0, 0, 0, 0);
            sideShade.Background = screenshot ? shotTint : tint;
            // Below 800 px the fade points move right (stop 1 to .75 and stop 3 to .46) so the
            // narrower banner keeps its text readable.
            shotTint.GradientStops[1].Offset = width < 800 ? .75 : .70;
            shotTint.GradientStops[3].Offset = width < 800 ? .46 : .415;
            var brush = new System.Windows.Media.ImageBrush(Picture(shown)) {
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                AlignmentY = System.Windows.Media.AlignmentY.Center,
                AlignmentX = System.Windows.Media.AlignmentX.Right };
            // For the crest image the Viewbox crops to a band near the top of the picture and
            // aligns it to the top.
            if (crest) {
                brush.Viewbox = new System.Windows.Rect(0, .045, .98, .53);
                brush.AlignmentY = System.Windows.Media.AlignmentY.Top;
            }
            background.Background = brush;
        };
        banner.SizeChanged += (sender, e) => fitBanner();
        // Wraps the index, refits the picture, and fades it in from .36 to 1 over 230 ms only when
        // the window is loaded, drawing is false and system animations are on. It then highlights
        // the matching dot.
        Action<int> show = i => {
            bannerIndex = (i + banners.Length) % banners.Length;
            fitBanner();
            if (!drawing && IsLoaded && SystemParameters.ClientAreaAnimation) {
                background.BeginAnimation(OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(.36, 1,
                    System.TimeSpan.FromMilliseconds(230)));
            }
            for (var dot = 0; dot < dots.Children.Count; dot++) {
                // The cast assumes each dot is a button whose content is a Border, which holds for
                // the dots built below.
                var line = (Border)((System.Windows.Controls.Button)dots.Children[dot]).Content;
                line.Background = Ink(dot == bannerIndex ? "#FFFFFF" : "#70FFFFFF");
            }
        };
        // Passing show as onReturn lets the banner follow the picture last viewed in the gallery.
        var expand = new Action(() => OpenGallery(game, banners, show));
        // Dots, arrows, the expand button and the clickable background exist only when there is
        // more than one picture.
        if (banners.Length > 1) {
            for (var i = 0; i < banners.Length; i++)
            {
                // Copied so that each dot's closure keeps its own value instead of the shared loop
                // variable.
                var item = i;
                // Dots are narrower when there are more than four, so the row stays short.
                var mark = new Border { Width = banners.Length > 4 ? 16 : 26, Height = 3,
                    CornerRadius = new CornerRadius(2) };
                var dot = BasicButton(mark, "Зураг " + (item + 1),
                    () => show(item), "#00000000", "#2637424F", 5);
                dot.ToolTip = GalleryTitle(game, item);
                dot.Padding = new Thickness(3, 9, 3, 9);
                dots.Children.Add(dot);
            }
            var gallery = Inline();
            gallery.HorizontalAlignment = HorizontalAlignment.Right;
            gallery.VerticalAlignment = VerticalAlignment.Bottom;
            var expandButton = BasicButton(Glyph("\uE740", 14, Paper), "Зургийг томруулах", expand,
                "#00000000", "#443E6487", 16);
            expandButton.Width = 35;
            expandButton.Height = 32;
            expandButton.ToolTip = "Зургийг томруулах";
            gallery.Children.Add(expandButton);
            gallery.Children.Add(new Border { Background = Ink("#50FFFFFF"), Width = 1,
                Height = 14, Margin = new Thickness(2, 0, 2, 0) });
            foreach (var direction in new[] { -1, 1 })
            {
                // The arrows read bannerIndex when clicked, so they step from whatever picture is
                // showing at that moment.
                var move = BasicButton(Glyph(direction == 1 ? "\uE76C" : "\uE76B", 12, Paper),
                    direction == 1 ? "Дараах зураг" : "Өмнөх зураг",
                    () => show(bannerIndex + direction), "#00000000", "#443E6487", 16);
                move.Width = 33;
                move.Height = 32;
                gallery.Children.Add(move);
            }
            banner.Children.Add(new Border { Child = gallery, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 16, 15),
                Padding = new Thickness(2, 1, 2, 1), CornerRadius = new CornerRadius(19),
                Background = Ink("#CF0C121F"), BorderBrush = Ink("#36FFFFFF"),
                BorderThickness = new Thickness(1) });
            background.Cursor = Cursors.Hand;
            background.MouseLeftButtonUp += (sender, e) => expand();
        }
        // Runs after the dots exist so the first highlight is applied. Before layout ActualWidth
        // is 0 and the height is 275; SizeChanged later refits the banner.
        show(bannerIndex);
        stack.Children.Add(RoundedArt(banner, 15));
        var samples = game.Samples;
        if (samples.Length > 0) {
            stack.Children.Add(RowHeading("Орчуулгын жишээ", "Бүгдийг үзэх", () => {
                selectedSample = 0;
                Navigate("sample");
            }));
            var cards = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3,
                Margin = new Thickness(-8, 0, -8, 0) };
            // At most three cards; the three-column grid keeps card widths the same even when
            // fewer samples exist.
            for (var i = 0; i < Math.Min(3, samples.Length); i++)
            {
                // Copied for the click closure, which sets selectedSample to this card's position.
                var index = i;
                var sample = samples[i];
                var card = new Grid { ClipToBounds = true, Background = Ink("#151822") };
                // A sample without its own cover uses the game cover.
                var art = new System.Windows.Media.ImageBrush(Picture(sample.Cover ?? game.Cover)) {
                    Stretch = System.Windows.Media.Stretch.UniformToFill };
                card.Children.Add(new Border { Background = art });
                if (!string.IsNullOrEmpty(sample.Portrait))
                {
                    var character = Art(sample.Portrait, System.Windows.Media.Stretch.Uniform);
                    character.HorizontalAlignment = HorizontalAlignment.Left;
                    character.Margin = new Thickness(12, -9, 0, -20);
                    card.Children.Add(character);
                }
                cards.Children.Add(Article(card, sample.Title, sample.Category,
                    () => { selectedSample = index; Navigate("sample"); }));
            }
            stack.Children.Add(cards);
        }
        // Shows up to three in-progress catalog entries, in catalog order.
        if (System.Linq.Enumerable.Any(catalog, entry => entry.InProgress))
        {
            stack.Children.Add(RowHeading("Орчуулж байна", "Бүгдийг үзэх", () => Navigate("coming")));
            stack.Children.Add(GameGrid(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(
                System.Linq.Enumerable.Where(catalog, entry => entry.InProgress), 3)), false));
        }
        // Requires at least three guide pictures and at least four samples, because the first
        // guide card reuses samples[3].
        if (game.Guides != null && game.Guides.Length >= 3 && samples.Length >= 4)
        {
            stack.Children.Add(RowHeading("Тоглоомын заавар", "Тусламж", () =>
                Navigate("help")));
            var guides = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3,
                Margin = new Thickness(-8, 0, -8, 0) };
            var titles = new[] { samples[3].Title, "Монгол хэл тохируулах",
                "Тоглох эрхээ авах" };
            var bodies = new[] { samples[3].Body,
                "Тоглоомын хавтсаа сонгож, хэлээ хэрхэн солихыг үзээрэй.",
                "Бүртгэлийн ID-гаа ашиглан бүх тоглоомын эрхээ нээлгээрэй." };
            for (var i = 0; i < 3; i++)
            {
                var guide = i;
                var card = new Grid { Background = new System.Windows.Media.ImageBrush(
                    Picture(game.Guides[i])) { Stretch = System.Windows.Media.Stretch.UniformToFill } };
                guides.Children.Add(Article(card, titles[i], bodies[i], () => {
                    // Card 0 opens sample 3, card 1 goes to settings and card 2 goes to payment.
                    if (guide == 0) { selectedSample = 3; Navigate("sample"); }
                    else Navigate(guide == 1 ? "settings" : "payment");
                }));
            }
            stack.Children.Add(guides);
        }
        return stack;
    }

    private FrameworkElement RowHeading(string title, string action, Action click)
    {
        // The right-docked button is added first so that the heading, as the last child, fills the
        // remaining width of the DockPanel.
        var row = new DockPanel { Margin = new Thickness(0, 29, 0, 16) };
        var link = Inline();
        link.Children.Add(LabelText(action, 13, "#C7C9D1", false));
        var more = Glyph("\uE76C", 10, Muted);
        more.Margin = new Thickness(8, 2, 0, 0);
        link.Children.Add(more);
        var button = BasicButton(link, action, click, "#00000000", "#222630", 6);
        button.Padding = new Thickness(8, 5, 3, 5);
        DockPanel.SetDock(button, Dock.Right);
        row.Children.Add(button);
        row.Children.Add(Heading(title, 23));
        return row;
    }
    /// <summary>
    /// Rebuilds the persistent header: the pages, the account (sign-in while nobody is signed in),
    /// admin for the owner, and an offline mark while the server does not answer. The entry of the
    /// current page is drawn in the accent colour.
    /// </summary>
    private void MakeHeader()
    {
        var bar = Inline();
        bar.Margin = new Thickness(22, 12, 0, 8);
        var brand = Heading("ZalroNor", 19);
        brand.VerticalAlignment = VerticalAlignment.Center;
        brand.Margin = new Thickness(0, 0, 18, 0);
        bar.Children.Add(brand);
        Action<string, string, Action> entry = (caption, page, open) =>
        {
            var button = BasicButton(LabelText(caption, 14, route == page ? "#70E9D0" : Paper, true), caption, open,
                "#00000000", "#222630", 6);
            button.Padding = new Thickness(10, 6, 10, 6);
            bar.Children.Add(button);
        };
        entry("Тоглоомын сан", "library", () => Navigate("library"));
        entry("Тоглоомууд", "games", () => Navigate("games"));
        entry("Тусламж", "help", () => Navigate("help"));
        entry("Тохиргоо", "settings", () => Navigate("settings"));
        entry(profile == null ? "Нэвтрэх" : Field(profile, "name"), "account", () =>
        {
            Navigate("account");
            OpenAccount();
        });
        if (IsOwner) entry("Админ", "admin", () => Navigate("admin"));
        if (serverOffline)
        {
            var offline = LabelText("Офлайн", 13, "#F5CAD6", true);
            offline.VerticalAlignment = VerticalAlignment.Center;
            offline.Margin = new Thickness(10, 0, 0, 0);
            bar.Children.Add(offline);
        }
        header.Child = bar;
    }

    private FrameworkElement AccountPage()
    {
        var page = SimplePage("Миний бүртгэл");
        if (profile == null)
        {
            page.Children.Add(Paragraph("Бүртгэлээ харахын тулд нэвтэрнэ үү.", 15));
            page.Children.Add(ButtonRow(GradientButton("Нэвтрэх", () => Navigate("login"))));
            return page;
        }
        // The game whose access the profile carries, as AdminPage picks it.
        var game = CurrentGame.InProgress ? catalog[0] : CurrentGame;
        var details = new StackPanel();
        details.Children.Add(Heading(Field(profile, "name"), 22));
        details.Children.Add(DetailRow("Бүртгэлийн ID", Field(profile, "account_id"), true));
        details.Children.Add(DetailRow(game.Title + " тоглоомын эрх",
            AccessText(Flag(profile, "active"), Number(profile, "expires_at")), false));
        details.Children.Add(DetailRow("Бүх тоглоомын эрх",
            AccessText(Flag(profile, "library_active"), Number(profile, "library_expires")), false));
        page.Children.Add(Padded(details));
        page.Children.Add(ButtonRow(ActionButton("Шинэчлэх", ReloadProfile),
            HasAccess ? null : ActionButton("Эрх авах", () => Navigate("payment"), true),
            IsOwner ? ActionButton("Админ", () => Navigate("admin")) : null,
            ActionButton("Гарах", SignOut)));
        return page;
    }

    /// <summary>
    /// Access has no payment provider: the player gives the account ID to the admin, who grants
    /// the period the admin page's buttons name.
    /// </summary>
    private FrameworkElement PaymentPage()
    {
        var page = SimplePage("Тоглох эрх авах");
        page.Children.Add(Paragraph("Орчуулга ашиглах эрхийг админ таны бүртгэлийн ID-д нээж өгнө. " +
            "Төлбөрөө админтай тохиролцоод ID-гаа түүнд өгнө үү.", 15));
        var prices = new StackPanel();
        foreach (var price in new[] { "1 сар · 5,000 ₮", "6 сар · 27,000 ₮", "1 жил · 50,000 ₮" })
        {
            var line = Heading(price, 17);
            line.Margin = new Thickness(0, 3, 0, 3);
            prices.Children.Add(line);
        }
        page.Children.Add(Padded(prices));
        if (profile == null)
        {
            page.Children.Add(Paragraph("ID-гаа авахын тулд эхлээд нэвтэрнэ үү.", 15));
            page.Children.Add(ButtonRow(GradientButton("Нэвтрэх", () => Navigate("login"))));
            return page;
        }
        page.Children.Add(DetailRow("Бүртгэлийн ID", Field(profile, "account_id"), true));
        page.Children.Add(ButtonRow(ActionButton("Эрхээ шалгах", LoadAsync, true)));
        return page;
    }

    private FrameworkElement GameSettings()
    {
        var page = SimplePage("Тохиргоо");
        page.Children.Add(Heading("Deadlock-ийн хавтас", 19));
        page.Children.Add(Paragraph(FindDeadlock() ?? "Deadlock-ийн хавтас олдсонгүй.", 15));
        var choose = ActionButton("Өөр хавтас сонгох", () =>
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Deadlock суусан хавтсыг сонгоно уу." })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // A folder without the game is not kept, so FindDeadlock goes on finding the old one.
                if (!Mod.IsDeadlock(dialog.SelectedPath))
                {
                    Notice("Энэ хавтсанд Deadlock олдсонгүй.");
                    return;
                }
                try
                {
                    ReplaceSafe(GameFolderFile, System.Text.Encoding.UTF8.GetBytes(dialog.SelectedPath));
                }
                catch (Exception)
                {
                    Notice("Хавтсыг хадгалж чадсангүй.");
                    return;
                }
                Navigate("settings");
            }
        });
        page.Children.Add(ButtonRow(choose, HasInstalledTranslation() ? ActionButton("Орчуулгыг устгах", Remove) : null));
        var language = Heading("Тоглоомд монгол хэл сонгох", 19);
        language.Margin = new Thickness(0, 30, 0, 0);
        page.Children.Add(language);
        page.Children.Add(Paragraph("Орчуулга суусны дараа тоглоомын Settings → Language цэснээс «Mongolian»-г " +
            "сонгоно уу. Монгол хэл Bulgarian хэлний байрыг ашигладаг.", 15));
        return page;
    }

    private FrameworkElement HelpPage()
    {
        var page = SimplePage("Тусламж");
        var entries = new[]
        {
            new HelpEntry("Суулгах", "Орчуулгыг хэрхэн суулгах вэ?",
                "Нэвтэрч, эрхээ нээлгэсний дараа тоглоомын сангаас «Тоглох»-г дарна. Лаунчер орчуулгыг суулгаад Deadlock-ийг Steam-ээр нээнэ."),
            new HelpEntry("Суулгах", "Deadlock олдохгүй байна.",
                "Тохиргоо хэсэгт тоглоомын хавтсаа сонгоно уу. Хавтсанд game\\citadel\\gameinfo.gi файл байх ёстой."),
            new HelpEntry("Суулгах", "Орчуулгыг хэрхэн устгах вэ?",
                "Тохиргоо хэсгээс «Орчуулгыг устгах»-г дарна. Тоглоомын өөрийн файлууд сэргэнэ."),
            new HelpEntry("Бүртгэл", "Тоглох эрхээ яаж авах вэ?",
                "Бүртгэлийн ID-гаа админд өгч эрхээ нээлгэнэ. ID тань «Миний бүртгэл» хуудсанд бий."),
        };
        string group = null;
        foreach (var entry in entries)
        {
            if (entry.Group != group)
            {
                group = entry.Group;
                var title = LabelText(group, 15, "#70E9D0", true);
                title.Margin = new Thickness(0, 14, 0, 6);
                page.Children.Add(title);
            }
            page.Children.Add(Heading(entry.Question, 17));
            page.Children.Add(Paragraph(entry.Answer, 15));
        }
        return page;
    }

    /// <summary>
    /// Access as the admin page shows it: the end in Ulaanbaatar time (UTC+8), no end, or inactive.
    /// </summary>
    private static string AccessText(bool active, long expires)
    {
        if (!active) return "Идэвхгүй";
        if (expires <= 0) return "Хугацаагүй";
        return OwnerScreen.Epoch.AddSeconds(expires).AddHours(8)
            .ToString("yyyy.MM.dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " хүртэл";
    }

    /// <summary>Lays buttons out left to right below a page's text; a null stands for a button left out.</summary>
    private static WrapPanel ButtonRow(params Button[] buttons)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
        foreach (var button in buttons)
        {
            if (button == null) continue;
            button.Margin = new Thickness(0, 0, 10, 8);
            row.Children.Add(button);
        }
        return row;
    }

    private static ScrollViewer Scroll(FrameworkElement page)
    {
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    private static StackPanel Inline()
    {
        return new StackPanel { Orientation = Orientation.Horizontal };
    }

    /// <summary>A text button in the accent colour.</summary>
    private static Button Link(string caption, Action action)
    {
        var link = BasicButton(LabelText(caption, 14, "#70E9D0", true), caption, action, "#00000000", "#222630", 6);
        link.Padding = new Thickness(8, 5, 8, 5);
        return link;
    }

    /// <summary>A glyph-only button; its name is read out and shown as its tooltip.</summary>
    private static Button Pictogram(string glyph, string name, Action action)
    {
        var button = BasicButton(Glyph(glyph, 15, Paper), name, action, "#00000000", "#2A2E38", 6);
        button.Width = 38;
        button.Height = 34;
        button.ToolTip = name;
        return button;
    }

    private static Button GradientButton(string caption, Action action)
    {
        var button = BasicButton(LabelText(caption, 14, "#0E1116", true), caption, action, "#70E9D0", "#9AF0DE", 8);
        button.Background = Shade("#70E9D0", "#9DB8FF", false);
        button.MinHeight = 42;
        button.Padding = new Thickness(18, 8, 18, 8);
        return button;
    }

    /// <summary>Shows text on the window's one message line until the next notice replaces it.</summary>
    private void Notice(string text)
    {
        notice.Text = text;
    }
}
