/*
 * Drives the window's page flow and sign-in. Navigate rebuilds the content host for a route string
 * under a rebuilt header, and the profile methods feed account responses into that same renderer.
 * SignIn and RefreshProfileAsync call the client and hand results to SetProfile. SetProfile
 * drops responses for another account or game, bumps fetchVersion so older refreshes still in
 * flight discard themselves, and then either navigates or asks UpdateStatusView to redraw only
 * what changed. The remaining methods build controls: frozen brushes, a button template built in
 * code, cached embedded images, and a sign-in form that is rebuilt in place when the player
 * switches between login and registration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

internal partial class LauncherWindow : System.Windows.Window {
	private const string Paper = "#EEF0F5", Muted = "#8F94A3", Rule = "#2B2F3A", Card = "#171A21";
	private const string LoginSurface = "#18181F", LoginInk = "#F4F3F8", LoginDim = "#A8A6B5", LoginLine = "#363543";
	private LoginClient client = new LoginClient(ReadOrigin());
	// Cancelled when the window closes; every request and late callback checks it.
	private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
	// The running sign-in's source, or null while none runs.
	private CancellationTokenSource authWork;
	private Dictionary<string, object> profile;
	private string route = "", returnAfterLogin = "account", lastUsername = "";
	private string AuthState { get; set; }
	private string AuthMessage { get; set; }
	private bool registering, serverOffline, gameBusy, drawing;
	// How many refreshes are pending; the heartbeat waits until none is.
	private int fetchVersion, selectedSample, bannerIndex, refreshing;
	private readonly GameEntry[] catalog = MakeCatalog();
	private GameEntry selectedGame;
	private readonly Dictionary<string, BitmapSource> pictures = new Dictionary<string, BitmapSource>();
	// Header and message line on the first row, the page below; the gallery overlay spans it all.
	private readonly Grid shell = new Grid();
	private readonly Grid host = new Grid();
	private readonly Border header = new Border();
	private readonly TextBlock notice = LabelText("", 13, "#CBC2FF");
	private Grid galleryLayer;
	private readonly DispatcherTimer heartbeat = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };

	internal LauncherWindow() {
		AuthState = client.IsConfigured ? "idle" : "unconfigured";
		AuthMessage = "";
		Title = "ZalroNor";
		Width = 1180;
		Height = 760;
		MinWidth = 900;
		MinHeight = 600;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		Background = Ink("#0F1117");
		shell.ColumnDefinitions.Add(new ColumnDefinition());
		shell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		shell.RowDefinitions.Add(new RowDefinition());
		shell.Children.Add(header);
		notice.VerticalAlignment = VerticalAlignment.Center;
		notice.MaxWidth = 420;
		notice.Margin = new Thickness(12, 0, 24, 0);
		Grid.SetColumn(notice, 1);
		shell.Children.Add(notice);
		Grid.SetRow(host, 1);
		Grid.SetColumnSpan(host, 2);
		shell.Children.Add(host);
		Content = shell;
		Resources.Add(typeof(ScrollBar), SlimScrollStyle());
		Loaded += OnLoaded;
		heartbeat.Tick += HeartbeatTick;
		Closed += (sender, e) => {
			lifetime.Cancel();
			heartbeat.Stop();
			client.Dispose();
		};
		Navigate("library");
	}

	private bool IsOwner {
		get { return Flag(profile, "admin"); }
	}

	private bool HasAccess {
		get { return Flag(profile, "active") || Flag(profile, "library_active"); }
	}

	/// <summary>
	/// Reads a value of a server answer as text; a null answer or a missing key gives "".
	/// </summary>
	private static string Field(Dictionary<string, object> data, string key) {
		object value;
		if (data == null || !data.TryGetValue(key, out value) || value == null) return "";
		return Convert.ToString(value, CultureInfo.InvariantCulture);
	}

	private static long Number(Dictionary<string, object> data, string key) {
		long value;
		return long.TryParse(Field(data, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
	}

	private static bool Flag(Dictionary<string, object> data, string key) {
		object value;
		return data != null && data.TryGetValue(key, out value) && value is bool && (bool)value;
	}

	/// <summary>
	/// A small request from a click handler. It runs inside async void code, so a failed request
	/// gives an empty answer instead of throwing.
	/// </summary>
	private async Task<Dictionary<string, object>> ApiAsync(string method, string path, object body) {
		try {
			return method == "GET" ? await client.GetAsync(path, lifetime.Token) : await client.PostAsync(path, body, lifetime.Token);
		} catch (ServiceException) {
			return new Dictionary<string, object>();
		} catch (OperationCanceledException) {
			return new Dictionary<string, object>();
		}
	}

	// One page renderer; only the contents after the persistent header change.
	private void Navigate(string pageName) {
		// Once the lifetime token is cancelled no page is built, so late async callbacks that call
		// Navigate do nothing.
		if (lifetime.IsCancellationRequested) return;
		// The route is rewritten before anything else. For example, Navigate("admin") with IsOwner
		// false renders the library and stores "library" as the route.
		if (pageName == "login" && profile != null) pageName = "account";
		if (pageName == "admin" && !IsOwner) pageName = "library";
		// When login is opened from another page, the return target for a later successful sign-in
		// is remembered: payment returns to payment, and every other origin returns to account.
		// Redrawing login from login keeps the earlier target.
		if (pageName == "login" && route != "login") {
			returnAfterLogin = route == "payment" ? "payment" : "account";
		}
		// Leaving the login page cancels any sign-in still running through authWork.
		if (pageName != "login" && authWork != null) authWork.Cancel();
		// The rewritten route is stored before the header and page are built, so later checks
		// against route in SignIn and UpdateStatusView see the final value.
		route = pageName;
		MakeHeader();
		FrameworkElement page;
		switch (route) {
			// Only the login and admin pages are placed directly; the others go through Scroll.
			// UpdateStatusView casts the first host child to ScrollViewer and skips restoring the
			// offset when that cast fails.
			case "login": page = SignInPage(); break;
			case "account": page = Scroll(AccountPage()); break;
			case "payment": page = Scroll(PaymentPage()); break;
			case "admin": page = AdminPage(); break;
			case "games": page = Scroll(GamePicker()); break;
			// games and coming share one picker builder; only the stored route differs.
			case "coming": page = Scroll(GamePicker()); break;
			case "sample": page = Scroll(SampleScreen()); break;
			case "settings": page = Scroll(GameSettings()); break;
			case "help": page = Scroll(Support()); break;
			case "setup": page = Scroll(ServerSetup()); break;
			// Any unrecognised route, including "library", falls back to the library page.
			default: page = Scroll(Library()); break;
		}
		// The host always holds exactly one child, the current page, which UpdateStatusView reads
		// back as Children[0].
		host.Children.Clear();
		host.Children.Add(page);
		// The fade runs only after the window has loaded, outside the drawing pass, and when
		// Windows client-area animation is enabled. It goes from 0.35 to 1 opacity in 185 ms.
		// FillBehavior.Stop removes the animation at the end, so Opacity falls back to its local
		// value instead of being held by the animation.
		if (!drawing && IsLoaded && SystemParameters.ClientAreaAnimation) {
			DoubleAnimation settle = new DoubleAnimation(0.35d, 1d, TimeSpan.FromMilliseconds(185));
			settle.EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
			settle.FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop;
			page.BeginAnimation(OpacityProperty, settle);
		}
	}

	// Account/access state is global, so client, library, admin and page actions
	// all update from the same successful authenticated response.
	private void UpdateStatusView(bool accountChanged) {
		// Nothing is redrawn while gameBusy is set, so a background refresh does not rebuild any
		// page during that work.
		if (lifetime.IsCancellationRequested || gameBusy) return;
		// A full rebuild happens only where the profile can change what is shown: the library
		// unless the current game is InProgress, the account page only when account fields
		// changed, and the admin page once ownership is lost. Every other case refreshes just the
		// header.
		if ((route == "library" && !CurrentGame.InProgress) || (route == "account" && accountChanged) ||
			(route == "admin" && !IsOwner)) {
			// The old vertical offset is reapplied after the rebuild, so a background refresh does
			// not jump the view to the top. An offset of 0, or a page that is not a ScrollViewer,
			// skips the restore.
			ScrollViewer old = host.Children.Count > 0 ? host.Children[0] as ScrollViewer : null;
			double scroll = old == null ? 0 : old.VerticalOffset;
			// A dropped profile on the account page goes to login, and Navigate then records
			// account as the return target. An admin route that lost ownership is rewritten to
			// library inside Navigate.
			Navigate(profile == null && route == "account" ? "login" : route);
			ScrollViewer current = host.Children[0] as ScrollViewer;
			if (current != null && scroll > 0) current.ScrollToVerticalOffset(scroll);
		} else {
			MakeHeader();
		}
	}

	/// <summary>
	/// Applies a profile dictionary from sign-in or refresh. A foreground call always navigates; a
	/// background call redraws only when a tracked field changed or the server had been marked
	/// offline.
	/// </summary>
	private void SetProfile(Dictionary<string, object> updated, bool background = false) {
		if (updated == null || lifetime.IsCancellationRequested) return;
		// A response carrying a different account_id than the current profile is ignored, so a
		// late reply cannot replace the signed-in account. With no current profile, any account is
		// accepted.
		if (profile != null && Field(profile, "account_id") != Field(updated, "account_id")) return;
		// The response must be for AccessGameId. That is the literal "deadlock" for an InProgress
		// game and the game's own Id otherwise; on a mismatch the whole update is dropped.
		if (CurrentGame != null && Field(updated, "game") != AccessGameId) return;
		// changed starts true for a first profile. Otherwise only these seven fields can set it,
		// so a difference elsewhere is stored but triggers no background redraw.
		bool changed = profile == null;
		foreach (string key in new string[] { "active", "library_active", "expires_at", "library_expires",
			"game", "admin", "name" })
			if (Field(profile, key) != Field(updated, key)) changed = true;
		// The offline flag is captured before it is cleared, so coming back online forces a redraw
		// even when no field changed.
		bool reconnected = serverOffline;
		// Bumping fetchVersion invalidates every RefreshProfileAsync still awaiting a reply. For
		// example, a refresh that snapshots version 4 and returns after this line raised it to 5
		// discards its result.
		fetchVersion++;
		profile = updated;
		serverOffline = false;
		if (!background) {
			// A foreground update leaves login for the remembered returnAfterLogin target; on any
			// other page it rebuilds the current route.
			Navigate(route == "login" ? returnAfterLogin : route);
		} else if (changed || reconnected) {
			UpdateStatusView(changed);
		}
	}

	/// <summary>
	/// Provider sign-in and credential sign-in share SignIn. An empty provider string selects the
	/// username and password path.
	/// </summary>
	private void StartPlayerLogin(string provider) {
		SignIn(provider, "", "", false);
	}

	private void SubmitPlayerCredentials(string username, string password, bool register) {
		SignIn("", username, password, register);
	}

	/// <summary>
	/// Does nothing before the first sign-in, while authWork is still null.
	/// </summary>
	private void CancelPlayerLogin() {
		if (authWork != null) authWork.Cancel();
	}

	private static GameEntry[] MakeCatalog() {
		using (Stream data = Assembly.GetExecutingAssembly().GetManifestResourceStream("catalog.json")) {
			return (GameEntry[])new DataContractJsonSerializer(typeof(GameEntry[])).ReadObject(data);
		}
	}

	/// <summary>
	/// Falls back to the first catalog entry when nothing is selected; it is null only for an empty
	/// catalog.
	/// </summary>
	private GameEntry CurrentGame {
		get {
			if (selectedGame != null) return selectedGame;
			return catalog.Length > 0 ? catalog[0] : null;
		}
	}

	private string AccessGameId {
		get { return CurrentGame.InProgress ? "deadlock" : CurrentGame.Id; }
	}

	private static Style SlimScrollStyle() {
		// The track is 8 pixels wide, with transparent repeat buttons that still page up and down,
		// and a 5-pixel rounded thumb that lightens on hover. IsDirectionReversed makes the thumb
		// move down as the offset grows.
		return (Style)XamlReader.Parse(@"<Style TargetType='ScrollBar' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
            <Setter Property='Width' Value='8'/>
            <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>
              <Grid Background='Transparent' Margin='1,4'>
                <Track x:Name='PART_Track' IsDirectionReversed='True' Orientation='Vertical'>
                  <Track.DecreaseRepeatButton><RepeatButton Opacity='0' Command='ScrollBar.PageUpCommand'/></Track.DecreaseRepeatButton>
                  <Track.Thumb><Thumb Background='#363C49'><Thumb.Template><ControlTemplate TargetType='Thumb'>
                    <Border Background='{TemplateBinding Background}' CornerRadius='3' Width='5' HorizontalAlignment='Right' Margin='0,1,3,1' />
                    <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Background' Value='#757B88'/></Trigger></ControlTemplate.Triggers>
                  </ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
                  <Track.IncreaseRepeatButton><RepeatButton Opacity='0' Command='ScrollBar.PageDownCommand'/></Track.IncreaseRepeatButton>
                </Track>
              </Grid>
            </ControlTemplate></Setter.Value></Setter>
        </Style>");
	}

	private static SolidColorBrush Ink(string hex) {
		SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
		// Freezing makes the brush read-only so it can be shared across controls; a string the
		// ColorConverter cannot parse throws.
		brush.Freeze();
		return brush;
	}

	private static TextBlock LabelText(string text, double size, string color, bool bold = false) {
		return new TextBlock {
			Text = text, FontSize = size, Foreground = Ink(color), FontFamily = new FontFamily("Segoe UI"),
			FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap
		};
	}

	private static TextBlock Glyph(string symbol, double size, string color) {
		return new TextBlock {
			FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size, Text = symbol,
			Foreground = Ink(color), VerticalAlignment = VerticalAlignment.Center
		};
	}

	/// <summary>
	/// The Border is named surface so the triggers can target it. Hover swaps its background,
	/// keyboard focus draws a 1-pixel accent border, and pressing drops its opacity to 0.78.
	/// Background, border and padding still come from the Button through template bindings.
	/// </summary>
	private static ControlTemplate ButtonSkin(string hover, double radius) {
		FrameworkElementFactory surface = new FrameworkElementFactory(typeof(Border), "surface");
		surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
		surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
		surface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
		surface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
		surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
		FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
		content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
		content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
		surface.AppendChild(content);
		ControlTemplate skin = new ControlTemplate(typeof(Button)) { VisualTree = surface };
		Trigger hovered = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
		hovered.Setters.Add(new Setter(Border.BackgroundProperty, Ink(hover), "surface"));
		skin.Triggers.Add(hovered);
		Trigger focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
		focused.Setters.Add(new Setter(Border.BorderBrushProperty, Ink("#70E9D0"), "surface"));
		focused.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1), "surface"));
		skin.Triggers.Add(focused);
		Trigger pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
		pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78, "surface"));
		skin.Triggers.Add(pressed);
		return skin;
	}

	private static Button BasicButton(object content, string accessibleName, Action action, string fill, string hover, int radius) {
		Button button = new Button {
			Content = content, Background = Ink(fill), BorderBrush = Brushes.Transparent,
			BorderThickness = new Thickness(1), Padding = new Thickness(0), Template = ButtonSkin(hover, radius),
			HorizontalContentAlignment = HorizontalAlignment.Center, Cursor = Cursors.Hand
		};
		// Every button gets an accessible name, since its content may be a glyph with no readable
		// text.
		AutomationProperties.SetName(button, accessibleName);
		button.Click += (sender, e) => action();
		return button;
	}

	private static Button ActionButton(string caption, Action action, bool primary = false) {
		// Primary buttons are light with dark text; secondary ones are dark with Paper text. Both
		// use an 8-pixel radius.
		Button button = BasicButton(LabelText(caption, 14, primary ? "#101318" : Paper, true), caption, action,
			primary ? "#F5F6FA" : "#22252D", primary ? "#BEF2ED" : "#353D4B", 8);
		button.BorderBrush = Ink(primary ? "#F5F6FA" : "#393D48");
		button.MinHeight = 43;
		button.Padding = new Thickness(16, 8, 16, 8);
		return button;
	}

	/// <summary>
	/// Images are cached by name in pictures. OnLoad decodes the whole stream before it is
	/// disposed, and Freeze lets one instance be reused on every page. A missing resource throws
	/// and nothing is cached.
	/// </summary>
	private BitmapSource Picture(string name) {
		BitmapSource cached;
		if (pictures.TryGetValue(name, out cached)) return cached;
		using (Stream data = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
			if (data == null) throw new InvalidDataException("Missing launcher artwork: " + name);
			BitmapImage image = new BitmapImage();
			image.BeginInit();
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.StreamSource = data;
			image.EndInit();
			image.Freeze();
			cached = image;
		}
		pictures[name] = cached;
		return cached;
	}

	private Image Art(string name, Stretch fit) {
		Image image = new Image { Source = Picture(name), Stretch = fit };
		RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
		return image;
	}

	private FrameworkElement SignInPage() {
		// Two equal columns hold the cover art and the form, and the form column keeps at least
		// 376 pixels. The form sits in a ScrollViewer so it can scroll in a short window.
		Grid page = new Grid { Background = Ink(LoginSurface) };
		page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 376 });
		page.Children.Add(SignInCover());
		StackPanel form = new StackPanel {
			MaxWidth = 370, HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(26, 20, 26, 20)
		};
		ScrollViewer side = new ScrollViewer {
			Content = form, VerticalContentAlignment = VerticalAlignment.Center,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
		};
		Grid.SetColumn(side, 1);
		page.Children.Add(side);
		// While waiting, only a progress bar, a status line and a cancel button are shown. Any
		// other state goes to the credential form, which handles idle, error and unconfigured.
		string state = AuthState;
		if (state == "waiting" || state == "local-waiting") {
			bool inBrowser = state == "waiting";
			form.Children.Add(LoginHeading(inBrowser ? "Хөтөч дээрээ нэвтэрнэ үү" : "Түр хүлээнэ үү"));
			form.Children.Add(new ProgressBar {
				IsIndeterminate = true, Height = 3, Background = Ink("#353440"), Foreground = Ink("#70E9D0"),
				BorderThickness = new Thickness(0), Margin = new Thickness(0, 18, 0, 14)
			});
			form.Children.Add(LabelText(inBrowser ? "Нэвтэрч дуусмагц лаунчер руу буцаж ирээрэй." : "Таны хүсэлтийг серверт илгээж байна.", 14, LoginDim));
			Button cancel = LoginAction("Цуцлах", CancelPlayerLogin, false);
			cancel.Margin = new Thickness(0, 20, 0, 0);
			form.Children.Add(cancel);
		} else {
			BuildCredentialsForm(form, state);
		}
		Border framed = RoundedArt(page, 16);
		framed.Margin = new Thickness(30, 2, 30, 24);
		return framed;
	}

	/// <summary>
	/// The cover art fills the area anchored to the right and darkens toward the bottom so the
	/// caption stays readable. The logo is shown when the game has one; otherwise its title appears
	/// as a heading.
	/// </summary>
	private FrameworkElement SignInCover() {
		Grid cover = new Grid {
			ClipToBounds = true,
			Background = new ImageBrush(Picture(CurrentGame.Cover)) {
				Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Right, AlignmentY = AlignmentY.Center
			}
		};
		LinearGradientBrush shade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0.15, 1) };
		// Alpha rises from 12 to 238 down the image, and most of the darkening comes after the
		// 0.38 stop.
		shade.GradientStops.Add(new GradientStop(Color.FromArgb(12, 15, 16, 29), 0));
		shade.GradientStops.Add(new GradientStop(Color.FromArgb(6, 15, 16, 29), 0.38));
		shade.GradientStops.Add(new GradientStop(Color.FromArgb(174, 15, 16, 29), 0.82));
		shade.GradientStops.Add(new GradientStop(Color.FromArgb(238, 15, 16, 29), 1));
		cover.Children.Add(new Border { Background = shade });
		StackPanel caption = new StackPanel {
			HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
			Margin = new Thickness(29, 22, 24, 30)
		};
		if (!string.IsNullOrEmpty(CurrentGame.Logo)) {
			Image logo = Art(CurrentGame.Logo, Stretch.Uniform);
			logo.HorizontalAlignment = HorizontalAlignment.Left;
			logo.Width = 182;
			AutomationProperties.SetName(logo, CurrentGame.Title);
			caption.Children.Add(logo);
		} else {
			caption.Children.Add(LoginHeading(CurrentGame.Title));
		}
		TextBlock subtitle = LabelText("Монгол орчуулга", 15, "#E1E2E6");
		subtitle.Margin = new Thickness(1, 9, 0, 0);
		caption.Children.Add(subtitle);
		cover.Children.Add(caption);
		return cover;
	}

	private static TextBlock LoginHeading(string title) {
		TextBlock heading = LabelText(title, 30, LoginInk, true);
		heading.FontFamily = new FontFamily("Segoe UI Semibold");
		return heading;
	}

	private static Button LoginAction(string title, Action action, bool primary) {
		// Primary actions use GradientButton; secondary ones are flat dark buttons with the login
		// border color.
		if (primary) return GradientButton(title, action);
		TextBlock caption = LabelText(title, 14, LoginInk, true);
		Button button = BasicButton(caption, title, action, "#23242D", "#30313D", 6);
		button.BorderBrush = Ink(LoginLine);
		button.MinHeight = 40;
		button.Padding = new Thickness(12, 6, 12, 6);
		return button;
	}

	/// <summary>
	/// Fills host with the login or registration form according to registering. The switch link
	/// calls this method again on the same host, so it starts by clearing it. The typed name
	/// survives through lastUsername; the password is always cleared.
	/// </summary>
	private void BuildCredentialsForm(StackPanel host, string state) {
		host.Children.Clear();
		string title = registering ? "Бүртгэл үүсгэх" : "Нэвтрэх";
		host.Children.Add(LoginHeading(title));
		TextBlock hint = LabelText(registering ? "Нууц үг 12–128 тэмдэгттэй байна." : "ZalroNor бүртгэлээрээ нэвтэрнэ үү.", 14, LoginDim);
		hint.Margin = new Thickness(0, 3, 0, 15);
		host.Children.Add(hint);
		// The 32- and 128-character caps match the upper limits of the registration checks below.
		TextBox username = new TextBox { Text = lastUsername, MaxLength = 32, CaretBrush = Ink(LoginInk) };
		PasswordBox password = new PasswordBox { MaxLength = 128, CaretBrush = Ink(LoginInk) };
		LoginField(host, "Хэрэглэгчийн нэр", username);
		LoginField(host, "Нууц үг", password);
		// In the unconfigured state both fields are disabled, and submit sends without validating.
		if (state == "unconfigured") {
			username.IsEnabled = false;
			password.IsEnabled = false;
		}
		TextBlock message = LabelText("", 13, "#F5CAD6");
		message.Visibility = Visibility.Collapsed;
		message.Margin = new Thickness(0, 0, 0, 8);
		host.Children.Add(message);
		if (state == "unconfigured" || state == "error") {
			message.Foreground = Ink(state == "unconfigured" ? LoginDim : "#F5CAD6");
			// A stored AuthMessage takes precedence; the fixed fallback text is used only when it
			// is blank.
			message.Text = !string.IsNullOrWhiteSpace(AuthMessage) ? AuthMessage :
				state == "unconfigured" ? "Нэвтрэх серверийн хаягийг админ тохируулах шаардлагатай." : "Нэвтэрч чадсангүй. Дахин оролдоно уу.";
			message.Visibility = Visibility.Visible;
		}
		// Checks run in order and stop at the first problem: empty name, invalid name
		// (registration only), empty password, then a password under 12 characters (registration
		// only). Focus moves to the field at fault. For example, registering as "ab" fails the
		// name check, which needs 3 to 32 characters.
		Action submit = () => {
			string name = username.Text.Trim();
			string secret = password.Password;
			if (state != "unconfigured") {
				string problem = null;
				if (name.Length == 0) problem = "Хэрэглэгчийн нэрээ оруулна уу.";
				else if (registering && !ValidLoginName(name)) problem = "Нэрэнд 3–32 латин эсвэл монгол үсэг, цифр, . _ - ашиглана.";
				else if (secret.Length == 0) problem = "Нууц үгээ оруулна уу.";
				else if (registering && secret.Length < 12) problem = "Нууц үгээ 12 буюу түүнээс олон тэмдэгтээр оруулна уу.";
				if (problem != null) {
					message.Foreground = Ink("#F5CAD6");
					message.Text = problem;
					message.Visibility = Visibility.Visible;
					if (name.Length == 0 || (registering && !ValidLoginName(name))) username.Focus();
					else password.Focus();
					return;
				}
			}
			// The password box is cleared before sending, so the secret does not stay in the form
			// when the page is rebuilt for the waiting state.
			lastUsername = name;
			password.Clear();
			SubmitPlayerCredentials(name, secret, registering);
		};
		Button send = LoginAction(state == "unconfigured" ? "Сервер тохируулах" : title, submit, true);
		send.IsDefault = true;
		host.Children.Add(send);
		WrapPanel toggle = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 9) };
		TextBlock question = LabelText(registering ? "Бүртгэлтэй юу?" : "Бүртгэлгүй юу?", 13, LoginDim);
		question.VerticalAlignment = VerticalAlignment.Center;
		toggle.Children.Add(question);
		string switchCaption = registering ? "Нэвтрэх хэсэг рүү" : "Бүртгэл үүсгэх";
		Button switchMode = BasicButton(LabelText(switchCaption, 13, "#70E9D0", true), switchCaption, () => {
			lastUsername = username.Text.Trim();
			password.Clear();
			registering = !registering;
			// An error resets to idle on switching so the old failure does not carry over to the
			// other form; unconfigured stays unconfigured.
			BuildCredentialsForm(host, state == "error" ? "idle" : state);
		}, LoginSurface, "#272630", 4);
		switchMode.Padding = new Thickness(5, 3, 5, 3);
		toggle.Children.Add(switchMode);
		host.Children.Add(toggle);
		// For a local server the provider buttons are left out, and a link to server setup is
		// offered instead.
		if (client.IsLocal) {
			host.Children.Add(Paragraph("Та энэ компьютерт ажиллаж буй серверт холбогдож байна. Discord, Google-ээр нэвтрэхийн тулд серверийн нийтэд нээлттэй HTTPS хаягийг сонгоно уу.", 13));
			Button changeServer = Link("Серверийн хаяг солих", () => {
				password.Clear();
				Navigate("setup");
			});
			changeServer.HorizontalAlignment = HorizontalAlignment.Left;
			host.Children.Add(changeServer);
			return;
		}
		host.Children.Add(LoginDivider());
		foreach (string provider in new string[] { "discord", "google" }) {
			string id = provider;
			Button providerButton = ProviderLoginButton(id, () => {
				lastUsername = username.Text.Trim();
				password.Clear();
				StartPlayerLogin(id);
			});
			providerButton.Margin = new Thickness(0, 7, 0, 0);
			host.Children.Add(providerButton);
		}
	}

	private static bool ValidLoginName(string name) {
		// Allows 3 to 32 characters: ASCII letters and digits, the listed Cyrillic letters, dot,
		// underscore and hyphen. \A and \z anchor the whole string, so a trailing newline also
		// fails.
		return Regex.IsMatch(name, "\\A[A-Za-z0-9А-Яа-яЁёӨөҮү._-]{3,32}\\z");
	}

	/// <summary>
	/// The caption doubles as the field's accessible name and is linked through SetLabeledBy. The
	/// frame border turns to the accent color while keyboard focus is inside the field.
	/// </summary>
	private static void LoginField(StackPanel host, string label, Control field) {
		TextBlock caption = LabelText(label, 13, "#DDDBE6", true);
		host.Children.Add(caption);
		Border frame = new Border {
			CornerRadius = new CornerRadius(5), Background = Ink("#1D1E26"), BorderBrush = Ink(LoginLine),
			BorderThickness = new Thickness(1), Margin = new Thickness(0, 4, 0, 10), Child = field
		};
		field.Background = Brushes.Transparent;
		field.Foreground = Ink(LoginInk);
		field.FontFamily = new FontFamily("Segoe UI");
		field.FontSize = 15;
		field.BorderThickness = new Thickness(0);
		field.Padding = new Thickness(10, 4, 10, 4);
		field.VerticalContentAlignment = VerticalAlignment.Center;
		field.MinHeight = 36;
		AutomationProperties.SetName(field, label);
		AutomationProperties.SetLabeledBy(field, caption);
		field.IsKeyboardFocusWithinChanged += (sender, e) => {
			frame.BorderBrush = Ink(field.IsKeyboardFocusWithin ? "#70E9D0" : LoginLine);
		};
		host.Children.Add(frame);
	}

	private static Grid LoginDivider() {
		// Two stretching 1-pixel lines sit on either side of the word in an auto-sized middle
		// column.
		Grid divider = new Grid { Margin = new Thickness(0, 1, 0, 2) };
		divider.ColumnDefinitions.Add(new ColumnDefinition());
		divider.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		divider.ColumnDefinitions.Add(new ColumnDefinition());
		divider.Children.Add(new Border { Background = Ink(LoginLine), Height = 1, VerticalAlignment = VerticalAlignment.Center });
		TextBlock word = LabelText("эсвэл", 12, LoginDim);
		word.Margin = new Thickness(11, 0, 11, 0);
		Grid.SetColumn(word, 1);
		divider.Children.Add(word);
		Border right = new Border { Background = Ink(LoginLine), Height = 1, VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(right, 2);
		divider.Children.Add(right);
		return divider;
	}
}
