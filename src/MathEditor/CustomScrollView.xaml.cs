/*
 * Lets a CustomScrollView's IsScrollEnabled turn touch scrolling on and off on Android. The
 * handler creates a MauiScrollViewEnable with a themed context, and a mapper entry pushes
 * IsScrollEnabled into it. While scrolling is disabled, the native view neither intercepts nor
 * handles touches.
 */
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using AndroidX.Core.Widget;
using Android.Views;
using Android.Content;
using Android.Util;
using Caldarix.MAUI.Controls;

namespace Caldarix.MathEditor
{
    public class MauiScrollViewEnable : MauiScrollView
    {
        public MauiScrollViewEnable(Context context) : base(context)
        {
        }

        public MauiScrollViewEnable(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public MauiScrollViewEnable(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected MauiScrollViewEnable(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// False by default, so scrolling works until UpdateIsEnabled(false) is called.
        /// </summary>
        private bool _disableScrolling;

        public void UpdateIsEnabled(bool isEnabled) => _disableScrolling = !isEnabled;

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            // Returning false leaves the gesture with the child views instead of the scroll view.
            if (_disableScrolling)
                return false;

            return base.OnInterceptTouchEvent(ev);
        }

        public override bool OnTouchEvent(MotionEvent ev)
        {
            if (_disableScrolling)
                return false;

            return base.OnTouchEvent(ev);
        }
    }

    public class CustomScrollHandler : ScrollViewHandler
    {
        public CustomScrollHandler()
        {
            // This appends to the static mapper that all ScrollViewHandlers share. The cast skips
            // native views of other types, and a view that is not a CustomScrollView counts as
            // enabled.
            ScrollViewHandler.Mapper.AppendToMapping("IsScrollEnabled", (handler, view) =>
            {
                (handler.PlatformView as MauiScrollViewEnable)?.UpdateIsEnabled((view as CustomScrollView)?.IsScrollEnabled ?? true);
            });
        }

        protected override MauiScrollView CreatePlatformView()
        {
            var scrollView = new MauiScrollViewEnable(new ContextThemeWrapper(MauiContext.Context, Resource.Style.scrollViewTheme), null, Resource.Attribute.scrollViewStyle)
            {
                ClipToOutline = true
            };
            // Stretches the content to at least the viewport's height.
            scrollView.FillViewport = true;
            return scrollView;
        }
    }
}
