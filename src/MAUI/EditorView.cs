/*
 * Hosts a touch-driven math editor: a Skia canvas inside a two-way scroll view, a hidden text
 * editor that captures keystrokes, a toolbar, a colour picker and a row of AI suggestion buttons,
 * all stacked in one grid. Keystrokes, toolbar commands and touches are turned into calls on the
 * MathKeyboard view model. The view model raises RedrawRequested, which invalidates the canvas,
 * and the PaintSurface handler then draws the display, caret or selection and resizes the canvas
 * to fit the formula. Touches on the canvas place the caret, start a long-press selection after
 * 600 ms, drag selection handles, or switch into pinch-to-resize mode when two quick presses come
 * from different fingers. Image export hooks a single extra paint pass and captures the rendered
 * surface, while typed or spoken AI text is debounced and scored by an ML.NET model loaded at
 * startup.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Platform;
using CommunityToolkit.Maui.Media;
using Caldarix.Core.Editor;
using Caldarix.Core.Editor.Keyboards;
using Caldarix.Core.SkiaSharp;
using Caldarix.Core.Structures;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Utils;
using Microsoft.ML;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Caldarix.MAUI.ViewModels;
using Color = Microsoft.Maui.Graphics.Color;
using Point = Microsoft.Maui.Graphics.Point;
using PointF = System.Drawing.PointF;
using System.Web;
using System.Text.Json;
using Micro = Microsoft.Maui;
using AntiAlias = Caldarix.Core.SkiaSharp.AntiAlias;
using Caldarix.Core.Rendering;
using Caldarix.Core.Rendering.Enumerations;
using Caldarix.MAUI.Enums;
using Caldarix.MAUI.Controls;
using Microsoft.Maui.Platform;
using System.Diagnostics.CodeAnalysis;
using Caldarix.MathEditor;
using Caldarix.Core.Editor.ML.Wrapper;
using Caldarix.Core.Serialization.DTOs;
using Caldarix.MathEditor.Effects;
using Microsoft.ML.Data;
using Caldarix.Core.Rendering.Font;

namespace Caldarix.MAUI;

/// <summary>
/// The constructor builds and wires every child view, so the event handlers below reach each other
/// through the shared fields rather than through direct calls.
/// </summary>
public class EditorView : ContentView
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ISpeechToText _speechToText;
    private readonly ILibraryService _libraryService;
    private readonly IDeviceInfoService _deviceInfoService;
    private readonly IFirebaseAnalyticsService _firebaseAnalyticsService;
    private Func<string, string, string, string, Task<bool>> _displayMyAlert;
    private Func<string, string, string, string, Task<string>> _displayMyPrompt;
    private Func<string, string, string[], Task<string>> _displayMyActionSheet;
    private Func<string, string, string, string, string, int, Keyboard, string, Task<string>> _displayMyPromptWithMessage;
    private static int _adCounter;
    private CustomGrid _mainViews;
    private CustomEditor _entry;
    private int _surfaceWidth;
    private System.Threading.Timer _timer;
    private readonly SKCanvasView _skCanvasView;
    private WeakReference<Page> _page;
    /// <summary>
    /// Ratio of view width to surface pixel width, set on every paint. Touch points are divided by
    /// it to get canvas pixels, and caret positions are multiplied by it to get scroll units.
    /// </summary>
    private double _scale = 1.0;

    private ISubscriptionService _subscriptionServcie;

    /// <summary>
    /// Static, so it is shared by every instance. While true, the next paint clears the surface to
    /// transparent instead of the chosen background colour.
    /// </summary>
    private static bool _isExportingPng;
    

    private const string AiInfoString = @"Welcome to the basic AI demonstration! You can use voice commands or type 
        texts such as 'Insert square root', 'Insert fraction', or 'Power of', among others. While it is not yet fully operational, our primary focus is on enhancing AI features. Once fully functional, you will be able to input complex mathematical expressions more quickly than with traditional desktop applications. The next phase of AI integration will include recognizing drawn symbols as commands and scanning entire formulas using the camera.
        ";
        

    public event Action<byte[], ImageType, ActionType> SnapshotCaptured;
    public event Action<string> WolframAlphaRequested;
    public event Action<string> LatexCopyRequested;

    public CustomEditor Entry => _entry;

    private Caldarix.MathEditor.Effects.TouchEffect _touchEffect;
    private PinchGestureRecognizer _pinchGesture;
    private TapGestureRecognizer _tapGestureRecognizer;
    private SKCanvas _c;
    private CustomScrollView _scv;
    /// <summary>
    /// Cancelled and replaced on each AI text change so that only the latest input reaches Predict.
    /// </summary>
    private CancellationTokenSource _aiCts = new CancellationTokenSource();

    private Grid _stk;

    private MathKeyboard _viewModel;
    
    private MathToolbar _mathToolbar;
    private ColorPicker _colorPicker;
    /// <summary>
    /// Location, time and touch id of the most recent press; used to detect a quick second press
    /// from another finger and to measure how far a finger has moved.
    /// </summary>
    private (Point, DateTime, long) pressed = (new Point(), default(DateTime), 0);
    /// <summary>
    /// Cancels the pending long-press timer; it is replaced each time a single finger goes down.
    /// </summary>
    private CancellationTokenSource _tokenSource = new();
    /// <summary>
    /// Ids of fingers pressed since the last release. A count above one cancels the long press
    /// instead of starting one.
    /// </summary>
    private HashSet<long> presses = new();

    private StackLayout _aiButtonsSuggestions;



    /// <summary>
    /// Shows the fixed AI description through the alert delegate, which SetAlertDelegates must have
    /// supplied beforehand.
    /// </summary>
    private async void AiInfoButtonEventHandler()
    {
        await _displayMyAlert("AI Demo (alpha version)", AiInfoString, null, "Got it!");
    }

    /// <summary>
    /// Debounce: each call cancels the previous 300 ms wait before starting a new one. If "s", "sq"
    /// and "sqr" arrive within 300 ms of each other, only "sqr" is predicted.
    /// </summary>
    private void AiInsertionEventHandler(string aiString)
    {
        _aiCts.Cancel();
        _aiCts = new CancellationTokenSource();
        AutocompleteTimeoutCheck(aiString, _aiCts.Token);
    }

    /// <summary>
    /// Task.Delay throws when the token is cancelled, and the catch returns, so Predict runs only
    /// when no newer input arrived during the wait.
    /// </summary>
    private async void AutocompleteTimeoutCheck(string aiString, CancellationToken token)
    {
        try
        {
            // Wait for 300 milliseconds
            await Task.Delay(300, token);
        }
        catch (Exception ex)
        {
            return;
        }

        // This code will run after the delay has passed
        Predict(aiString);

    }







    /// <summary>
    /// Built once by LoadPredictionEngine and used by Predict to score typed or spoken commands.
    /// </summary>
    private PredictionEngine<CommandInput, CommandPrediction> _predictionEngine;


    /// <summary>
    /// Started from the constructor without being awaited, so the view finishes building while the
    /// model and data load in the background.
    /// </summary>
    private async void LoadPredictionEngine()
    {
        try
        {
            using (var modelStream = await FileSystem.OpenAppPackageFileAsync("model.zip"))
            {
                string dataName = "data.csv";
                using (var dataStream = await FileSystem.OpenAppPackageFileAsync(dataName))
                {
                    // The packaged CSV is written into the app data directory because
                    // LoadFromTextFile reads from a file path, not from a stream.
                    var memoryStream = new MemoryStream();
                    dataStream.CopyTo(memoryStream);
                    var file = Path.Combine(FileSystem.AppDataDirectory, dataName);
                    File.WriteAllBytes(file, memoryStream.ToArray());

                    var mlContext = new MLContext();
                    // data
                    var data = mlContext.Data.LoadFromTextFile<CommandInput>(file,
                        hasHeader: true,
                        separatorChar: ',');
                    // The distinct MachineCommand values become the lookup table that
                    // GetTop3Variants indexes by score position, so their order is treated as
                    // matching the model's score vector.
                    _machineCommands = data.GetColumn<string>("MachineCommand").Distinct().ToArray();

                    // model
                    var model = mlContext.Model.Load(modelStream, out var predictionPipelineSchema);

                    // ignoreMissingColumns lets the engine be built even when the loaded schema
                    // lacks columns declared on CommandPrediction. _predictionEngine stays null
                    // until this line runs, so Predict ignores input that arrives earlier, or after
                    // a failed load.
                    _predictionEngine = mlContext.Model.CreatePredictionEngine<CommandInput, CommandPrediction>(model,
                        ignoreMissingColumns: true);
                }
            }

        }
        catch (Exception e)
        {
            await _displayMyAlert("Error loading prediction engine", e.ToString(), null, "ok");
        }
    }

    /// <summary>
    /// Candidate command names, indexed in the same order as CommandPrediction.Score.
    /// </summary>
    private string[] _machineCommands;


    /// <summary>
    /// Starts or stops speech recognition depending on which state the toolbar's sound button
    /// reports; any failure is shown as an alert.
    /// </summary>
    private async void SoundClickedEventHandler(bool isStart)
    {
        try
        {
            if (isStart)
            {
                await StartListening(CancellationToken.None);
            }
            else
            {
                await StopListening(CancellationToken.None);

            }

        }
        catch (Exception ex)
        {
            await _displayMyAlert("error speach", ex.ToString(), null, "ok");
        }
    }

    private async void SymbolsCountRestrictedEventHandler()
    {
        await _displayMyAlert("Free limit exceeded", "Maximum 20 symbols allowed for free evaluation. Subscribe to pro for unlimited usage", null, "Close");
    }

    private async void TestKeyboard()
    {
        
    }

    /// <summary>
    /// Set to false and never read within this class.
    /// </summary>
    bool isFirstTouch = false;

    /// <summary>
    /// fontSize sets the painter's text size. Services are resolved from serviceProvider, and
    /// ISubscriptionService comes from DependencyService instead.
    /// </summary>
    public EditorView(MathKeyboard viewModel, SKCanvasView view, MathToolbar mathToolbar, ColorPicker colorPicker, float fontSize, 
        IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _speechToText = _serviceProvider.GetService<ISpeechToText>();
        _libraryService = _serviceProvider.GetService<ILibraryService>();
        _deviceInfoService = _serviceProvider.GetService<IDeviceInfoService>();
        _firebaseAnalyticsService = _serviceProvider.GetService<IFirebaseAnalyticsService>();
        _deviceInfoService.GetDeviceID();
        _subscriptionServcie = DependencyService.Get<ISubscriptionService>();
        
        
        _skCanvasView = view;
        _viewModel = viewModel;
        
        // start of change event
        _viewModel.MathList.SymbolsCountRestrictionEvent += SymbolsCountRestrictedEventHandler;
        // The same handler is attached to both the math list and the view model, so a limit
        // reported by either one shows the subscription alert.
        _viewModel.SymbolsCountRestrictionEvent += SymbolsCountRestrictedEventHandler;
        

        _mathToolbar = mathToolbar;
        _mathToolbar.SoundClickedEvent += SoundClickedEventHandler;
        _mathToolbar.AiInsertionEvent += AiInsertionEventHandler;
        _mathToolbar.AiInfoButtonClicked += AiInfoButtonEventHandler;

        _colorPicker = colorPicker;
        
        
        // Horizontal strip at the bottom of grid row 0, overlaying the canvas, that holds the
        // clear button and up to three suggested command buttons.
        _aiButtonsSuggestions = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            VerticalOptions = LayoutOptions.End,
            Spacing = 4,
            HeightRequest = 60,
        };



        var mathPainter = new MathPainter(fontSize, AntiAlias.Text);
        mathPainter.TextColor = SKColors.Black;

        // Black at alpha 153 of 255, which is about 60 % opacity, used for the selection rectangle
        // and drag handles.
        var selectionColor = new SKColor(0, 0, 0, 153);

        // Invisible and one unit tall: it exists only to receive focus and soft-keyboard input,
        // which its handlers forward to the view model.
        _entry = new CustomEditor
        {
            AutomationId = "CustomEntry",
            Placeholder = "Enter keystrokes...",
            Opacity = 0,
            HeightRequest = 1,
            Keyboard = Microsoft.Maui.Keyboard.Plain,
        };

        // check if entry text changed and send to viewmodel keyboard

        var boxViewPopup = new Grid();

        // Each character typed into the hidden editor is cast to MathKeyboardInput and sent as a
        // key press. Typing ends any selection or handle drag and gives scrolling back to the
        // scroll view.
        _entry.TextChanged += async (object sender, TextChangedEventArgs e) =>
        {
            try
            {
                // Clearing the text raises TextChanged again with an empty NewTextValue, so the
                // loop does nothing on that second pass and the editor never builds up text.
                _entry.Text = "";
                foreach (char c in e.NewTextValue)
                {
                    _viewModel.KeyPress((MathKeyboardInput)c, InsertKeyGestures.Default, false);

                }

                _viewModel.SelectionMode = false;
                _viewModel.IsDraggingLeftDrop = false;
                _viewModel.IsDraggingRightDrop = false;
                if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
                {
                    // Scrolling is restored with IsScrollEnabled on iOS and with InputTransparent
                    // on the other platforms, matching how the touch code turns it off.
                    _scv.IsScrollEnabled = true;
                }
                else
                {
                    _scv.InputTransparent = false;
                }


            }
            catch (Exception exception)
            {
                await _displayMyAlert("Error", exception.Message, null, "Close");
            }


        };

        // Enter, digit, backspace and arrow events from the editor become the matching math
        // keyboard commands, all sent with default gestures.
        _entry.OnEnter += () =>
        {
            _viewModel.KeyPress(MathKeyboardInput.MathKeyboardReturn, InsertKeyGestures.Default, false);
        };

        _entry.Completed += (object? sender, EventArgs e) =>
        {
        };

        //init viewmodel context and subscription to its events

        _entry.NumPressed += (c) =>
        {
            _viewModel.KeyPress((MathKeyboardInput)c, InsertKeyGestures.Default, false);
        };

        _entry.OnBackspace += () =>
        {
            _viewModel.KeyPress(MathKeyboardInput.MathKeyboardBackspaceCommand, InsertKeyGestures.Default, false);
        };

        _entry.OnShiftLeft += () =>
        {
            _viewModel.KeyPress(MathKeyboardInput.MathKeyboardCursorLeftCommand, InsertKeyGestures.Default, false);
        };

        _entry.OnShiftRight += () =>
        {
            _viewModel.KeyPress(MathKeyboardInput.MathKeyboardCursorRightCommand, InsertKeyGestures.Default, false);
        };

        // Converts the main display width from pixels to device-independent units, for example
        // 1080 / 3 = 360.
        var displayWidth = DeviceDisplay.Current.MainDisplayInfo.Width / DeviceDisplay.Current.MainDisplayInfo.Density;



        _scv = new CustomScrollView();


        // on Android size the canvas to the display width

        if (DeviceInfo.Current.Platform == DevicePlatform.Android)
        {
            _skCanvasView.WidthRequest = displayWidth;
        }

        _scv.Orientation = ScrollOrientation.Both;
        _scv.Content = _skCanvasView;

        // Set while an animated scroll is running, so caret moves that arrive meanwhile are
        // dropped instead of starting overlapping scrolls.
        bool isScrolling = false;

        // Keeps the caret in view by scrolling whenever it comes within 30 units of the left or
        // right edge or 10 units of the top or bottom. Example: with _scale 0.5, p.X 800 and a
        // view 360 wide at ScrollX 0, the caret sits at 400 > 330, so the view scrolls to 400 -
        // 360 + 50 = 90 and the caret ends up 50 units from the right edge.
        _viewModel.CursorMoved += async (p) =>
        {

            if (isScrolling)
            {
                return;
            }
            else
            {
                isScrolling = true;
            }


            if (((p.X * _scale) - _scv.ScrollX) > _scv.Width - 30)
            {
                await _scv.ScrollToAsync((p.X * _scale) - _scv.Width + 50, _scv.ScrollY, true);

            }



            // Left and top adjustments apply only when the view is already scrolled, so the view
            // never scrolls to a negative offset from the origin.
            if ((_scv.ScrollX > 0) && (((p.X * _scale) - _scv.ScrollX) < 30))
            {

                await _scv.ScrollToAsync((p.X * _scale) - 50, _scv.ScrollY, true);
            }

            if ((p.Y * _scale) - _scv.ScrollY > _scv.Height - 10)
            {
                await _scv.ScrollToAsync(_scv.ScrollX, (p.Y * _scale) - _scv.Height + 30, true);
            }
            if (_scv.ScrollY > 0 && ((p.Y * _scale) - _scv.ScrollY) < 10)
            {
                await _scv.ScrollToAsync(_scv.ScrollX, (p.Y * _scale) - 30, true);
            }

            isScrolling = false;
        };



        // Hides the picker and applies the colour to either the formula foreground or the canvas
        // background.
        _colorPicker.SelectedColor += (color) =>
        {
            _colorPicker.IsVisible = false;

            switch (_colorPicker.Target)
            {
                case ColorPickerTarget.Foreground:
                    _viewModel.ForegroundColor = color;
                    break;

                case ColorPickerTarget.Background:
                    _viewModel.BackgroundColor = color;
                    // The paint handler clears with BackgroundColorSelected, so the colour is
                    // converted to an SKColor through its hex form; a hex string that fails to
                    // parse gives SKColors.Empty.
                    _colorPicker.BackgroundColorSelected = SKColor.TryParse(color.ToHex(), out var colorSelected) ? colorSelected : SKColors.Empty;
                    // An explicit redraw is requested so that the new background is painted
                    // straight away.
                    _viewModel.RaiseRedrawRequested();
                    break;
            }
        };


        // pinch gesture recognizer

        _pinchGesture = new PinchGestureRecognizer();
        _pinchGesture.PinchUpdated += OnPinchUpdated;

        // show colorpicker
        _mathToolbar.ShowColorPickerClicked += (target) =>
        {
            _colorPicker.Target = target;
            _colorPicker.IsVisible = true;
        };

        _colorPicker.IsVisible = false;

        _mainViews = new CustomGrid();


        _mainViews.Children.Add(_scv);
        _mainViews.Children.Add(_entry);
        _mainViews.Children.Add(_mathToolbar);

        _mainViews.Children.Add(_colorPicker);

        _mainViews.Children.Add(_aiButtonsSuggestions);



        _mainViews.HorizontalOptions = LayoutOptions.Fill;
        _mainViews.VerticalOptions = LayoutOptions.Fill;

        // Row 0 takes the remaining space for the scroll view, row 1 auto-sizes the hidden editor
        // and row 2 gives the toolbar 110 units. The colour picker and suggestion strip have no
        // row set, so they sit in row 0 over the canvas.
        Microsoft.Maui.Controls.Grid.SetRow(_scv, 0);
        Microsoft.Maui.Controls.Grid.SetRow(_entry, 1);
        Microsoft.Maui.Controls.Grid.SetRow(_mathToolbar, 2);

        _mainViews.RowDefinitions.Add(new RowDefinition());
        _mainViews.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _mainViews.RowDefinitions.Add(new RowDefinition { Height = 110 });

        // The touch effect, with Capture on, delivers raw press, move and release events to
        // TouchEffect_TouchAction. The pinch and tap recognizers are attached only while pinch
        // mode is active.
        _touchEffect = new Caldarix.MathEditor.Effects.TouchEffect();
        _touchEffect.Capture = true;
        _touchEffect.TouchAction += TouchEffect_TouchAction;
        _skCanvasView.Effects.Add(_touchEffect);

        // pinch gesture recognizer
        _pinchGesture = new PinchGestureRecognizer();
        _pinchGesture.PinchUpdated += OnPinchUpdated;

        _tapGestureRecognizer = new TapGestureRecognizer();
        _tapGestureRecognizer.Tapped += _tapGestureRecognizer_Tapped;


        Content = _mainViews;

        // Shows a button's "SubButtons" grid in the popup. The x position is clamped so that a
        // 150-wide popup fits inside the canvas: with x 300 on a 360-wide canvas, 450 > 360, so x
        // becomes 210. The "abc" button instead gets a popup that spans the full width and 40 % of
        // the height.
        _mathToolbar.ToolbarButtonClicked += (button, coords) =>
        {

            var subButtons = button.Resources["SubButtons"] as Microsoft.Maui.Controls.Grid;
            if (subButtons == null) { return; }
            boxViewPopup.Children.Clear();
            boxViewPopup.Children.Add(subButtons);

            var x = coords.Item1 + 150 > _skCanvasView.Width ? _skCanvasView.Width - 150 : coords.Item1;
            var y = coords.Item2;
            if (button.Text == "abc")
            {
                AbsoluteLayout.SetLayoutFlags(boxViewPopup, AbsoluteLayoutFlags.SizeProportional);
                AbsoluteLayout.SetLayoutBounds(boxViewPopup, new Microsoft.Maui.Graphics.Rect(0, y, 1, .4));
            }
            else
            {
                AbsoluteLayout.SetLayoutFlags(boxViewPopup, AbsoluteLayoutFlags.None); // You can use None for arbitrary sizing.
                AbsoluteLayout.SetLayoutBounds(boxViewPopup, new Microsoft.Maui.Graphics.Rect(x, y, 150, 200));
            }

        };

        // After any command, the popup and AI suggestions are closed, the AI text field is cleared
        // and focus returns to the hidden editor so that typing keeps going to the formula. Home
        // also scrolls back to the origin.
        _viewModel.CommandPressed += async (i) =>
        {
            boxViewPopup.Children.Clear();
            ClearAiSuggestionButtons();
            _mathToolbar.ClearAiTextField();
            _entry.OnFirstResponder();
            if (i == MathKeyboardInput.MathKeyboardHomeCommand)
            {
                await _scv.ScrollToAsync(0, 0, false);
            }

        };


        // Text of the math list at the last width update, captured by the paint handler so that
        // the canvas width is recalculated only when the formula changes or a pinch finishes.
        string latestMathList = null;

        SKSurface currentSurface = null;
        // Each paint clears the surface, draws drag handles if a handle is being dragged, draws
        // the formula with a 30-pixel margin, and then draws either the selection rectangle or the
        // caret. Finally it resizes the canvas so the formula plus an indent stays scrollable.
        _skCanvasView.PaintSurface += async (sender, e) =>
        {
            try
            {
                currentSurface?.Dispose();
                currentSurface = e.Surface;
                _c = currentSurface.Canvas;
                if (_isExportingPng)
                {
                    _c.Clear();
                }
                else
                {
                    _c.Clear(_colorPicker?.BackgroundColorSelected ?? SKColors.White);
                }
                if (_viewModel.IsDraggingLeftDrop || _viewModel.IsDraggingRightDrop)
                {
                    _viewModel.DragDropsOfSelection(new SkiaCanvas(_c), SkiaColorExtensions.FromNative(selectionColor));
                }



                mathPainter.DrawDisplay(_viewModel.Display, _c, Core.Rendering.Enumerations.TextAlignment.BottomLeft, new Core.Rendering.Structures.Thickness(30));
                var color = Core.Display.GlobalVariables.GlobalColor;

                if (_viewModel.SelectionMode)
                {
                    _viewModel.DrawSelectionRect(new SkiaCanvas(_c), SkiaColorExtensions.FromNative(selectionColor));
                }
                else
                {
                    _viewModel.DrawCaret(new SkiaCanvas(_c), color);
                }

                // Example: a view 360 units wide on a 1080-pixel surface gives _scale 1/3.
                _scale = _skCanvasView.Width / e.Info.Width;
                var measure = _viewModel.Measure;
                var width = measure.Width * _scale;
                // The indent is 100 pixels expressed in view units, about 33.3 when _scale is 1/3.
                var widthIndent = 100 * _scale;

                var currentMathList = _viewModel.MathList.ToString();

                if (latestMathList != currentMathList || _viewModel.ScaleFinished)
                {

                    _viewModel.ScaleFinished = false;
                    // A formula 1200 pixels wide gives width 400 at _scale 1/3. Because 400 > 360
                    // - 33.3, the canvas is requested at 400 + 3 × 33.3 = 500 units; narrower
                    // formulas just fill the scroll view.
                    if (width > _scv.Width - widthIndent)
                    {
                        _skCanvasView.WidthRequest = width + 3 * widthIndent;
                    }
                    else
                    {
                        _skCanvasView.WidthRequest = _scv.Width;
                    }

                    latestMathList = currentMathList;
                }

                // Height is checked on every paint, not only when the formula changes, and gets a
                // single indent of extra room.
                var height = measure.Height * _scale;
                if (height > _scv.Height - widthIndent)
                {
                    _skCanvasView.HeightRequest = height + widthIndent;
                }
                else
                {
                    _skCanvasView.HeightRequest = _scv.Height;
                }

            }
            catch (Exception exception)
            {
            }
        };

        // Every redraw request removes the AI suggestion strip. An empty display is refilled with
        // the placeholder before the canvas is invalidated, which leads to the next paint.
        _viewModel.RedrawRequested += (object? sender, EventArgs e) =>
        {

            ClearAiSuggestionButtons();


            if (_viewModel.Display?.Displays?.Count == 0)
            {
                _viewModel.InitializeEmptyPlaceholder();
                _viewModel.IsForeColorButtonsEnabled = true;

            }

            _skCanvasView.InvalidateSurface();
        };



        TestKeyboard();

        LoadPredictionEngine();

        // The view model is passed in so the timer callback works on the instance that exists at
        // construction time.
        InitBlinkingCaret(_viewModel);




    }    

    /// <summary>
    /// A tap ends pinch mode: the recognizers are removed, the touch effect is reattached and
    /// scrolling comes back. ScaleFinished makes the next paint recalculate the canvas width for
    /// the new font size.
    /// </summary>
    private void _tapGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        if (_skCanvasView.GestureRecognizers.Any() || _skCanvasView.Effects.Any())
        {
            _skCanvasView.Effects.Clear();
            _skCanvasView.GestureRecognizers.Clear();
        }
        _skCanvasView.Effects.Add(_touchEffect);

        if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
        {
            _scv.IsScrollEnabled = true;
        }
        else
        {
            _scv.InputTransparent = false;
        }
        _viewModel.ScaleFinished = true;
    }

    /// <summary>
    /// Touch locations arrive in view units and are divided by _scale to get the surface-pixel
    /// coordinates that the view model works in.
    /// </summary>
    private void TouchEffect_TouchAction(object sender, TouchActionEventArgs e)
    {
        var point = new PointF((float)(e.Location.X / _scale), (float)(e.Location.Y / _scale));
        var location = e.Location;
        switch (e.Type)
        {
            case TouchActionType.Pressed:


                presses.Add(e.Id);
                // A press more than 10 units from the previous one, within 200 ms and from a
                // different touch id, counts as a two-finger start. It swaps the touch effect for
                // the pinch and tap recognizers and cancels any pending long press; the recognizer
                // check stops this from running twice.
                if (location.Distance(pressed.Item1) > 10)
                {
                    // double touch scale
                    if (DateTime.Now.Subtract(pressed.Item2) < TimeSpan.FromMilliseconds(200) && e.Id != pressed.Item3 && !_skCanvasView.GestureRecognizers.Any())
                    {
                        _skCanvasView.Effects.Clear();

                        _skCanvasView.GestureRecognizers.Add(_pinchGesture);
                        _skCanvasView.GestureRecognizers.Add(_tapGestureRecognizer);
                        _scv.IsScrollEnabled = false;

                        _tokenSource.Cancel();

                    }


                }

                // In selection mode a press on the left or right handle starts dragging that
                // handle and freezes scrolling. A press anywhere else moves the caret there and
                // leaves selection mode.
                if (_viewModel.SelectionMode)
                {

                    //if we are in a selection mode - check if we there is dragdrop and initiate drag process
                    if (_viewModel.IsLeftDropSelected(point))
                    {
                        _viewModel.IsDraggingLeftDrop = true;
                        _scv.IsScrollEnabled = false;
                    }
                    else if (_viewModel.IsRightDropSelected(point))
                    {
                        _viewModel.IsDraggingRightDrop = true;

                        _scv.IsScrollEnabled = false;

                    }
                    else
                    {
                        _viewModel.MoveCaretToPoint(point);
                        _viewModel.SelectionMode = false;
                        _scv.IsScrollEnabled = true;
                    }
                }
                else
                {
                    _viewModel.SelectionMode = false;
                    // Only a single finger starts the 600 ms long-press timer; a second finger
                    // cancels it.
                    if (presses.Count == 1)
                    {
                        _tokenSource = new CancellationTokenSource();
                        TimeoutCheck(point, _tokenSource.Token);
                    }
                    else
                    {
                        _tokenSource.Cancel();
                    }
                }
                pressed = (location, DateTime.Now, e.Id);
                
                break;
            case TouchActionType.Moved:

                // While a handle is dragged, the selection index setters receive the point with Y
                // negated, while the handle position is stored as is, and every move triggers a
                // redraw.
                if (_viewModel.SelectionMode)
                {
                    if (_viewModel.IsDraggingLeftDrop)
                    {
                        _viewModel.SetSelectionStartIndex(new PointF(point.X, -point.Y));
                        _viewModel.SelectionDrop1 = point;
                        _viewModel.RaiseRedrawRequested();
                    }
                    else if (_viewModel.IsDraggingRightDrop)
                    {
                        _viewModel.SetSelectionEndIndex(new PointF(point.X, -point.Y));
                        _viewModel.SelectionDrop2 = point;
                        _viewModel.RaiseRedrawRequested();
                    }
                }
                else
                {
                    // Outside selection mode, moving the pressing finger more than 5 units cancels
                    // the long press, so a scroll gesture does not turn into a selection.
                    if ((location.Distance(pressed.Item1) > 5) && (e.Id == pressed.Item3))
                    {
                        _tokenSource.Cancel();
                    }
                }

                break;
            case TouchActionType.Released:

                // Any release cancels a pending long press, so only a press held for the full 600
                // ms enters selection mode.
                _tokenSource.Cancel();

                if (!_viewModel.SelectionMode)
                {
                    // if it was just click place the caret
                    _viewModel.MoveCaretToPoint(point);
                    _scv.IsScrollEnabled = true;

                    if (!_viewModel.IsDraggingLeftDrop && !_viewModel.IsDraggingRightDrop)
                    {
                        _viewModel.SelectionMode = false;
                        _scv.IsScrollEnabled = true;
                    }
                }
                else if (_viewModel.IsDraggingLeftDrop || _viewModel.IsDraggingRightDrop)
                {
                    // Passing null keeps the selection that the drag just set and only redraws it.
                    RaiseLongPressed(null);
                }

                _viewModel.IsDraggingLeftDrop = false;
                _viewModel.IsDraggingRightDrop = false;

                // Shows the soft keyboard after each release, and presses is reset so the next
                // press counts fingers from zero.
                _entry.ShowKeyboardAsync();
                presses.Clear();
                break;
            case TouchActionType.Cancelled:
                _tokenSource.Cancel();
                break;
            case TouchActionType.Entered:
                {
                    _tokenSource.Cancel();
                    break;
                }
            case TouchActionType.Exited:
                {
                    _tokenSource.Cancel();
                    break;
                }
            default:
                _tokenSource.Cancel();
                break;
        }
    }

    /// <summary>
    /// Runs after 600 ms unless the token is cancelled by movement, a second finger, release or
    /// another touch event, in which case the catch returns.
    /// </summary>
    private async void TimeoutCheck(PointF point, CancellationToken token)
    {
        try
        {
            // Wait for 600 milliseconds
            await Task.Delay(600, token);
        }
        catch (Exception ex)
        {
            return;
        }

        // This code will run after the delay has passed
        RaiseLongPressed(point);
    }

    /// <summary>
    /// Enters selection mode. With a point, the end index is cleared before ConsiderSelectionPoint
    /// picks a new selection at that point; without one, the current selection stays as it is.
    /// </summary>
    private void RaiseLongPressed(PointF? point)
    {
        {
            _viewModel.SelectionMode = true;
            if (point != null)
            {
                _viewModel.SelectionEndIndex = null;
                _viewModel.ConsiderSelectionPoint(point.Value);
            }
            _viewModel.RaiseRedrawRequested();
        }
    }

    private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
    {
        switch (e.Status)
        {
            case GestureStatus.Started:
                break;
            case GestureStatus.Running:
                // e.Scale is the relative change since the previous pinch update, so SetFontSize
                // receives factors close to 1 on each step.
                _viewModel.SetFontSize((float)e.Scale);
                break;
            case GestureStatus.Completed:
                break;
            case GestureStatus.Canceled:
                break;
        }
    }

    /// <summary>
    /// This is a one-shot timer that re-arms itself every 600 ms, so ticks never overlap. The caret
    /// is toggled on the UI thread, and only while no selection is active and the hidden editor has
    /// focus (each redraw clears the AI suggestions shown while another entry is used).
    /// </summary>
    private void InitBlinkingCaret(MathKeyboard viewModel)
    {
        _timer = new System.Threading.Timer(state =>
        {

            if (!_viewModel.SelectionMode)
            {
                Dispatcher.Dispatch(() =>
                {
                    if (viewModel.ShowCaret && _entry.IsFocused)
                    {
                        // Toggles the caret between hidden (null) and a handle sized to the
                        // current font, then redraws.
                        viewModel.Caret = viewModel.Caret.HasValue
                            ? null
                            : new CaretHandle(viewModel.Font.PointSize);
                        viewModel.RaiseRedrawRequested();
                    }
                });
            }



            // Because the period is Timeout.Infinite, the timer fires once and is re-armed here
            // for the next tick 600 ms later.
            _timer?.Change(600, Timeout.Infinite);
        }, null, 600, Timeout.Infinite);
    }
    /// <summary>
    /// Completed by the one-shot paint handler in ExportImage; replaced on every export.
    /// </summary>
    private TaskCompletionSource<SKData> _taskCompletionSourceImageCaptured;

    /// <summary>
    /// Hides the caret and requests a redraw, then captures the result of that next paint through a
    /// handler that removes itself on entry. The returned task finishes when that paint has been
    /// encoded or has failed.
    /// </summary>
    private Task<SKData> ExportImage(MathToolbar mathToolbar, SKCanvasView view, ImageType imageType, ActionType actionType, int fontSize = 24)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline inside the paint
        // handler when SetResult is called.
        _taskCompletionSourceImageCaptured = new TaskCompletionSource<SKData>(TaskCreationOptions
            .RunContinuationsAsynchronously);

        var viewModel = mathToolbar.ViewModel;
        // For PNG the next paint clears to transparent, so the crop to non-transparent pixels
        // below can trim away the empty area.
        _isExportingPng = imageType == ImageType.Png;

        async void MathView_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
        {
            try
            {
                view.PaintSurface -= MathView_PaintSurface;
                var measure = viewModel.Measure;
                using var snapshot = e.Surface.Snapshot();

                // Svg leaves the format as Png, so SVG requests are encoded as PNG.
                var skEncodedImageFormat = SKEncodedImageFormat.Png;

                switch (imageType)
                {
                    case ImageType.Jpg:
                        skEncodedImageFormat = SKEncodedImageFormat.Jpeg;
                        break;

                    case ImageType.Png:
                        skEncodedImageFormat = SKEncodedImageFormat.Png;
                        break;

                    case ImageType.Svg:
                        break;
                    default:
                        skEncodedImageFormat = SKEncodedImageFormat.Png;
                        break;
                }

                // make indent of 20px around Image 
                var r = new SKRectI(20, 20, (int)measure.Width + 40, (int)measure.Height + 40);

                using var image = snapshot.Subset(r);

                //start performance measure
                using var bm = SKBitmap.FromImage(image);
                int count = bm.Pixels.Length;
                // Integer division of the rect width by the bitmap width; the result is only
                // logged.
                int ratio = r.Width / bm.Width;

                Console.WriteLine($"bitmap length: {count}  width: {bm.Width} height: {bm.Height} ratio: {ratio}");
                var stopWatch = new Stopwatch();
                stopWatch.Start();

                var boundingBox = ImageUtils.GetNonTransparentBoundingBox(bm);

                stopWatch.Stop();
                Console.WriteLine($"bitmap stowatch time: {stopWatch.ElapsedMilliseconds}");
                //end performance measure

                using var cropped = image.Subset(new SKRectI(boundingBox.X, boundingBox.Y, boundingBox.X + boundingBox.Width, boundingBox.Y + boundingBox.Height));
                // Encodes the tightly cropped image at quality 100, the highest value SkiaSharp
                // accepts.
                var encoded = cropped.Encode(skEncodedImageFormat, 100);

                _taskCompletionSourceImageCaptured.SetResult(encoded);
                // The bytes are also raised through SnapshotCaptured, together with the type and
                // action, for the host to share, copy or save.
                SnapshotCaptured?.Invoke(encoded.ToArray(), imageType, actionType);
            }
            catch (Exception exception)
            {
                _taskCompletionSourceImageCaptured.SetException(exception);
            }
            finally
            {
                // Whether the export succeeds or fails, the caret is shown again, the canvas is
                // redrawn and the transparent-clear flag is reset.
                viewModel.Caret = new CaretHandle(viewModel.Font.PointSize);
                viewModel.RaiseRedrawRequested();
                _isExportingPng = false;
            }
        }

        view.PaintSurface += MathView_PaintSurface;
        viewModel.Caret = null;
        viewModel.RaiseRedrawRequested();

        return _taskCompletionSourceImageCaptured.Task;
    }

    /// <summary>
    /// The four export entry points differ only in image format and in the ActionType passed on to
    /// SnapshotCaptured listeners.
    /// </summary>
    internal async Task ToolbarItem_Share_Jpg_Clicked()
    {

        await ExportImage(_mathToolbar, _skCanvasView, ImageType.Jpg, ActionType.Share);
    }

    internal async Task ToolbarItem_Share_Png_Clicked()
    {
        await ExportImage(_mathToolbar, _skCanvasView, ImageType.Png, ActionType.Share);
    }

    internal async Task ToolbarItem_CopyImageToClipboard_Clicked()
    {
        await ExportImage(_mathToolbar, _skCanvasView, ImageType.Png, ActionType.CopyToClipboard);
    }

    internal async Task ToolbarItem_Save_ToGallery_Clicked(ImageType imageType)
    {
        await ExportImage(_mathToolbar, _skCanvasView, imageType, ActionType.Gallery);
    }

    internal async Task SeeResultsInWolframAlpha()
    {
        // The LaTeX is URL-encoded before being appended as the Wolfram Alpha query, so spaces
        // become '+' and characters such as '^' and '\' are percent-encoded.
        var latex = HttpUtility.UrlEncode(_mathToolbar.ViewModel.LaTeX);
        WolframAlphaRequested?.Invoke("https://www.wolframalpha.com/input/?i=" + latex);
    }

    internal async Task CopyLatexToClipboard()
    {
        var latex = _mathToolbar.ViewModel.LaTeX;
        LatexCopyRequested?.Invoke(latex);
    }

    /// <summary>
    /// Attaches the current math list to a new settings object and asks for a file name.
    /// </summary>
    internal async Task SaveCaldarixFile()
    {
        var caldarixFile = new CaldarixFileSettings();

        caldarixFile.MathList = _viewModel.MathList;

        var fileName = await _displayMyPrompt("File name", "Enter file name", "Ok", "Cancel");
        // A null result from the prompt is treated as cancel. An empty name still passes and
        // becomes just ".caldarix".
        if (fileName != default)
        {
            fileName += ".caldarix";

            // Files go in a "Caldarix" folder under MyDocuments, the same folder that
            // InsertFromCaldarixFile lists.
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Caldarix");

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            var fullpath = Path.Combine(path, fileName);

        }
    }

    /// <summary>
    /// The dialogs are supplied from outside, and every handler here that shows an alert or prompt
    /// calls these delegates, so this must run before those handlers fire.
    /// </summary>
    internal void SetAlertDelegates(Func<string, string, string, string, Task<bool>> displayMyAlert, Func<string, string, string, string, Task<string>> displayMyPrompt, Func<string, string, string[], Task<string>> displayMyActionSheet, Func<string, string, string, string, string, int, Keyboard, string, Task<string>> displayMyPromptWithMessage)
    {
        _displayMyAlert = displayMyAlert;
        _displayMyPrompt = displayMyPrompt;
        _displayMyActionSheet = displayMyActionSheet;
        _displayMyPromptWithMessage = displayMyPromptWithMessage;
    }

    /// <summary>
    /// If permission is refused, an alert is shown and no handlers are attached. Otherwise the
    /// handlers are subscribed and listening starts in the current culture.
    /// </summary>
    private async Task StartListening(CancellationToken cancellationToken)
    {
        if (!await _speechToText.RequestPermissions(cancellationToken))
        {
            await _displayMyAlert("Permission required", "Permission not granted", null, "Ok");
            return;
        }

        _speechToText.RecognitionResultUpdated += OnRecognitionTextUpdated;
        _speechToText.RecognitionResultCompleted += OnRecognitionTextCompleted;

        await _speechToText.StartListenAsync(CultureInfo.CurrentCulture, CancellationToken.None);
    }

    /// <summary>
    /// Listening is stopped first and the recognition handlers detached afterwards, so updates
    /// arriving before the stop still reach the toolbar.
    /// </summary>
    private async Task StopListening(CancellationToken cancellationToken)
    {

        await _speechToText.StopListenAsync(CancellationToken.None);



        _speechToText.RecognitionResultUpdated -= OnRecognitionTextUpdated;
        _speechToText.RecognitionResultCompleted -= OnRecognitionTextCompleted;
    }

    private void OnRecognitionTextUpdated(object? sender, SpeechToTextRecognitionResultUpdatedEventArgs args)
    {


        // Each partial result is passed to the toolbar's AI text field as it arrives.
        _mathToolbar.InsertVoiceText(args.RecognitionResult);

    }

    private void OnRecognitionTextCompleted(object? sender, SpeechToTextRecognitionResultCompletedEventArgs args)
    {
    }

    /// <summary>
    /// Input that is null, empty or shorter than 3 characters is ignored, and so is any input while
    /// no prediction engine is loaded. The length is checked before trimming, so "  a" passes the
    /// check and then becomes "a".
    /// </summary>
    private void Predict(string input)
    {
        if (string.IsNullOrEmpty(input) || input.Length<3 || _predictionEngine is null)
        {
            return;
        }

        input = input.Trim();
        var humanCommand = new CommandInput
        {
            HumanCommand = input
        };
        // The scored result goes to GetTop3Variants, and the strip is rebuilt with a red "x" clear
        // button followed by each suggested command that has a toolbar button. Commands without a
        // button are skipped, so the strip shows from zero to three suggestions.
        var predictionResult = _predictionEngine.Predict(humanCommand);
        var top3 = GetTop3Variants(predictionResult).ToList();



        ClearAiSuggestionButtons();

        var clearButton = new CustomButton
        {
            Text = "x",
            TextColor = Colors.Red,

        };
        clearButton.Clicked += AiButtonsClearClickedEventHandler;
        _aiButtonsSuggestions.Add(clearButton);
        _aiButtonsSuggestions.IsVisible = true;

        foreach (var t in top3)
        {
            if (_mathToolbar.CommandsToButtonsDict.TryGetValue(t, out var button))
            {
                _aiButtonsSuggestions.Add(button);
            }
        }
    }

    /// <summary>
    /// Called on every redraw and command, so suggestions disappear as soon as the formula changes.
    /// </summary>
    private void ClearAiSuggestionButtons()
    {
        _aiButtonsSuggestions.Clear();
        _aiButtonsSuggestions.IsVisible = false;
    }

    /// <summary>
    /// Detaches itself from the clear button, hides the strip and empties the AI text field.
    /// </summary>
    private void AiButtonsClearClickedEventHandler(object? sender, EventArgs e)
    {
        var button = sender as Button;
        button.Clicked -= AiButtonsClearClickedEventHandler;
        ClearAiSuggestionButtons();
        _mathToolbar.ClearAiTextField();
    }


    /// <summary>
    /// Sorts the scores in descending order, takes up to three and maps each one back to its
    /// position in _machineCommands. Example: Score [0.1, 0.6, 0.3] yields the commands at indices
    /// 1, 2 and 0.
    /// </summary>
    private IEnumerable<string> GetTop3Variants(CommandPrediction prediction)
    {
        var top3 = prediction.Score
            .OrderByDescending(x => x)
            .Take(3)
            .ToList();


        foreach (var score in top3)
        {
            // Array.IndexOf returns the first match, so equal top scores resolve to the same index
            // and can yield the same command more than once.
            var predictedClusterId = Array.IndexOf(prediction.Score, score);

            if (!string.IsNullOrEmpty(_machineCommands[predictedClusterId]))
            {
                Console.WriteLine($"{_machineCommands[predictedClusterId]}: {prediction.Score[predictedClusterId]:P2}");
                // Surrounding double quotes left over from the CSV are trimmed from the command
                // name.
                yield return _machineCommands[predictedClusterId].Trim('"');
            }
        }

    }

    internal async Task InsertFromCaldarixFile()
    {
        var directory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "Caldarix");
        // Lists the names of the .caldarix files in the documents folder, newest first by creation
        // time.
        var files = new DirectoryInfo(directory)
            .GetFiles()
            .OrderByDescending(p => p.CreationTime)
            .Where(f => f.Name.EndsWith(".caldarix"))
            .Select(x => x.Name).ToArray();

    }

    public bool IsPro { get; internal set; }
}
