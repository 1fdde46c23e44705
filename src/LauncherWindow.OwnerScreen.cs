/*
 * Builds the owner-only admin view for one selected game and runs its three server actions:
 * looking up a player by ID, changing that player's translation access, and uploading a ZIP
 * package. Each action goes through Perform, which allows one operation at a time, disables the
 * controls while it runs and turns every failure into a message on the feedback line. The field
 * selected holds the ID of the player shown on screen, and it is cleared whenever the search text
 * changes. SetAccess and RevokeAccess refuse to act unless the ID they were built with still
 * matches it. Every grant or revoke fetches the account again, so the card always shows the
 * server's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

internal partial class LauncherWindow : Window
{
    private sealed partial class OwnerScreen
    {
        /// <summary>
        /// Base for the Unix-second expiry values the server sends and receives; adding hours to it
        /// gives the displayed local times.
        /// </summary>
        internal static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private const string Panel = "#16171D";
        private const string Muted = "#B9BCCC";
        private const string Edge = "#2C303B";
        private const string White = "#F5F4F8";
        /// <summary>
        /// Largest ZIP file size accepted on disk (25 MiB, as the error text in ReadPackage
        /// states), and the largest package size a manifest may name.
        /// </summary>
        internal const long PackageLimit = 26214400;
        /// <summary>
        /// Cap on the total declared uncompressed size of all entries in the package (50 MiB).
        /// </summary>
        private const long ExpandedLimit = 52428800;
        private readonly LauncherWindow owner;
        private readonly GameEntry game;
        private readonly StackPanel controls = new StackPanel();
        private readonly StackPanel account = new StackPanel();
        /// <summary>
        /// MaxLength matches the 10-digit ID rule, so longer input cannot be typed or pasted.
        /// </summary>
        private readonly TextBox search = Input("Тоглогчийн ID", 10);
        private TextBlock feedback;
        /// <summary>
        /// Set while an operation is in flight; every entry point checks it, so a second click
        /// during an await does nothing.
        /// </summary>
        private bool busy;
        /// <summary>
        /// False means library scope. The field outlives each rendered account card, so the
        /// checkbox state carries over to the next search.
        /// </summary>
        private bool onlyThisGame;
        /// <summary>
        /// ID of the account currently rendered, or empty when nothing is shown; grant and revoke
        /// compare against it.
        /// </summary>
        private string selected = "";
        private string Scope { get { return onlyThisGame ? "game" : "library"; } }
        private string ScopeName { get { return onlyThisGame ? game.Title : "бүх тоглоомын"; } }

        internal OwnerScreen(LauncherWindow owner, GameEntry game)
        {
            this.owner = owner;
            this.game = game;
        }

        private static Border Card(UIElement contents)
        {
            return new Border
            {
                Child = contents,
                Background = Ink(Panel),
                BorderBrush = Ink(Edge),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(21),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(0, 0, 0, 12)
            };
        }

        private static TextBox Input(string label, int length)
        {
            var box = new TextBox
            {
                MinHeight = 38,
                Background = Ink("#171820"),
                Foreground = Ink(White),
                CaretBrush = Ink(White),
                Padding = new Thickness(9, 4, 9, 4),
                BorderBrush = Ink("#626173"),
                VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = 14,
                MaxLength = length
            };
            AutomationProperties.SetName(box, label);
            return box;
        }

        private static Button ButtonFor(string caption, Action action, bool primary = false)
        {
            var button = ActionButton(caption, action, primary);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            return button;
        }

        private static void FieldLine(Panel dst, string label, TextBox box)
        {
            var caption = LabelText(label, 13, Muted, true);
            AutomationProperties.SetLabeledBy(box, caption);
            dst.Children.Add(caption);
            box.Margin = new Thickness(0, 4, 0, 10);
            dst.Children.Add(box);
        }

        /// <summary>
        /// The action is added first and docked right so that the input, as the last child, fills
        /// the remaining width; swapping the two Add calls would make the button stretch instead.
        /// </summary>
        private static DockPanel InputAndAction(UIElement input, Button action)
        {
            var row = new DockPanel();
            action.Margin = new Thickness(9, 0, 0, 0);
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
            row.Children.Add(input);
            return row;
        }

        private static TextBlock Title(string label, double size)
        {
            var value = LabelText(label, size, White, true);
            value.Margin = new Thickness(0, 0, 0, 10);
            return value;
        }

        /// <summary>
        /// Must run before any other instance method, because feedback is only created here and
        /// Message dereferences it.
        /// </summary>
        internal FrameworkElement Build()
        {
            var view = new StackPanel { MaxWidth = 940, Margin = new Thickness(26, 20, 26, 24) };
            view.Children.Add(Title("Админ удирдлага", 30));
            // Without a selected game only a link back to the library is shown, and feedback stays
            // null.
            if (game == null)
            {
                view.Children.Add(LabelText("Эхлээд тоглоомын сангаас тоглоом сонгоно уу.", 15, Muted, false));
                view.Children.Add(ButtonFor("Тоглоомын сан", delegate { owner.Navigate("library"); }));
                return view;
            }
            var selectedGame = LabelText("Сонгосон тоглоом · " + game.Title, 15, "#70E9D0", true);
            selectedGame.Margin = new Thickness(0, 0, 0, 16);
            view.Children.Add(selectedGame);
            var searchPanel = new StackPanel();
            searchPanel.Children.Add(Title("Тоглогч хайх", 18));
            var idCaption = LabelText("10 оронтой ID", 13, Muted, true);
            idCaption.Margin = new Thickness(0, 0, 0, 4);
            searchPanel.Children.Add(idCaption);
            AutomationProperties.SetLabeledBy(search, idCaption);
            var findButton = GradientButton("Хайх", StartSearch);
            searchPanel.Children.Add(InputAndAction(search, findButton));
            // Enter starts the same search as the button; marking the key handled stops it from
            // being processed further.
            search.KeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs args)
            {
                if (args.Key == System.Windows.Input.Key.Return)
                {
                    args.Handled = true;
                    StartSearch();
                }
            };
            // Any edit drops the shown account, so its grant and revoke buttons cannot act on an
            // ID that no longer matches the box.
            search.TextChanged += delegate(object sender, TextChangedEventArgs args)
            {
                selected = "";
                account.Children.Clear();
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(Card(searchPanel));
            var upload = new StackPanel();
            upload.Children.Add(Title("Орчуулгын багц", 18));
            var uploadText = LabelText(game.Title + " тоглоомын шинэ ZIP багцыг сонгоно уу.", 14, Muted, false);
            uploadText.Margin = new Thickness(0, 0, 0, 10);
            upload.Children.Add(uploadText);
            upload.Children.Add(ButtonFor("Багц сонгож байршуулах", StartUpload));
            var uploadCard = Card(upload);
            Grid.SetColumn(uploadCard, 2);
            grid.Children.Add(uploadCard);
            controls.Children.Add(grid);
            controls.Children.Add(account);
            feedback = LabelText("", 14, "#CBC2FF", false);
            feedback.Margin = new Thickness(0, 0, 0, 12);
            feedback.Visibility = Visibility.Collapsed;
            view.Children.Add(feedback);
            view.Children.Add(controls);
            return new ScrollViewer
            {
                Content = view,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
        }

        /// <summary>
        /// An empty or whitespace text hides the line instead of leaving an empty gap; failed only
        /// changes the colour.
        /// </summary>
        private void Message(string text, bool failed = false)
        {
            feedback.Text = text;
            feedback.Foreground = Ink(failed ? "#FFD0D6" : "#CBC2FF");
            feedback.Visibility = String.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Async void, so callers cannot await it; all exceptions are caught here so none escape to
        /// the dispatcher. Returning early when not the owner means a non-owner click shows nothing
        /// at all.
        /// </summary>
        private async void Perform(string loading, Func<Task> operation)
        {
            if (busy || !owner.IsOwner)
            {
                return;
            }
            // The flag and the disabled panel are set before the first await, and the finally
            // block always restores both, even after a failure.
            busy = true;
            controls.IsEnabled = false;
            Message(loading);
            try
            {
                await operation();
            }
            catch (ServiceException error)
            {
                string failure;
                // Known server error codes get specific texts. For example, "forbidden" and
                // "admin_only" share one message.
                switch (error.Error)
                {
                    case "unknown_account": failure = "Ийм ID-тай тоглогч олдсонгүй."; break;
                    case "invalid_package": failure = "Сервер энэ ZIP багцыг хүлээн авсангүй. Файлаа шалгана уу."; break;
                    case "admin_only":
                    case "forbidden": failure = "Таны бүртгэлд админ эрх алга."; break;
                    // Unknown codes are split only by HTTP status: 401 asks the owner to sign in
                    // again, and anything else gets the generic text.
                    default: failure = error.Status == 401 ? "Нэвтрэх хугацаа дууссан байна. Дахин нэвтэрнэ үү." : "Сервер үйлдлийг баталгаажуулсангүй. Төлөвөө шалгаад дахин оролдоно уу."; break;
                }
                Message(failure, true);
            }
            catch (InvalidDataException error)
            {
                // InvalidDataException carries a text already meant for the user, raised by
                // ShowAccount, ReadPackage or the upload check.
                Message(error.Message, true);
            }
            catch (IOException)
            {
                Message("Файлыг уншиж чадсангүй. Файлаа шалгаад дахин оролдоно уу.", true);
            }
            catch (UnauthorizedAccessException)
            {
                Message("Сонгосон файлыг унших эрхгүй байна.", true);
            }
            catch (Exception)
            {
                Message("Үйлдлийг баталгаажуулж чадсангүй. Төлөвөө шалгаад дахин оролдоно уу.", true);
            }
            finally
            {
                busy = false;
                controls.IsEnabled = true;
            }
        }

        private void StartSearch()
        {
            if (busy)
            {
                return;
            }
            // The old result is cleared before validation, so even a rejected ID leaves no stale
            // account on screen.
            var id = search.Text.Trim();
            selected = "";
            account.Children.Clear();
            // \A and \z anchor the whole string (\z also rejects a trailing newline); the ID must
            // be ten digits with no leading zero.
            if (!Regex.IsMatch(id, "\\A[1-9][0-9]{9}\\z"))
            {
                Message("Тоглогчийн 10 оронтой ID-г оруулна уу.", true);
                return;
            }
            Perform("Тоглогчийг хайж байна…", async delegate
            {
                // The game ID is sent along so the reply includes this game's access as well as
                // library access.
                var result = await owner.client.PostAsync("/admin/search", new { account_id = id, game = game.Id }, CancellationToken.None);
                ShowAccount(result, id);
                // Clears the loading text that Perform set, once the account has rendered.
                Message("");
            });
        }

        /// <summary>
        /// Rebuilds the account cards from a search reply. The expected ID is the one that was
        /// asked for, so a reply for a different account is rejected before anything is drawn.
        /// </summary>
        private void ShowAccount(Dictionary<string, Object> data, string expected)
        {
            var id = Field(data, "account_id");
            // Throwing here leaves selected empty, which StartSearch cleared earlier, so no action
            // buttons exist for a mismatched reply.
            if (id != expected || !Regex.IsMatch(id, "\\A[1-9][0-9]{9}\\z"))
            {
                throw new InvalidDataException("Тоглогчийн мэдээлэл зөрж байна. ID-гаар нь дахин хайна уу.");
            }
            selected = id;
            account.Children.Clear();
            var summary = new StackPanel();
            summary.Children.Add(Title(Field(data, "name"), 22));
            var idLine = LabelText("ID  " + id, 14, Muted, false);
            summary.Children.Add(idLine);
            var access = "Эрхгүй";
            // An active grant with expires_at 0 (or less) is shown as unlimited; a positive value
            // is Unix seconds, shown eight hours ahead of UTC.
            var active = Flag(data, "active");
            if (active)
            {
                var expires = Number(data, "expires_at");
                access = expires > 0 ? Epoch.AddSeconds(expires).AddHours(8).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " хүртэл" : "Хугацаагүй";
            }
            summary.Children.Add(LabelText("Бүх тоглоом  ·  " + (Flag(data, "library_active") ? (Number(data, "library_expires") > 0 ? Epoch.AddSeconds(Number(data, "library_expires")).AddHours(8).ToString("yyyy.MM.dd HH:mm") : "Хугацаагүй") : "Идэвхгүй"), 15, White, true));
            summary.Children.Add(LabelText(game.Title + "  ·  " + access, 14, "#70E9D0", false));
            this.account.Children.Add(Card(summary));
            var details = new StackPanel();
            details.Children.Add(Title("Орчуулга ашиглах эрх", 17));
            var scope = new CheckBox
            {
                Content = "Зөвхөн " + game.Title + " тоглоомд",
                Foreground = Ink(White),
                FontSize = 14,
                IsChecked = onlyThisGame,
                Margin = new Thickness(0, 5, 0, 12)
            };
            // Only the field changes here; the next grant or revoke reads it through Scope and
            // ScopeName.
            scope.Checked += delegate { onlyThisGame = true; };
            scope.Unchecked += delegate { onlyThisGame = false; };
            details.Children.Add(scope);
            var quick = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            // Each quick button adds 1, 6 or 12 calendar months in the chosen scope; the captions
            // also carry prices.
            foreach (var months in new[] { 1, 6, 12 })
            {
                var button = ButtonFor(months == 12 ? "1 жил · 50,000 ₮" : (months == 6 ? "6 сар · 27,000 ₮" : "1 сар · 5,000 ₮"), delegate
                {
                    // The empty prefix selects the game keys (active, expires_at); "library_"
                    // selects the library ones.
                    var key = onlyThisGame ? "" : "library_";
                    var current = Number(data, onlyThisGame ? "expires_at" : "library_expires");
                    // An active grant with no end date is already longer than any extension, so
                    // nothing is sent.
                    if (Flag(data, key + "active") && current == 0)
                    {
                        Message("Хугацаагүй эрх идэвхтэй байна.");
                        return;
                    }
                    // The extension starts from now, or from the current end if that lies in the
                    // future, so remaining time is kept rather than lost.
                    var baseline = DateTime.UtcNow;
                    if (current > 0 && Epoch.AddSeconds(current) > baseline)
                    {
                        baseline = Epoch.AddSeconds(current);
                    }
                    // Guards the later AddHours and AddMonths calls against passing DateTime's
                    // maximum year.
                    if (baseline.Year > 9997)
                    {
                        Message("Дуусах хугацааг шалгана уу.", true);
                        return;
                    }
                    // Months are added on the +8 hour clock and shifted back. For example, an end
                    // at 16:00 UTC on the 31st is 00:00 on the next day locally, so the month
                    // boundary follows the local calendar, not the UTC one.
                    var mongolian = baseline.AddHours(8);
                    var endsMongolia = mongolian.AddMonths(months).AddHours(-8);
                    SetAccess(id, (long)(endsMongolia - Epoch).TotalSeconds);
                }, true);
                button.Margin = new Thickness(0, 0, 9, 4);
                quick.Children.Add(button);
            }
            details.Children.Add(quick);
            var date = Input("Дуусах өдөр", 10);
            details.Children.Add(LabelText("Эсвэл дуусах өдрийг оруулна уу  ·  yyyy-MM-dd  ·  Улаанбаатар", 13, Muted, false));
            details.Children.Add(InputAndAction(date, ButtonFor("Хугацаа тогтоох", delegate
            {
                DateTime parsed;
                // Rejects unparseable text, year 9999 (AddDays(1) could overflow), and any day
                // before today's date on the +8 hour clock.
                if (!DateTime.TryParseExact(date.Text.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed) || parsed.Year >= 9999 || parsed.Date < DateTime.UtcNow.AddHours(8).Date)
                {
                    Message("Өнөөдөр эсвэл ирээдүйн өдөр оруулна уу.", true);
                    return;
                }
                // The grant runs to the end of the entered day: local midnight of the next day
                // minus eight hours, i.e. 16:00 UTC on the entered date.
                SetAccess(id, (long)(parsed.Date.AddDays(1).AddHours(-8) - Epoch).TotalSeconds);
            })));
            var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // A null end means an unlimited grant; SetAccess then sends no expires_at field.
            actions.Children.Add(ButtonFor("Хугацаагүй эрх өгөх", delegate { SetAccess(id, null); }));
            {
                var revoke = ButtonFor("Эрх цуцлах", delegate { RevokeAccess(id); });
                revoke.Margin = new Thickness(10, 0, 0, 0);
                actions.Children.Add(revoke);
                details.Children.Add(actions);
                this.account.Children.Add(Card(details));
            }
        }

        private void SetAccess(string id, long? end)
        {
            // Formats the requested end back on the +8 hour clock so the confirmation shows the
            // same local time the owner chose.
            var expiry = end.HasValue ? Epoch.AddSeconds(end.Value).AddHours(8).ToString("yyyy.MM.dd HH:mm") + " хүртэл" : "хугацаагүй";
            // The selected check blocks buttons from a card whose search box has since changed;
            // the library-scope question adds a note that per-game settings are updated too.
            if (busy || selected != id || !Confirm(id + " тоглогчид " + ScopeName + " орчуулгыг " + expiry + " ашиглах эрх өгөх үү?" + (onlyThisGame ? "" : "\n\nТоглоом тус бүрийн өмнөх тохиргоог шинэчилнэ.")))
            {
                return;
            }
            Perform("Эрх шинэчилж байна…", async delegate
            {
                // Scope sends "game" or "library", based on the checkbox at the moment of the
                // click.
                var body = new Dictionary<string, string> { { "id", id }, { "scope", Scope }, { "game", game.Id } };
                if (end.HasValue)
                {
                    body.Add("expires_at", end.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                await owner.client.PostAsync("/admin/grant", body, CancellationToken.None);
                // When the owner edits their own account, the window's own access state is
                // reloaded before the card.
                if (owner.profile != null && String.Equals(Field(owner.profile, "account_id"), id, StringComparison.OrdinalIgnoreCase))
                {
                    await owner.RefreshProfileAsync(true);
                }
                // Searches again instead of patching the card, so the redrawn card shows exactly
                // what the server stored.
                var refreshed = await owner.client.PostAsync("/admin/search", new { account_id = id, game = game.Id }, CancellationToken.None);
                ShowAccount(refreshed, id);
                Message("Орчуулга ашиглах эрх шинэчиллээ.");
            });
        }

        private void RevokeAccess(string id)
        {
            // Same guards as SetAccess: not busy, the card still current, and an explicit Yes.
            if (busy || selected != id || !Confirm(id + " тоглогчийн " + ScopeName + " орчуулга ашиглах эрхийг цуцлах уу?"))
            {
                return;
            }
            Perform("Эрх цуцалж байна…", async delegate
            {
                await owner.client.PostAsync("/admin/revoke", new Dictionary<string, string> { { "id", id }, { "scope", Scope }, { "game", game.Id } }, CancellationToken.None);
                if (owner.profile != null && String.Equals(Field(owner.profile, "account_id"), id, StringComparison.OrdinalIgnoreCase))
                {
                    await owner.RefreshProfileAsync(true);
                }
                var refreshed = await owner.client.PostAsync("/admin/search", new { account_id = id, game = game.Id }, CancellationToken.None);
                ShowAccount(refreshed, id);
                Message("Орчуулга ашиглах эрхийг цуцллаа.");
            });
        }

        private bool Confirm(string message)
        {
            // No is the default result, so pressing Enter in the dialog cancels.
            return MessageBox.Show(owner, message, "ZalroNor", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Checks the package before upload and returns its bytes. It rejects files over 25 MiB,
        /// empty archives, unsafe or duplicate entry names, a total declared size over 50 MiB, and
        /// archives whose entries are all empty.
        /// </summary>
        private static byte[] ReadPackage(string path)
        {
            // Checks the extension only; the content is checked by opening it as an archive below.
            if (!String.Equals(System.IO.Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("ZIP файл сонгоно уу.");
            }
            using (var source = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                // Files shorter than 22 bytes are rejected without parsing; the upper bound also
                // makes the later int cast of Length fit.
                if (source.Length < 22 || source.Length > PackageLimit)
                {
                    throw new InvalidDataException("ZIP файлын хэмжээ 25 МиБ-аас хэтрэхгүй байна.");
                }
                // leaveOpen is true so the stream can be rewound and read again after the archive
                // is disposed.
                using (var archive = new System.IO.Compression.ZipArchive(source, System.IO.Compression.ZipArchiveMode.Read, true))
                {
                    if (archive.Entries.Count == 0)
                    {
                        throw new InvalidDataException("ZIP багц хоосон байна.");
                    }
                    // Case-insensitive, so "A.txt" and "a.txt" count as duplicates.
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    long expanded = 0;
                    foreach (var entry in archive.Entries)
                    {
                        var name = entry.FullName;
                        // Rejects rooted names, any "..", colons, backslashes, control or format
                        // characters, and repeats.
                        if (String.IsNullOrEmpty(name) || name.StartsWith("/") || name.Contains("..") || name.Contains(":") || name.Contains("\\") || Regex.IsMatch(name, "[\\p{Cc}\\p{Cf}]") || !names.Add(name))
                        {
                            throw new InvalidDataException("Багцад буруу эсвэл давхардсан файлын нэр байна.");
                        }
                        // Compares against the remaining allowance instead of adding first, so a
                        // huge declared Length cannot overflow expanded.
                        if (entry.Length < 0 || entry.Length > ExpandedLimit - expanded)
                        {
                            throw new InvalidDataException("Задалсан багц 50 МиБ-аас хэтрэхгүй байна.");
                        }
                        expanded += entry.Length;
                    }
                    if (expanded == 0)
                    {
                        throw new InvalidDataException("Багцад хоосон бус файл оруулна уу.");
                    }
                }
                // Reading the central directory moved the position; the whole file is read again
                // from the start.
                source.Position = 0;
                var buffer = new byte[(int)source.Length];
                var offset = 0;
                // Read may return fewer bytes than asked, so it loops; a zero return before the
                // buffer is full means the file shrank and fails the upload.
                while (offset < buffer.Length)
                {
                    var read = source.Read(buffer, offset, buffer.Length - offset);
                    if (read == 0)
                    {
                        throw new System.IO.EndOfStreamException();
                    }
                    offset += read;
                }
                return buffer;
            }
        }

        private void StartUpload()
        {
            if (busy || !owner.IsOwner)
            {
                return;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Орчуулгын ZIP багц сонгох",
                Filter = "ZIP багц (*.zip)|*.zip",
                CheckFileExists = true,
                CheckPathExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }
            var file = dialog.FileName;
            // Only the file name is shown in the question; the checks run after confirmation,
            // inside Perform.
            if (!Confirm(game.Title + " тоглоомын шинэ орчуулгаар энэ багцыг байршуулах уу?\n\n" + System.IO.Path.GetFileName(file)))
            {
                return;
            }
            Perform("Багцыг шалгаж, байршуулж байна…", async delegate
            {
                // Runs before the first await, so the file is read and checked synchronously on
                // the calling thread.
                var bytes = ReadPackage(file);
                var result = await owner.client.PostFileAsync("/admin/package", game.Id, bytes, CancellationToken.None);
                // The reply must name the same game ID, otherwise the upload is reported as
                // mismatched.
                if (Field(result, "game_id") != game.Id)
                {
                    throw new InvalidDataException("Байршуулсан багцын тоглоом зөрж байна.");
                }
                // A background refresh redraws only the header, so this page stays as it is.
                await owner.RefreshProfileAsync(true);
                Message("Шинэ орчуулгын багц байршууллаа.");
            });
        }
    }
}
