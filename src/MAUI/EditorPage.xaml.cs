using Caldarix.Core.Editor;
using Caldarix.Core.Editor.Keyboards;
using Caldarix.Core.Rendering;
using Caldarix.Core.Rendering.Font;
using Caldarix.MathEditor.Commands;
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Pages;
using Caldarix.MathEditor.Services;
using Caldarix.MathEditor.ViewModels;
using Caldarix.MathEditor.Views;
using Caldarix.MAUI.Controls;
using Caldarix.MAUI.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using System.Linq;
using System.Windows.Input;
using IDispatcherTimer = Microsoft.Maui.Dispatching.IDispatcherTimer;
#if ANDROID
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.Graphics;
using Android.Content;
using Android.Provider;
using Android;
using Android.Content.PM;
using Android.Net;
using System.IO;
using Android.OS;
#elif IOS
using CoreGraphics;
using UIKit;
using Foundation;
#endif

namespace Caldarix.MAUI;

public partial class EditorPage : ContentPage
{
    private ISubscriptionService _subscriptionServcie;

    private MenuItemsXamlMvvmPage _page;

    private LibraryPageViewModel _libraryViewModel;

    private LibraryPage _libraryPage;

    private SKCanvasView _view;

    private MathToolbar _mathToolbar;

    private ColorPicker _colorPicker;

    private MathKeyboard _viewModel;

    private WolframAlphaPage _webBrowserPage;

    private readonly IServiceProvider _serviceProvider;

    private readonly INotProCountService _notProService;
    private readonly ISettingsService _settingsService;
    private readonly IFirebaseAnalyticsService _firebaseAnalyticsService;
    private readonly IExceptionLoggingService _exceptionLoggingService;

    private int _adCounter = 0;

    public string AndroidDownloadsDir { get; internal set; }

    public ICommand NavigateCommand { get; set; }

    public Command<Type> LibraryOpenCommand { get; }

    public ICommand SubscribeProCommand { get; set; }

    public string IsProUser
    {
        get => _isProUser;
        set
        {
            _isProUser = value;
            _viewModel.IsMaxSymbolsRestricted = !_subscriptionServcie.IsPro;
            OnPropertyChanged(nameof(IsProUser));
        }
    }

    private string _isProUser = "Go to pro*";

    // Define a timer to check subscription status
    private readonly PeriodicTimer _periodicTimer = new(TimeSpan.FromMinutes(1));

    public EditorPage(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _serviceProvider = serviceProvider;
        _notProService = _serviceProvider.GetService<INotProCountService>();
        _settingsService = _serviceProvider.GetService<ISettingsService>();
        _firebaseAnalyticsService = _serviceProvider.GetService<IFirebaseAnalyticsService>();
        _exceptionLoggingService = _serviceProvider.GetService<IExceptionLoggingService>();
        InitializeNotProService();

        float latexFontSize = 48f;
        _viewModel = new MathKeyboard(latexFontSize);
        _viewModel.SetAlertDelegates(DisplayMyAlert, DisplayMyPrompt, DisplayMyActionSheet);
        _viewModel.BackgroundColor = Colors.LightGray;
        _viewModel.ForegroundColor = Colors.Black;
        _viewModel.Items = DataService.GetListItems();


        _page = new(_viewModel);

        _libraryViewModel = _serviceProvider.GetService<LibraryPageViewModel>();
        _libraryViewModel.LatexInsertFromLibraryEvent += LatexInsertFromLibraryEventHandler;

        _libraryPage = new();
        _libraryPage.BindingContext = _libraryViewModel;

        _view = new()
        {
            BackgroundColor = _viewModel.BackgroundColor,
            EnableTouchEvents = false,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };

        _mathToolbar = new MathToolbar();
        _mathToolbar.SettingsService = _settingsService;
        _mathToolbar.BindingContext = _viewModel;
        _mathToolbar.SetAlertDelegates(DisplayMyAlert, DisplayMyPrompt, DisplayMyActionSheet);
        _colorPicker = new();

        var editorView = new EditorView(_viewModel, _view, _mathToolbar, _colorPicker, latexFontSize, _serviceProvider);
        editorView.SnapshotCaptured += SnapshotCapturedHandler;
        editorView.WolframAlphaRequested += OpenWebBrowser;
        editorView.LatexCopyRequested += LatexCopied;
        editorView.SetAlertDelegates(DisplayMyAlert, DisplayMyPrompt, DisplayMyActionSheet, DisplayMyPromptWithMessage);

        Content = editorView;

        _subscriptionServcie = DependencyService.Get<ISubscriptionService>();

        _webBrowserPage = new();   

        NavigateCommand = new Command<Type>(async (Type pageType) => await Navigation.PushAsync(_page));
        LibraryOpenCommand = new Command<Type>(async (Type pageType) =>
        {
            await Navigation.PushAsync(_libraryPage);
        });

        if (DeviceInfo.Current.Platform == DevicePlatform.Android)
        {
            SubscribeProCommand = new MyCommand<object>(x => DisplayTermsPrompt(), x => !_subscriptionServcie.IsChecking && !_subscriptionServcie.IsPro);
        }

        _page.MenuItemSelected += async (MenuItemDisplay menuItemSelected) =>
        {
            try
            {
                await Navigation.PopAsync();

                if (menuItemSelected is null)
                {
                    return;
                }

                if (DeviceInfo.Current.Platform == DevicePlatform.Android && !_subscriptionServcie.IsPro)
                {
                    if (await _notProService.IsLimitExceededAsync(menuItemSelected.MenuItemsActionType))
                    {
                        await this.DisplayAlert("Free limit exceeded or no internet connection", "You allowed 2 times per day for the same operation. Subscribe to PRO for unlimited usage!", null, "Close");
                        return;
                    }
                }

                _firebaseAnalyticsService.Log("MenuItemSelected", new Dictionary<string, string>()
                {
                    { "MenuItemSelected", menuItemSelected.MenuItemsActionType.ToString() }
                });


                switch (menuItemSelected.MenuItemsActionType)
                {
                    case MenuItemsActionType.CopyImageToClipboard:
                        await editorView.ToolbarItem_CopyImageToClipboard_Clicked();
                        break;
                    case MenuItemsActionType.SavePngToGallery:
                        await editorView.ToolbarItem_Save_ToGallery_Clicked(ImageType.Png);
                        break;
                    case MenuItemsActionType.SaveJpgToGallery:
                        await editorView.ToolbarItem_Save_ToGallery_Clicked(ImageType.Jpg);
                        break;
                    case MenuItemsActionType.ShareJpg:
                        await editorView.ToolbarItem_Share_Jpg_Clicked();
                        break;
                    case MenuItemsActionType.SharePng:
                        await editorView.ToolbarItem_Share_Png_Clicked();
                        break;
                    case MenuItemsActionType.CopyLaTeXToClipboard:
                        await editorView.CopyLatexToClipboard();
                        break;
                    case MenuItemsActionType.WolframAlpha:
                        await editorView.SeeResultsInWolframAlpha();
                        break;
                    case MenuItemsActionType.SaveCaldarix:
                        await editorView.SaveCaldarixFile();
                        break;
                    case MenuItemsActionType.OpenCaldarix:
                        await editorView.InsertFromCaldarixFile();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Error", e.Message, null, "Close");
            }

        };

        BindingContext = this;

        if (Application.Current is Caldarix.MathEditor.App app)
        {
            app.OnSleeped += App_OnSleeped;
        }

        if (DeviceInfo.Current.Platform == DevicePlatform.Android)
        {
            CheckSubscriptionVoid();
        }
    }

    private async void LatexInsertFromLibraryEventHandler(string obj)
    {
        await Navigation.PopAsync();
        _viewModel.LatexInsertText = obj;
        _viewModel.InsertKeyCommand?.Execute(MathKeyboardInput.Latex.ToString());
    }

    private async void InitializeNotProService()
    {
        await _exceptionLoggingService.InitializeAsync();
        await _notProService.InitializeAsync();
        await _settingsService.InitializeAsync();
    }

    private async void LatexCopied(string txt)
    {
        await Clipboard.Default.SetTextAsync(txt);
    }

    public async void OpenWebBrowser(string url)
    {
        _webBrowserPage.Url = url;
        await Navigation.PushAsync(_webBrowserPage);    
    }

    private async void SnapshotCapturedHandler(byte[] data, ImageType imageType, ActionType actionType)
    {
        try
        {
            await ExportAndroid(data, imageType, actionType);
        }
        catch (Exception e)
        {
           await _exceptionLoggingService.AddLogging("exportimage", e.ToString());
            await this.DisplayAlert("Error", e.Message, null, "Close");
        }
    }

    private async Task ExportAndroid(byte[] data, ImageType imageType, ActionType actionType)
    {
        _adCounter++;

#if ANDROID
        switch (actionType)
        {
            case ActionType.CopyToClipboard:

                var imageName = $"output.{imageType.ToString().ToLower()}";
                var cacheFile = new Java.IO.File(Android.App.Application.Context.GetExternalCacheDirs().First(), imageName);
                File.WriteAllBytes(cacheFile.AbsolutePath, data);

                var clipboard = (Android.Content.ClipboardManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.ClipboardService);
                var uri = FileProvider.GetUriForFile(Android.App.Application.Context, "com.companyname.caldarix.provider", cacheFile);
                var clip = Android.Content.ClipData.NewUri(Android.App.Application.Context.ContentResolver, "Caldarix formula", uri);

                clipboard.PrimaryClip = clip;

                break;
            case ActionType.Share:

                var context = Android.App.Application.Context;
                var outputDir = context.GetExternalFilesDir("Temp").AbsolutePath;

                if (!File.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                var file = $"{outputDir}/output.{imageType.ToString().ToLower()}";
                File.WriteAllBytes(file, data);

                var intent = new Android.Content.Intent(Android.Content.Intent.ActionSend);
                intent.AddFlags(Android.Content.ActivityFlags.NewTask);

                var mimeType = "image/jpeg";
                switch (imageType.ToString().ToLower())
                {
                    case "jpg":
                        {
                            mimeType = "image/jpeg";
                            break;
                        }
                    case "png":
                        {
                            mimeType = "image/png";
                            break;
                        }
                    default:
                        break;
                }

                intent.SetType(mimeType);

                var image = new Java.IO.File(file);
                var photoURI = FileProvider.GetUriForFile(Android.App.Application.Context, "com.companyname.caldarix.provider", image);

                intent.PutExtra(Android.Content.Intent.ExtraStream, photoURI);
                intent.AddFlags(Android.Content.ActivityFlags.GrantReadUriPermission);

                var chooser = Android.Content.Intent.CreateChooser(intent, "Share Image");
                chooser.AddFlags(Android.Content.ActivityFlags.NewTask);

                context.StartActivity(chooser);
                break;
            case ActionType.Gallery:

                var galleryPathName = $"Save .{imageType.ToString().ToLower()} to gallery";

                var fileName = await DisplayPromptAsync(galleryPathName, null, "Ok", "Cancel", "File name", 30);

                if (string.IsNullOrEmpty(fileName))
                {
                    return;
                }

                if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                {
                    ContentResolver resolver = Android.App.Application.Context.ContentResolver;

                    var contentValues = new ContentValues();
                    contentValues.Put(MediaStore.IMediaColumns.DisplayName, fileName);
                    var mimeTypeGallery = "image/jpeg";
                    switch (imageType.ToString().ToLower())
                    {
                        case "jpg":
                            {
                                mimeTypeGallery = "image/jpeg";
                                break;
                            }
                        case "png":
                            {
                                mimeTypeGallery = "image/png";
                                break;
                            }
                        default:
                            break;
                    }

                    contentValues.Put(MediaStore.IMediaColumns.MimeType, mimeTypeGallery);
                    contentValues.Put(MediaStore.IMediaColumns.RelativePath, "DCIM/Caldarix");

                    var imageUri = resolver.Insert(MediaStore.Images.Media.ExternalContentUri, contentValues);
                    using var stream = resolver.OpenOutputStream(imageUri);
                    var images = BitmapFactory.DecodeByteArray(data, 0, data.Length);
                    images.Compress(imageType == ImageType.Jpg ? Bitmap.CompressFormat.Jpeg : Bitmap.CompressFormat.Png, 100, stream);
                }
                else
                {
                    var cameraDir = $"{Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDcim).Path}/Camera/Caldarix";

                    if (!File.Exists(cameraDir))
                    {
                        Directory.CreateDirectory(cameraDir);
                    }

                    var path = $"{cameraDir}/{System.IO.Path.GetFileName(fileName)}.{imageType.ToString().ToLower()}";
                    File.WriteAllBytes(path, data);
                }
                break;

            default:
                break;
        }
#endif
    }

    public int REQUEST_FOLDER_PERMISSION { get; private set; }

    public async Task<bool> CheckAppPermissions()
    {
#if ANDROID
        var main = Platform.CurrentActivity ?? throw new NullReferenceException("Current activity is null");

        if (ContextCompat.CheckSelfPermission(main, Manifest.Permission.ReadExternalStorage) != (int)Permission.Granted
        || ContextCompat.CheckSelfPermission(main, Manifest.Permission.WriteExternalStorage) != (int)Permission.Granted)
        {
            ActivityCompat.RequestPermissions(main, new string[] { Manifest.Permission.ReadExternalStorage, Manifest.Permission.WriteExternalStorage }, 1);
            return false;
        }
#endif
        return true;
    }


    private Task<bool> DisplayMyAlert(string title, string message, string accept, string cancel) => this.DisplayAlert(title, message, accept, cancel);
    private async Task<string> DisplayMyPrompt(string title, string message, string accept, string cancel) => await  this.DisplayPromptAsync(title, message, accept, cancel, maxLength: 30, initialValue: DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

    private async Task<string> DisplayMyPromptWithMessage(string title, string message, string accept, string cancel,string placeHolder = "24pt",int maxLength = 2,Keyboard keyboard = null,string defaultSize = "24") => await this.DisplayPromptAsync(title, message, accept, cancel, placeholder: placeHolder, maxLength: maxLength, keyboard: Keyboard.Numeric, initialValue: defaultSize);

    private async Task<string> DisplayMyActionSheet(string title, string cancel, params string[] buttons) => await this.DisplayActionSheet(title, cancel, null, buttons);

    private async void MakePurchaseVoid()
    {
        _subscriptionServcie.IsChecking = true;
        try
        {
            await _subscriptionServcie.MakePurchase();
            IsProUser = _subscriptionServcie.IsPro ? "Pro user" : _isProUser;
            _viewModel.IsMaxSymbolsRestricted = !_subscriptionServcie.IsPro;
        }
        catch (Exception)
        {
        }
        finally
        {
            _subscriptionServcie.IsChecking = false;
        }
    }

    private async void CheckSubscriptionVoid()
    {
        try
        {
            var isSubscribed = await _subscriptionServcie.CheckSubscriptionStatus();
            IsProUser = isSubscribed ? "Pro user" : _isProUser;

            if (!isSubscribed)
            {
                await DisplayTermsPrompt();
            }

            StartSubscriptionChecks();
            await CheckAppPermissions();
        }
        catch (Exception)
        {
        }
        finally
        {
            _subscriptionServcie.IsChecking = false;
        }
    }

    private async void StartSubscriptionChecks()
    {
        while (await _periodicTimer.WaitForNextTickAsync())
        {
            var isSubscribed = await _subscriptionServcie.CheckSubscriptionStatus();
            IsProUser = isSubscribed ? "Pro user" : _isProUser;
        }
    }

    private const string TermsText = @"
Caldarix - Math Editor is paid software, but it allows users to try it for free with certain limitations.:
1. **Free Version Limitations**:  
   The free version of our service allows users to write **maximum 20 symbols** and perform a maximum of **2 operations per day** for each action available in the navigation menu (e.g., ""Copy image to clipboard""). If you attempt to perform a third operation of the same action on the same day, a prompt will appear notifying you that the free limit has been exceeded.
2. **Subscription Plan**:  
   - A monthly subscription is available for **{0}**. This subscription grants you unlimited access to all features and operations without restrictions.
3. **Automatic Renewal**:  
   Your subscription will automatically renew each month at the same price of **{0}** unless you cancel prior to the renewal date.
4. **Subscription Management**:  
   You can manage your subscription through your current Google account settings. You have the option to cancel the subscription at any time.
5. **Cancellation Policy**:  
   If you choose to cancel your subscription, you will continue to have access to the premium features until the end of the current billing period. Once canceled, your subscription will not renew, and your account will revert to the free version limits.
By subscribing to our service, you agree to these terms. If you have any questions or concerns, please feel free to contact our support team.
---
Feel free to modify any part of this text to better fit your service or branding!
";

    private async Task DisplayTermsPrompt()
    {
        var action = await DisplayMyAlert("Terms of paid subscription", String.Format(TermsText, _subscriptionServcie.Price + " " + _subscriptionServcie.Currency), "Go to pro*", "Dismiss");
        if (action)
        {
            // Add a small delay before show the purchase window
            await Task.Delay(500);
            MakePurchaseVoid();
        }
    }

    private void App_OnSleeped()
    {
        if (Content is EditorView editorView)
            editorView.Entry?.Unfocus();
    }

}
