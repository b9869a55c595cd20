/*
 * Android editor handler that intercepts hardware key presses and forwards them to a CustomEditor.
 * ConnectHandler builds an OnKeyListener, subscribes editor callbacks to its events and installs
 * it on the platform text view. OnKey then raises the matching event on key-down and consumes the
 * key, while other keys return false and keep their normal text handling.
 */
using Microsoft.Maui.Handlers;
using AndroidX.AppCompat.Widget;
using Android.Content;
using Android.App;
using Microsoft.Maui;
using Android.Text.Format;
using Android.Runtime;
using Caldarix.MAUI.Controls;
using Android.Views;
using Android.Views.InputMethods;
using Microsoft.Maui.Platform;

namespace Caldarix.MathEditor.Controls.Handlers
{
    public class CustomEditorHandler : Microsoft.Maui.Handlers.EditorHandler
    {
        protected override void ConnectHandler(AppCompatEditText platformView)
        {
            base.ConnectHandler(platformView);

            var customEditor = VirtualView as CustomEditor;

            var keyListener = new OnKeyListener();

            // If VirtualView is not a CustomEditor, customEditor is null and each handler below
            // does nothing, yet the keys are still consumed.
            keyListener.onDelKeyDown += () =>
            {
                customEditor?.OnBackspacePressed();
            };

            keyListener.onDPadRight += () =>
            {
                customEditor?.OnShiftRightPressed();
            };
            keyListener.onDPadLeft += () =>
            {
                customEditor?.OnShiftLeftPressed();
            };

            keyListener.onEnter += () =>
            {
                customEditor?.OnEnterPressed();
            };

            // Up and down have empty handlers, but OnKey still returns true for them, so the
            // view's default handling of those arrows does not run.
            keyListener.onUp += () =>
            {
            };
            keyListener.onDown += () =>
            {
            };

            platformView.SetOnKeyListener(keyListener);
        }


        void TestClipboard()
        {
            // Reads the first item of the primary clip through null-conditionals, so an empty
            // clipboard leaves the locals null; nothing is returned or stored.
            var t = (ClipboardManager)global::Android.App.Application.Context.GetSystemService(Context.ClipboardService);

            var clipData = t.PrimaryClip;

            var item = clipData?.GetItemAt(0);
            string yourRetrievedData = item?.HtmlText;
            var text = item?.Text;
            var intent = item?.Intent;
            var uri = item?.Uri?.ToString();

        }

        /// <summary>
        /// 'new' hides the base mapper member; this one builds on ViewHandler.ViewMapper and adds
        /// no entries of its own.
        /// </summary>
        public static new PropertyMapper<CustomEditor, CustomEditorHandler> PropertyMapper = new PropertyMapper<CustomEditor, CustomEditorHandler>(ViewHandler.ViewMapper)
        {
        };

    }


    public class OnKeyListener : Java.Lang.Object, Android.Views.View.IOnKeyListener
    {

        public event Action onDelKeyDown;
        public event Action onDPadRight;
        public event Action onDPadLeft;
        public event Action onEnter;
        public event Action onUp;
        public event Action onDown;


        public bool OnKey(global::Android.Views.View v, Keycode keyCode, KeyEvent e)
        {
            // Only key-down is handled here; the matching key-up falls through and returns false.
            if (e.Action == KeyEventActions.Down)
            {
                switch (keyCode)
                {
                    case Keycode.DpadRight:
                        onDPadRight?.Invoke();
                        return true;
                    case Keycode.DpadLeft:
                        onDPadLeft?.Invoke();
                        return true;
                    case Keycode.Enter:
                        onEnter?.Invoke();
                        return true;
                    case Keycode.DpadUp:
                        onUp?.Invoke();
                        return true;
                    case Keycode.DpadDown:
                        onDown?.Invoke();
                        return true;
                }
            }

            // Del is checked outside the Down test, so its key-up is consumed too; only the
            // key-down deletes.
            if (keyCode == Keycode.Del)
            {
                if (e.Action == KeyEventActions.Down)
                {
                    onDelKeyDown?.Invoke();
                }
                return true;
            }

            // Unlisted keys go on to the view's normal handling.
            return false;
        }
    }
}
