/*
 * Android button handler that swaps the platform MaterialButton for a nested subclass which paints
 * its own flat background and centered text. The constructor picks a default text color (the app's
 * "Primary" resource, else black) and registers a TextColor mapping that stores the resolved color
 * on the subclass. ConnectHandler listens for CustomButton property changes to copy the background
 * color and redraw, and DisconnectHandler removes that listener. Draw then paints with both stored
 * colors.
 */
using Microsoft.Maui.Handlers;
using Caldarix.MAUI.Controls;
using Google.Android.Material.Button;
using Android.Content;
using Microsoft.Maui.Platform;
using Android.App;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;

namespace Caldarix.MathEditor.Controls.Handlers
{
    public class CustomButtonHandler : Microsoft.Maui.Handlers.ButtonHandler
    {
        public CustomButtonHandler()
        {
            _defaultColor = Colors.Black;

            if (Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue("Primary", out var color))
            {
                _defaultColor = (Color)color;
            }

            // The mapper is static and shared by all buttons, so only the first construction
            // appends the TextColor entry.
            if (!_textColorMapped)
            {
                _textColorMapped = true;
                // The appended delegate is bound to this first instance, so its _defaultColor is
                // the fallback for all later buttons with no TextColor.
                Microsoft.Maui.Handlers.ButtonHandler.Mapper.AppendToMapping("TextColor", OnTextColorMap);
            }
        }

        static bool _textColorMapped;
        Color _defaultColor;
        System.ComponentModel.PropertyChangedEventHandler _propertyChanged;
        protected override MaterialButton CreatePlatformView()
        {
            // The base view is built only to borrow its Background drawable for the replacement
            // button.
            var baseView = base.CreatePlatformView();
            return new MyButton(this.Context)
            {
                IconGravity = MaterialButton.IconGravityTextStart,
                IconTintMode = Android.Graphics.PorterDuff.Mode.Add,
                IconTint = Colors.Transparent.ToDefaultColorStateList(),
                SoundEffectsEnabled = false,
                Background = baseView.Background
            };

        }
        public static void MapBackground(IButtonHandler handler, IButton button)
        {

            // Platform views that are not MaterialButton are left alone.
            if (handler.PlatformView is not MaterialButton platformButton)
                return;

            platformButton.UpdateBackground(button);
        }


        protected override void ConnectHandler(MaterialButton platformView)
        {
            base.ConnectHandler(platformView);
            var platformButton = platformView as MyButton;

            if (VirtualView is CustomButton b)
            {
                // Any property change, not only BackgroundColor, recopies the color, and a null
                // color becomes the zero, fully transparent Android color. The delegate is kept in
                // _propertyChanged so DisconnectHandler can detach this exact instance.
                b.PropertyChanged += _propertyChanged = (sender, c) =>
                {
                    platformButton.BackgroundColor = b.BackgroundColor?.ToAndroid() ?? default;
                    platformButton.Invalidate();
                };
            }

            
        }

        protected override void DisconnectHandler(MaterialButton platformView)
        {
            if (VirtualView is CustomButton b)
            {
                b.PropertyChanged -= _propertyChanged;
            }
            base.DisconnectHandler(platformView);
        }

        private void OnTextColorMap(IButtonHandler handler, IButton view)
        {
            if (handler.PlatformView is MyButton btn && view is CustomButton button)
            {
                btn.UpdateTextColor(button.TextColor ?? _defaultColor);

            }
        }


        class MyButton : MaterialButton
        {
            Color _textColor;
            public MyButton(Context context) : base(context)
            {
            }

            internal void UpdateTextColor(Color color)
            {
                _textColor = color;
            }
            public Android.Graphics.Color BackgroundColor { get; internal set; }


            /// <summary>
            /// base.Draw is not called, so MaterialButton's own drawing is skipped and only this
            /// rectangle and text appear.
            /// </summary>
            public override void Draw(Android.Graphics.Canvas canvas)
            {

                canvas.Save();

                var textColor = _textColor.ToPlatform();
                Android.Graphics.Paint backgroundPaint = new Android.Graphics.Paint();
                backgroundPaint.Color = BackgroundColor;
                backgroundPaint.StrokeWidth = 2;
                canvas.DrawRect(new Android.Graphics.Rect(0, 0, Width, Height), backgroundPaint);

                var paint = new Android.Graphics.Paint();
                // Alpha is 255 when enabled, 200 while pressed, 100 when disabled.
                paint.SetARGB(Enabled ? (Pressed ? 200 : 255) : 100, textColor.R, textColor.G, textColor.B);
                paint.TextSize = TextSize;
                paint.SetTypeface(Typeface);

                Android.Graphics.Rect rct = new Android.Graphics.Rect();
                paint.GetTextBounds(Text.ToCharArray(), 0, Text.Length, rct);
                paint.AntiAlias = true;
                // Text is centered from its measured bounds: for Width 200 and bounds left 2,
                // width 60, x = (200-60)/2 - 2 = 68; for Height 100 and bounds top -30, bottom 8,
                // baseline y = (100+38)/2 - 8 = 61, plus PaddingTop.
                canvas.DrawText(Text.ToCharArray(), 0, Text.Length, (Width - rct.Width()) / 2 - rct.Left, (Height + rct.Height()) / 2 - rct.Bottom + PaddingTop, paint);
                canvas.Restore();

            }
        }


    }
}
