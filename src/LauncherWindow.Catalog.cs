/*
 * Builds the launcher's catalogue, sample, preview, server-setup and support pages as element
 * trees in code, each method returning a fresh tree that Navigate swaps in. Game cards
 * and article tiles share one pattern: a clipped image whose height follows its width, wrapped in
 * a transparent button whose hover recolours the title and, when system animations are on, zooms
 * the image. The login-server origin comes from an embedded resource when one exists, and
 * otherwise from a text file under local application data. SaveOrigin writes that file and
 * replaces the LoginClient, but only when no origin is pinned and no sign-in, profile or drawing
 * is active.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

internal partial class LauncherWindow : Window {
    /// <summary>
    /// Builds a clickable tile of image, one-line-trimmed headline and short description. The whole
    /// stack is the button content, so hovering anywhere on the tile triggers the effect.
    /// </summary>
    FrameworkElement Article(Grid image, string title, string desc, Action open) {
        var stack = new StackPanel();
        Grid outer = new Grid(){Height=171,ClipToBounds=true};
        // Keeps the image area near 16:9 within 130 to 275 pixels. For example, width 400 gives
        // 225, width 200 gives 112.5 and is raised to 130, and width 600 gives 337.5 and is capped
        // at 275.
        outer.SizeChanged += delegate {
            var height = Math.Max(130d,Math.Min(275d,outer.ActualWidth*0.5625));
            // Setting Height raises SizeChanged again, so the one-pixel tolerance stops the
            // handler from re-setting it over sub-pixel differences.
            if (Math.Abs(outer.Height-height)>1) outer.Height=height;
        };
        outer.Children.Add(image); stack.Children.Add(RoundedArt(outer, 10));
        var headline = Heading(title, 17); headline.Margin=new Thickness(0,11,0,2);
        headline.MaxHeight=45; headline.TextTrimming=TextTrimming.CharacterEllipsis;
        stack.Children.Add(headline);
        var detail = LabelText(desc, 13, "#AFB1BD", false); detail.LineHeight=19;
        detail.MaxHeight=39; detail.TextTrimming=TextTrimming.CharacterEllipsis;
        stack.Children.Add(detail);
        var button = BasicButton(stack, title, open, "#00000000", "#00000000", 10);
        button.HorizontalContentAlignment=HorizontalAlignment.Stretch;
        button.Margin = new Thickness(9,0,9,1);
        ScaleTransform zoom = new ScaleTransform();
        image.RenderTransformOrigin = new Point(.5,.5);
        image.RenderTransform = zoom;
        // The colour change always applies, but the zoom is skipped when Windows client-area
        // animations are off. Each animation starts from the current scale, so quickly leaving
        // mid-zoom eases back smoothly.
        Action<bool> focus = delegate(bool hover) {
            headline.Foreground = Ink(hover?"#70E9D0":Paper);
            if (!SystemParameters.ClientAreaAnimation) return;
            var motion = new DoubleAnimation(hover?1.055:1,TimeSpan.FromMilliseconds(200)){EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseOut}};
            zoom.BeginAnimation(ScaleTransform.ScaleXProperty, motion);
            zoom.BeginAnimation(ScaleTransform.ScaleYProperty, motion);
        };
        button.MouseEnter += delegate{focus(true);}; button.MouseLeave += delegate{focus(false);};
        return button;
    }
    FrameworkElement SampleScreen() {
        // selectedSample must be a valid index into the current game's Samples, or the indexing
        // throws.
        var game = CurrentGame;
        var sample = game.Samples[selectedSample];
        var page = new StackPanel(){MaxWidth=1080,Margin=new Thickness(32,25,32,40)};
        var back = Link("←   " + game.Title, delegate { Navigate("library");});
        back.HorizontalAlignment = HorizontalAlignment.Left;
        page.Children.Add(back);
        Grid sampleHero = new Grid(){MinHeight=310,Margin=new Thickness(0,19,0,26),Background=Ink("#1A1B23")};
        sampleHero.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.35,GridUnitType.Star)});
        sampleHero.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel copy = new StackPanel(){Margin=new Thickness(34),VerticalAlignment=VerticalAlignment.Center};
        copy.Children.Add(LabelText(sample.Category,15,"#70E9D0",true));
        var title = Heading(sample.Title,33); title.Margin=new Thickness(0,5,0,8);
        copy.Children.Add(title);
        copy.Children.Add(Paragraph(sample.Body,17));
        sampleHero.Children.Add(copy);
        if (!String.IsNullOrEmpty(sample.ArtResource)) {
            // A .jpg resource is treated as portrait art and fills its column with cropping. Other
            // art is scaled to fit at a fixed height of 310 for sample 1 and 160 for the rest.
            bool portrait = sample.ArtResource.EndsWith(".jpg",StringComparison.OrdinalIgnoreCase);
            Grid stage = new Grid(){Background=Shade("#1A1B23","#353039",false)};
            Border art = new Border(){Background=new ImageBrush(Picture(sample.ArtResource)){Stretch=portrait?Stretch.UniformToFill:Stretch.Uniform}};
            if (!portrait) art.Height = selectedSample==1?310:160;
            stage.Children.Add(art); Grid.SetColumn(stage,1); sampleHero.Children.Add(stage);
        }
        page.Children.Add(RoundedArt(sampleHero,17));
        var gallery = new UniformGrid{Columns=4,Margin=new Thickness(-7,0,-7,0)};
        for (int index=0;index<game.Samples.Length;index++) {
            // The loop variable is shared by every closure, so without this copy each button would
            // see Samples.Length after the loop.
            int itemIndex = index;
            // Clicking sets the selection and navigates back to the sample page, so the whole
            // page, including the highlighted gallery button, is rebuilt.
            var item = ActionButton(game.Samples[index].Category, delegate {selectedSample=itemIndex;Navigate("sample");}, index==selectedSample);
            item.Margin = new Thickness(7,0,7,7);
            gallery.Children.Add(item);
        }
        page.Children.Add(gallery);
        return page;
    }
    /// <summary>
    /// status chooses the caption line. When it is true, the caption shows the translation state.
    /// Otherwise it shows the edition, and the line is omitted when the edition is empty.
    /// </summary>
    FrameworkElement GameGrid(GameEntry[] items,bool status) {
        var grid = new UniformGrid{Columns=3,Margin=new Thickness(-9,0,-9,0)};
        foreach (GameEntry source in items) {
            // The local copy gives each click handler its own entry.
            GameEntry game = source;
            var stack=new StackPanel();
            Grid cover=new Grid{Height=141,ClipToBounds=true};
            // A header image is preferred. Without one, the cover is shown with a dark layer and
            // the logo drawn on top.
            Border poster=new Border{Background=new ImageBrush(Picture(game.Header??game.Cover)){Stretch=Stretch.UniformToFill}};
            cover.Children.Add(poster); cover.SizeChanged += delegate {
                // Keeps a 460:215 aspect within 86 to 312 pixels. For example, width 460 gives
                // 215, width 150 gives about 70 and is raised to 86, and width 700 gives about 327
                // and is capped at 312.
                var height=Math.Max(86,Math.Min(312,cover.ActualWidth*215/460));
                if (Math.Abs(cover.Height-height)>1) cover.Height=height;
            };
            if (game.Header==null && !String.IsNullOrEmpty(game.Logo)) {
                cover.Children.Add(new Border{Background=Ink("#39020710")});
                cover.Children.Add(new Border{Margin=new Thickness(25,18,25,18),Background=new ImageBrush(Picture(game.Logo)){Stretch=Stretch.Uniform}});
            }
            stack.Children.Add(RoundedArt(cover,10));
            var caption=Heading(game.Title,16); caption.Margin=new Thickness(0,11,0,2);
            stack.Children.Add(caption);
            string detail=game.Edition??"";
            if (status) detail = game.InProgress?"Орчуулж байна":"Орчуулга бэлэн";
            // In-progress games use the muted colour, and ready ones use the accent colour.
            if (detail!="") stack.Children.Add(LabelText(detail,13,game.InProgress?Muted:"#70E9D0",false));
            var open = BasicButton(stack,game.Title,delegate {SelectGame(game);},"#00000000","#00000000",10);
            open.HorizontalContentAlignment=HorizontalAlignment.Stretch;
            open.VerticalAlignment = VerticalAlignment.Top;
            open.Margin=new Thickness(8,0,8,22);
            ScaleTransform zoom=new ScaleTransform();poster.RenderTransform=zoom;poster.RenderTransformOrigin=new Point(.5,.5);
            Action<bool>hover=delegate(bool active){caption.Foreground=Ink(active?"#70E9D0":Paper);
                if(!SystemParameters.ClientAreaAnimation)return;
                var motion=new DoubleAnimation(active?1.05:1,TimeSpan.FromMilliseconds(170)){EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseOut}};
                zoom.BeginAnimation(ScaleTransform.ScaleXProperty,motion);zoom.BeginAnimation(ScaleTransform.ScaleYProperty,motion);};
            open.MouseEnter+=delegate{hover(true);};open.MouseLeave+=delegate{hover(false);};
            grid.Children.Add(open);
        }
        return grid;
    }
    FrameworkElement GamePicker() {
        // The same page serves both routes. "coming" limits results to in-progress games and hides
        // the status captions.
        bool upcoming=route=="coming";
        var page=new StackPanel{Margin=new Thickness(30,8,30,24)};
        var command=new DockPanel{Margin=new Thickness(0,0,0,23)};
        var input=Editor("Тоглоом хайх",64);input.FontSize=14;input.Padding=new Thickness(8,4,10,4);input.BorderThickness=new Thickness(0);input.Background=Brushes.Transparent;
        var adorner=new DockPanel();
        var icon=Glyph("\uE721",15,Muted);icon.Margin=new Thickness(13,0,0,0);adorner.Children.Add(icon);
        // The placeholder label sits under the transparent text box and ignores hits, so clicks
        // reach the box. The filter hides it once text is typed.
        var typed=new Grid();var ghost=LabelText("Тоглоом хайх",14,Muted,false);ghost.Margin=new Thickness(10,0,0,0);ghost.VerticalAlignment=VerticalAlignment.Center;ghost.IsHitTestVisible=false;
        typed.Children.Add(ghost);typed.Children.Add(input);adorner.Children.Add(typed);
        var field=new Border{Width=230,Height=40,CornerRadius=new CornerRadius(8),Background=Ink(Card),
            BorderBrush=Ink("#343843"),BorderThickness=new Thickness(1),Child=adorner};
        DockPanel.SetDock(field,Dock.Right);command.Children.Add(field);
        var tag=Heading(upcoming?"Орчуулж байна":"Тоглоомын сан",27);
        tag.VerticalAlignment=VerticalAlignment.Center;command.Children.Add(tag);
        page.Children.Add(command);
        var results=new StackPanel();
        page.Children.Add(results);
        Action filter=delegate {ghost.Visibility=input.Text.Length==0?Visibility.Visible:Visibility.Collapsed;
            // Matches the trimmed query against title, edition, id and the id with its fixed
            // prefix shortened, ignoring case. An empty or whitespace-only query matches every
            // entry, because IndexOf of an empty string returns 0. A null edition concatenates as
            // empty.
            var matched=catalog.Where(g=>(!upcoming||g.InProgress)&&(g.Title+" "+g.Edition+" "+g.Id+" "+g.Id.Replace("resident-evil-","re")).IndexOf(input.Text.Trim(),StringComparison.OrdinalIgnoreCase)>=0).ToArray();
            results.Children.Clear();
            if (matched.Length>0) results.Children.Add(GameGrid(matched,!upcoming));
            else results.Children.Add(Paragraph("Ийм нэртэй тоглоом олдсонгүй.",15));
        };
        input.TextChanged+=delegate {filter();};
        // Runs once immediately so the page opens with the full list before any typing.
        filter();
        return page;
    }
    FrameworkElement PreviewGame(GameEntry game) {
        var page=new StackPanel{Margin=new Thickness(30,2,30,30)};
        Grid hero=new Grid{Height=300,Background=new ImageBrush(Picture(game.Cover)){Stretch=Stretch.UniformToFill}};
        // Moving the second gradient stop to 0.75 makes the overlay fully transparent over the
        // right quarter of the hero, leaving the art clear behind the text.
        var overlay=Shade("#F20D101A","#000E1320",false);overlay.GradientStops[1].Offset=.75;
        hero.Children.Add(new Border{Background=overlay});
        StackPanel text=new StackPanel{Margin=new Thickness(34,0,0,0),VerticalAlignment=VerticalAlignment.Center,
            HorizontalAlignment=HorizontalAlignment.Left,MaxWidth=418};
        var back=Link("←   Бүх тоглоом",delegate{Navigate("games");});
        back.HorizontalAlignment=HorizontalAlignment.Left;back.Margin=new Thickness(-8,0,0,17);text.Children.Add(back);
        text.Children.Add(Heading(game.Title,34));
        if(!string.IsNullOrEmpty(game.Edition)) text.Children.Add(Paragraph(game.Edition,16));
        var progress=LabelText("Монгол хэл рүү орчуулж байна",15,Paper,true);progress.Margin=new Thickness(0,13,0,0);
        text.Children.Add(progress);
        text.Children.Add(Paragraph("Орчуулга бэлэн болмогц энэ хуудаснаас татах боломжтой болно.",14));
        hero.Children.Add(text);
        page.Children.Add(RoundedArt(hero,15));
        page.Children.Add(RowHeading("Орчуулж буй бусад тоглоом","Бүгдийг үзэх",delegate{Navigate("coming");}));
        // Leaves out the game this page shows.
        page.Children.Add(GameGrid(catalog.Where(g=>g!=game&&g.InProgress).ToArray(),false));
        return page; }
    static string AppDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalroNor"); } }
    static string ServiceFile { get { return Path.Combine(AppDir,"server.txt"); } }
    /// <summary>
    /// Returns the trimmed text of the embedded origin.txt resource, or an empty string when the
    /// resource is absent. It is read anew on every call.
    /// </summary>
    static string PinnedOrigin() {
        using (Stream pinned=Assembly.GetExecutingAssembly().GetManifestResourceStream("origin.txt")) {
            if(pinned==null)return "";
            using(StreamReader text=new StreamReader(pinned))return text.ReadToEnd().Trim();
        }
    }
    static string ReadOrigin() {
        string pinned=PinnedOrigin();
        // A pinned origin always wins. If it is not HTTPS, the result is empty rather than falling
        // back to the file. File errors also yield an empty string.
        if(pinned.Length>0){return pinned.StartsWith("https://",StringComparison.OrdinalIgnoreCase)?pinned:"";}
        try{return File.Exists(ServiceFile)?File.ReadAllText(ServiceFile).Trim():"";}catch(IOException){return "";}catch(UnauthorizedAccessException){return "";}
    }
    static TextBox Editor(string name, int max) {
        TextBox value = new TextBox { FontSize=15, Foreground=Ink(Paper), Background=Ink("#23242B"),
            Padding=new Thickness(14,10,14,10), CaretBrush=Ink(Paper), BorderBrush=Ink(Rule), MaxLength=max, VerticalContentAlignment=VerticalAlignment.Center };
        // Gives the box an accessible name, because it has no visible label element bound to it.
        AutomationProperties.SetName(value, name);
        return value; }
    static StackPanel SimplePage(string title) {
        var page=new StackPanel{MaxWidth=1030,Margin=new Thickness(36,32,36,38)};
        var heading=Heading(title,32);heading.Margin=new Thickness(0,0,0,19);page.Children.Add(heading);
        return page; }
    FrameworkElement ServerSetup() {
        var page=SimplePage("Серверийн тохиргоо");page.MaxWidth=700;
        // With a pinned origin, the page only displays that address and offers no editing.
        if(PinnedOrigin().Length>0){page.Children.Add(Paragraph(PinnedOrigin(),15));return page;}
        page.Children.Add(Heading("ZalroNor сервер",19));
        page.Children.Add(Paragraph("Админаас авсан HTTPS хаягаа оруулна уу. Discord, Google болон нэр, нууц үгээр нэвтэрч болно.",15));
        var address=Editor("ZalroNor серверийн хаяг",240);
        // A local origin is left out of the box so that the test address is never offered as the
        // public server.
        string current=ReadOrigin();if(!LoginClient.IsLocalOrigin(current))address.Text=current;
        page.Children.Add(address);
        page.Children.Add(Paragraph("Жишээ нь https://play.example.com",13));
        var save=GradientButton("Хадгалаад нэвтрэх",delegate{
            string value=address.Text.Trim();
            // Text that LoginClient.IsLocalOrigin accepts is normalised to the fixed loopback
            // origin instead of being validated as HTTPS.
            if(LoginClient.IsLocalOrigin(value)){SaveOrigin("http://127.0.0.1:48761");return;}
            Uri typed;
            if(!Uri.TryCreate(value,UriKind.Absolute,out typed)||typed.Scheme!="https"||typed.UserInfo!=""
                ||typed.AbsolutePath!="/"||typed.Query!=""||typed.Fragment!=""||typed.HostNameType!=UriHostNameType.Dns
                ||!typed.IsDefaultPort||typed.Host.EndsWith(".invalid")
                || typed.Host=="play.example.com"||typed.Host=="zalronor.example.workers.dev"){Notice("Серверийн HTTPS хаягийг шалгана уу.");return;}
            SaveOrigin(typed.GetLeftPart(UriPartial.Authority));});
        save.HorizontalAlignment=HorizontalAlignment.Left;page.Children.Add(save);
        var testing=new StackPanel();
        testing.Children.Add(Heading("Админы туршилт",18));
        testing.Children.Add(Paragraph("ZalroNor Server-ийг энэ компьютер дээр асаасан үед л ашиглана. Нэр, нууц үгээр нэвтэрч шалгана.",14));
        var local=ActionButton("Энэ компьютерт холбох",delegate{SaveOrigin("http://127.0.0.1:48761");},false);
        local.HorizontalAlignment=HorizontalAlignment.Left;testing.Children.Add(local);
        var panel=Padded(testing,19);panel.Margin=new Thickness(0,26,0,0);page.Children.Add(panel);
        return page; }
    void SaveOrigin(string address) {
        // Returns silently while an origin is pinned, a sign-in is running, a profile is loaded or
        // drawing is in progress, so the server is never switched under active state.
        if(PinnedOrigin().Length!=0||authWork!=null||profile!=null||drawing)return;
        // The file is written before the client is replaced. A write failure therefore leaves the
        // current client and state untouched and only shows a notice. fetchVersion is incremented
        // alongside the switch.
        try{ReplaceSafe(ServiceFile,Encoding.UTF8.GetBytes(address));fetchVersion++;
            client.Dispose();client=new LoginClient(address);
            AuthState="idle";AuthMessage="";serverOffline=false;Navigate("login");}
        catch(Exception){Notice("Серверийн хаягийг хадгалж чадсангүй.");} }
    FrameworkElement Support() {
        var page=(StackPanel)HelpPage();page.Margin=new Thickness(34,26,34,32);page.MaxWidth=1020;
        // The setup link is hidden under the same pinned-origin and signed-in conditions that make
        // SaveOrigin refuse.
        if(PinnedOrigin().Length==0 && profile==null){
            var link=Link("Серверийн тохиргоо",delegate{Navigate("setup");});
            link.HorizontalAlignment=HorizontalAlignment.Left;link.Margin=new Thickness(0,16,0,0);page.Children.Add(link);
        }
        return page;
    }
    FrameworkElement DetailRow(string caption,string value,bool copy) {
        DockPanel row=new DockPanel();
        // The copy button is added first and docked right, so the caption and value stack, added
        // last, fills the remaining width.
        if(copy) {
            const string clipboardGlyph="\uE8C8";
            var btn=Pictogram(clipboardGlyph,caption+" хуулах",delegate{try{Clipboard.SetText(value);Notice("Хууллаа.");}
                catch(COMException){Notice("Хуулах боломжгүй байна.");}});
            DockPanel.SetDock(btn,Dock.Right);row.Children.Add(btn);
        }
        var stack=new StackPanel();
        stack.Children.Add(LabelText(caption,13,Muted,false));
        var text=Heading(value,17);text.Margin=new Thickness(0,3,0,0);stack.Children.Add(text);
        row.Children.Add(stack);
        // The bottom-only border draws a separator line between stacked rows.
        return new Border{Child=row,BorderBrush=Ink(Rule),BorderThickness=new Thickness(0,0,0,1),
            Padding=new Thickness(0,13,0,13)};
    }
}
