/*
 * Shows a web page in a WebView whose source follows the bindable Url property, and displays a
 * loader while a navigation is in progress.
 */
namespace Caldarix.MathEditor.Views
{
    using Microsoft.Maui.Controls;

    public partial class WolframAlphaPage : ContentPage
    {
        /// <summary>
        /// The default is an empty string; UrlChanged runs only when the value actually changes, so
        /// setting the same Url again does not reload.
        /// </summary>
        public static readonly BindableProperty UrlProperty =
         BindableProperty.Create(nameof(Url), typeof(string), typeof(WolframAlphaPage), string.Empty, propertyChanged: UrlChanged);

        private string url;

        public WolframAlphaPage()
        {
            this.InitializeComponent();
        }

        public string Url
        {
            get => (string)this.GetValue(UrlProperty);
            set => this.SetValue(UrlProperty, value);
        }

        private static void UrlChanged(BindableObject bindable, object oldValue, object newValue) =>
      ((WolframAlphaPage)bindable).WebViewControl.Source = new UrlWebViewSource { Url = newValue.ToString() };

        /// <summary>
        /// The loader is visible from Navigating until Navigated fires.
        /// </summary>
        private void WebViewControl_Navigating(object sender, WebNavigatingEventArgs e) => this.Loader.IsVisible = true;

        private void WebViewControl_Navigated(object sender, WebNavigatedEventArgs e) => this.Loader.IsVisible = false;
    }
}
