// Stands in for the phone's screen and touch: starts the app as Android does (MainApplication, the launch intent,
// MainActivity), lays the top page out at the screen size, shows it as text and takes one input a line.
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Android.Content;
using Azure;
using Azure.Data.Tables;
using Caldarix.Core.Editor.Keyboards;
using Caldarix.Core.Rendering;
using Caldarix.Core.SkiaSharp;
using Caldarix.MathEditor.Entities;
using Caldarix.MathEditor;
using Caldarix.MathEditor.Effects;
using Caldarix.MAUI;
using Caldarix.MAUI.Controls;
using Caldarix.MAUI.ViewModels;
using Caldarix.Stubs;
using CommunityToolkit.Maui.Media;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;

namespace Caldarix.Device;

public sealed class Phone
{
	/// <summary>An alert, prompt or action sheet waiting for the user's answer.</summary>
	public sealed record Dialog(string Kind, string Title, string Message, string[] Buttons, Action<string> Answer);

	readonly List<Dialog> _dialogs = [];
	readonly StringBuilder _log = new();
	readonly HashSet<Dialog> _shown = [];
	MauiAppCompatActivity _activity;

	public string DataFolder { get; }
	public Window Window { get; private set; }
	public IReadOnlyList<Dialog> Dialogs { get { lock (_dialogs) return [.. _dialogs]; } }
	public Page TopPage => UiLoop.Run(() => Window.Page is NavigationPage nav ? nav.CurrentPage : Window.Page);
	public EditorPage Editor => UiLoop.Run(() => (EditorPage)((NavigationPage)Window.Page).RootPage);
	public EditorView EditorView => UiLoop.Run(() => (EditorView)Editor.Content);
	public MathKeyboard Keyboard => UiLoop.Run(() => Find<MathToolbar>(Editor).Single().ViewModel);
	public string LaTeX => UiLoop.Run(() => Keyboard.LaTeX);
	public SKCanvasView Canvas => UiLoop.Run(() => Find<SKCanvasView>(Editor).Single());

	Phone(string dataFolder) => DataFolder = dataFolder;

	/// <summary>Makes this machine the phone and starts the app from the launcher, or from a link when one is given.</summary>
	public static Phone Start(string dataFolder, string link = null)
	{
		// The settings file must be in place before SeedLibrary, which reads TablesUrl and
		// SasToken through Preferences from that file.
		StandInDevice.Install(dataFolder, Path.Combine(AppContext.BaseDirectory, "AppPackage"));
		var settings = Path.Combine(StandInDevice.DataFolder, "settings.json");
		if (!File.Exists(settings))
			File.Copy(Path.Combine(AppContext.BaseDirectory, "settings.json"), settings);
		try
		{
			SeedLibrary();
		}
		catch (RequestFailedException e)
		{
			// A table server that does not answer only costs the seeding; the app still starts.
			Console.Error.WriteLine("The table server does not answer (start the app with ./run.sh start): " + e.Message.Split('\n')[0]);
		}
		var phone = new Phone(StandInDevice.DataFolder);
		UiLoop.UnhandledException += e => phone._log.AppendLine("error: " + e.Message);
		phone.Launch(link is null ? new Intent(Intent.ActionMain) : new Intent(Intent.ActionView, Android.Net.Uri.Parse(link)));
		phone.Settle(400);
		return phone;
	}

	// The public library's formulas (library.json) go into the table server's "PublicLibrary" table when it has none.
	static void SeedLibrary()
	{
		var table = new TableClient(new Uri(Preferences.Default.Get("TablesUrl", "") + "/PublicLibrary"), new AzureSasCredential(Preferences.Default.Get("SasToken", "")));
		table.CreateIfNotExists();
		// Seeding runs only on an empty table, and one row is enough to show it is not empty.
		if (table.Query<LibraryEntity>(maxPerPage: 1).Any())
			return;
		var rows = JsonSerializer.Deserialize<LibraryEntity[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "library.json")));
		foreach (var row in rows)
		{
			row.PartitionKey = "public";
			row.RowKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(row.Latex)));
			row.Image = Render(row.Latex);
			table.AddEntity(row);
		}
	}

	// The formula typeset by the app's own editor library, as a PNG.
	static byte[] Render(string latex)
	{
		var keyboard = new MathKeyboard(48f) { IsMaxSymbolsRestricted = false, LatexInsertText = latex };
		keyboard.KeyPress(MathKeyboardInput.Latex, InsertKeyGestures.Default, false);
		var size = keyboard.Measure;
		// The 60 extra pixels are the 30-pixel margin on each side that the Thickness(30) below
		// leaves around the formula.
		using var surface = SKSurface.Create(new SKImageInfo((int)size.Width + 60, (int)size.Height + 60));
		surface.Canvas.Clear(SKColors.White);
		new MathPainter(48f, AntiAlias.Text) { TextColor = SKColors.Black }.DrawDisplay(keyboard.Display, surface.Canvas, Core.Rendering.Enumerations.TextAlignment.BottomLeft, new Core.Rendering.Structures.Thickness(30));
		using var png = surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100);
		return png.ToArray();
	}

	// The OS delivers the intent; a new activity gets this screen (a window handler whose services show dialogs here).
	void Launch(Intent intent) => UiLoop.Run(() =>
	{
		var activity = (MauiAppCompatActivity)StandInDevice.Launch(typeof(MainApplication), intent);
		// A launch that brings back the running activity keeps the current window and its handlers
		// rather than replacing them.
		if (activity == _activity)
			return;
		_activity = activity;
		Window = (Window)activity.MauiWindow;
		var context = new MauiContext(new ScreenServices(activity.MauiContext.Services, this));
		Window.Handler = new ScreenHandler(context);
		Window.Page.Handler = new ScreenHandler(context);
		LayOut();
	});

	/// <summary>Lets the app's pending work run: ms of time pass, then the UI loop drains; the page is laid out again.</summary>
	public void Settle(int ms = 50)
	{
		UiLoop.Idle(TimeSpan.FromMilliseconds(ms));
		UiLoop.Run(LayOut);
		UiLoop.Idle();
	}

	// No platform views measure here: the screen lays each view out as its platform view would, from the page down.
	void LayOut()
	{
		var display = StandInDevice.Display;
		// Pixels are divided by density to give device-independent units; for example, 1080 by
		// 2400 pixels at density 2.75 becomes about 392.7 by 872.7.
		var screen = new Rect(0, 0, display.Width / display.Density, display.Height / display.Density);
		if (Window?.Page is not Page page)
			return;
		// The pages on screen have platform views: their alerts and prompts show at once.
		foreach (var shown in page.Navigation.NavigationStack.Append(page))
			shown.IsPlatformEnabled = true;
		Place(page, screen);
		if (TopPageOnLoop() is IView top && top != page)
			Place(top, screen);
	}

	static readonly HashSet<ScrollView> Scrollers = [];

	static void Place(IView view, Rect frame)
	{
		// A scroll view's platform view scrolls as asked, within its content, and reports when it is done.
		if (view is ScrollView scroller && Scrollers.Add(scroller))
			scroller.ScrollToRequested += (sender, e) => UiLoop.Post(() =>
			{
				// The scroll is instant and clamped to the content; content 1000 high in a view
				// 400 high can scroll to 600 at most, so a request for 900 ends at 600.
				scroller.SetScrolledPosition(Math.Clamp(e.ScrollX, 0, Math.Max(0, scroller.ContentSize.Width - scroller.Width)),
					Math.Clamp(e.ScrollY, 0, Math.Max(0, scroller.ContentSize.Height - scroller.Height)));
				scroller.SendScrollFinished();
			});
		view.Measure(frame.Width, frame.Height);
		view.Arrange(frame);
		if (view is ICrossPlatformLayout layout)
		{
			layout.CrossPlatformMeasure(frame.Width, frame.Height);
			layout.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
		}
		foreach (var child in ((IVisualTreeElement)view).GetVisualChildren().OfType<IView>())
			Place(child, child.Frame);
	}

	Page TopPageOnLoop() => Window.Page is NavigationPage nav ? nav.CurrentPage : Window.Page;

	internal Task<string> Show(string kind, string title, string message, params string[] buttons)
	{
		var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
		Dialog dialog = null;
		// Null buttons, such as an alert without a cancel button, are dropped, and the caller's
		// task stays pending until Answer is called.
		dialog = new(kind, title, message, buttons.Where(b => b is not null).ToArray(), text =>
		{
			lock (_dialogs) _dialogs.Remove(dialog);
			answer.TrySetResult(text);
		});
		lock (_dialogs) _dialogs.Add(dialog);
		return answer.Task;
	}

	/// <summary>Visible elements of a type under root, in visual order.</summary>
	public static IEnumerable<T> Find<T>(Element root) where T : Element
	{
		foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
		{
			if (child is VisualElement { IsVisible: false })
				continue;
			if (child is T match)
				yield return match;
			foreach (var inner in Find<T>(child))
				yield return inner;
		}
	}

	static string Name(Element e) => e.StyleId ?? e.AutomationId;

	static string Label(Button b) => string.IsNullOrEmpty(b.Text) ? b.CommandParameter?.ToString() : b.Text;

	Button FindButton(string text) =>
		Find<Button>(TopPageOnLoop()).LastOrDefault(b => Label(b) == text || b.CommandParameter?.ToString() == text)
		?? throw new InvalidOperationException($"no button '{text}' on the screen");

	InputView FindInput(string name) =>
		Find<InputView>(TopPageOnLoop()).FirstOrDefault(e => Name(e) == name)
		?? throw new InvalidOperationException($"no entry '{name}' on the screen");

	/// <summary>Carries out one input line; returns false for quit.</summary>
	public bool Do(string line)
	{
		var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			return true;
		var rest = words.Length > 1 ? words[1] : "";
		switch (words[0].ToLowerInvariant())
		{
			case "quit":
				return false;
			case "type":
				UiLoop.Run(() => { EditorView.Entry.Text = rest; });
				break;
			case "key":
				UiLoop.Run(() =>
				{
					var editor = EditorView.Entry;
					switch (rest.ToLowerInvariant())
					{
						case "backspace": editor.OnBackspacePressed(); break;
						case "left": editor.OnShiftLeftPressed(); break;
						case "right": editor.OnShiftRightPressed(); break;
						case "enter": editor.OnEnterPressed(); break;
						default: throw new InvalidOperationException("keys: backspace, left, right, enter");
					}
				});
				break;
			case "tap":
				UiLoop.Run(() =>
				{
					var item = TopPageOnLoop().ToolbarItems.FirstOrDefault(t => t.Text == rest);
					if (item is not null)
					{
						if (!item.IsEnabled)
							throw new InvalidOperationException($"'{rest}' is disabled");
						((IMenuItemController)item).Activate();
					}
					else
						((IButtonController)FindButton(rest)).SendClicked();
				});
				break;
			case "hold":
				var held = UiLoop.Run(() => FindButton(rest));
				UiLoop.Run(() => ((IButtonController)held).SendPressed());
				// Unlike a real press, which takes real time, 650 ms pass here on the UI loop
				// between press and release, and the click follows the release.
				Settle(650);
				UiLoop.Run(() => { ((IButtonController)held).SendReleased(); ((IButtonController)held).SendClicked(); });
				break;
			case "row":
				UiLoop.Run(() => ChooseRow(int.Parse(rest), insert: false));
				break;
			case "insert":
				UiLoop.Run(() => ChooseRow(int.Parse(rest), insert: true));
				break;
			case "enter":
				var parts = rest.Split(' ', 2);
				UiLoop.Run(() =>
				{
					var input = FindInput(parts[0]);
					// One input has the focus at a time.
					foreach (var other in Find<InputView>(TopPageOnLoop()).Where(e => e.IsFocused))
						((IView)other).IsFocused = false;
					((IView)input).IsFocused = true;
					input.Text = parts.Length > 1 ? parts[1] : "";
					((IView)input).IsFocused = false;
				});
				break;
			case "down" or "move" or "up":
				// X and Y are screen units on the canvas; the optional ID is cut to a whole
				// number, and without one the touch uses ID 0.
				var p = rest.Split(' ').Select(double.Parse).ToArray();
				Touch(words[0] == "down" ? TouchActionType.Pressed : words[0] == "move" ? TouchActionType.Moved : TouchActionType.Released,
					new Point(p[0], p[1]), p.Length > 2 ? (long)p[2] : 0);
				break;
			case "pinch":
				UiLoop.Run(() => Pinch(double.Parse(rest)));
				break;
			case "canvastap":
				UiLoop.Run(() =>
				{
					var canvas = Canvas;
					var tap = canvas.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault()
						?? throw new InvalidOperationException("the canvas takes no tap gesture now");
					typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)
						.Invoke(tap, [canvas, null]);
				});
				break;
			case "color":
				UiLoop.Run(() => ((IButtonController)Find<Button>(Find<ColorPicker>(Editor).Single())
					.First(b => b.Text == rest || b.BackgroundColor?.ToArgbHex() == Microsoft.Maui.Graphics.Color.Parse(rest).ToArgbHex())).SendClicked());
				break;
			case "answer":
				var dialog = Dialogs.LastOrDefault() ?? throw new InvalidOperationException("no dialog is open");
				// An alert answers "yes" only when the chosen text is its first button and it has
				// a second one; any other text gives "no", and "cancel" gives null for prompts and
				// sheets.
				UiLoop.Run(() => dialog.Answer(dialog.Kind == "alert" ? (rest == dialog.Buttons[0] && dialog.Buttons.Length > 1 ? "yes" : "no") : rest == "cancel" ? null : rest));
				break;
			case "say":
				if (!SpeechToText.Hear(rest))
					throw new InvalidOperationException("the microphone is not listening");
				break;
			case "link":
				Launch(new Intent(Intent.ActionView, Android.Net.Uri.Parse(rest)));
				break;
			case "home":
				Launch(new Intent(Intent.ActionMain));
				break;
			case "back":
				UiLoop.Run(() => { if (!TopPageOnLoop().SendBackButtonPressed()) ((NavigationPage)Window.Page).PopAsync(); });
				break;
			case "sleep":
				UiLoop.Run(() => _activity.PerformStop());
				break;
			case "resume":
				UiLoop.Run(() => _activity.PerformRestart());
				break;
			case "wait":
				// Wait settles for the given time itself, so it skips the default Settle below.
				Settle(int.Parse(rest));
				return true;
			default:
				throw new InvalidOperationException($"unknown input '{words[0]}'");
		}
		Settle();
		return true;
	}

	// A list row: the menu's ListView selects it; a CollectionView row's template is made for the item and its Insert pressed.
	void ChooseRow(int index, bool insert)
	{
		var page = TopPageOnLoop();
		if (!insert && Find<ListView>(page).FirstOrDefault() is { } list)
		{
			// Row numbers start at 1, so "row 1" selects the first item.
			list.SelectedItem = list.ItemsSource.Cast<object>().ElementAt(index - 1);
			return;
		}
		var view = Find<CollectionView>(page).First();
		// The row is made fresh from the template for that item, not taken from rendered rows as a
		// real screen would have them.
		var row = (View)view.ItemTemplate.CreateContent();
		row.BindingContext = view.ItemsSource.Cast<object>().ElementAt(index - 1);
		row.Parent = view;
		((IButtonController)Find<Button>(row).First(b => b.Text == "Insert")).SendClicked();
	}

	void Touch(TouchActionType type, Point at, long id) => UiLoop.Run(() =>
	{
		var canvas = Canvas;
		var effect = canvas.Effects.OfType<TouchEffect>().FirstOrDefault()
			?? throw new InvalidOperationException("the canvas takes no touch now (pinch mode: canvastap restores it)");
		effect.OnTouchAction(canvas, new TouchActionEventArgs(id, type, at, type != TouchActionType.Released));
	});

	// Two fingers go down together, then spread (scale > 1) or close.
	void Pinch(double scale)
	{
		var canvas = Canvas;
		// Fingers go down only while the canvas has no pinch recognizer; the pinch then starts,
		// scales and ends at once at the centre, with no steps in between.
		foreach (var (finger, at) in new[] { (1, new Point(20, 20)), (2, new Point(80, 80)) })
			if (!canvas.GestureRecognizers.OfType<PinchGestureRecognizer>().Any())
				Touch(TouchActionType.Pressed, at, finger);
		var pinch = (IPinchGestureController)canvas.GestureRecognizers.OfType<PinchGestureRecognizer>().First();
		var origin = new Point(0.5, 0.5);
		pinch.SendPinchStarted(canvas, origin);
		pinch.SendPinch(canvas, scale, origin);
		pinch.SendPinchEnded(canvas);
	}

	/// <summary>The screen as text; the canvas is written to canvas.png in the data folder.</summary>
	public string Screen()
	{
		var png = Path.Combine(DataFolder, "canvas.png");
		var painted = Canvas.SaveLastFrame(png);
		return UiLoop.Run(() =>
		{
			var s = new StringBuilder();
			var page = TopPageOnLoop();
			s.AppendLine($"=== {page.Title} ===");
			if (page.ToolbarItems.Count > 0)
				s.AppendLine("toolbar: " + string.Join(" ", page.ToolbarItems.Select(t => $"[{t.Text}{(t.IsEnabled ? "" : " (disabled)")}]")));
			if (page is EditorPage)
			{
				s.AppendLine("formula: " + LaTeX + (painted ? $"   (canvas: {png})" : ""));
				foreach (var group in Find<Layout>(page).Where(l => l.Children.OfType<Button>().Any(b => b.IsVisible)))
					s.AppendLine("buttons: " + string.Join(" ", group.Children.OfType<Button>().Where(b => b.IsVisible).Select(b => $"[{Label(b)}]")));
				s.AppendLine("entries: " + string.Join(" ", Find<InputView>(page).Where(e => Name(e) is not null).Select(e => $"{Name(e)}=\"{e.Text}\"")));
			}
			foreach (var list in Find<ListView>(page))
				s.Append(Rows(list.ItemsSource, o => o.GetType().GetProperty("Text")?.GetValue(o)?.ToString()));
			foreach (var list in Find<CollectionView>(page))
				s.Append(Rows(list.ItemsSource, o => $"{o.GetType().GetProperty("Title")?.GetValue(o)}: {o.GetType().GetProperty("Latex")?.GetValue(o)} [Insert]"));
			if (page is Caldarix.MathEditor.Views.WolframAlphaPage web)
				s.AppendLine("url: " + web.Url);
			foreach (var d in Dialogs)
			{
				// A dialog's whole message shows once; after that its first line.
				var message = _shown.Add(d) ? d.Message?.Trim() : d.Message?.Trim().Split('\n')[0] + " ...";
				s.AppendLine($"{d.Kind}: {d.Title}{(string.IsNullOrEmpty(message) ? "" : " - " + message)} " + string.Join(" ", d.Buttons.Select(b => $"<{b}>")));
			}
			var clip = StandInDevice.Clipboard.PrimaryClip;
			if (clip is not null)
				s.AppendLine("clipboard: " + clip);
			foreach (var intent in StandInDevice.StartedActivities)
				s.AppendLine("started: " + intent + (intent.Extras?.Get(Intent.ExtraIntent) is Intent inner
					? $" -> {inner} {inner.Type} {inner.Extras?.Get(Intent.ExtraStream)}" : ""));
			foreach (var file in StandInDevice.GalleryFiles)
				s.AppendLine("gallery: " + file);
			foreach (var (name, parameters) in StandInDevice.AnalyticsEvents)
				s.AppendLine($"analytics: {name} {parameters}");
			if (StandInDevice.InBackground)
				s.AppendLine("(the app is in the background)");
			// The log is cleared after it is printed, so each error shows on one screen only.
			lock (_log)
			{
				s.Append(_log);
				_log.Clear();
			}
			return s.ToString();
		});
	}

	static string Rows(System.Collections.IEnumerable items, Func<object, string> text)
	{
		var s = new StringBuilder();
		var n = 0;
		foreach (var item in items ?? Array.Empty<object>())
			s.AppendLine($"  {++n}. {text(item)}");
		return s.ToString();
	}
}
