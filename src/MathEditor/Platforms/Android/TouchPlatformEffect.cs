using Android.Views;
using Caldarix.MAUI.ViewModels;
using Microsoft.Maui.Controls.Platform;
using AView = Android.Views.View;

namespace Caldarix.MathEditor.Effects;

/// <summary>
/// Android side of TouchEffect: reports each pointer of the platform view in device-independent units.
/// </summary>
public class TouchPlatformEffect : PlatformEffect
{
	AView _view;
	Element _element;
	TouchEffect _effect;

	protected override void OnAttached()
	{
		_view = Control as AView;
		_element = Element;
		_effect = _element?.Effects.OfType<TouchEffect>().FirstOrDefault();
		if (_view != null && _effect != null)
			_view.Touch += OnTouch;
	}

	protected override void OnDetached()
	{
		if (_view != null)
			_view.Touch -= OnTouch;
		_view = null;
	}

	void OnTouch(object sender, AView.TouchEventArgs e)
	{
		var ev = e.Event;
		var view = (AView)sender;
		switch (ev.ActionMasked)
		{
			case MotionEventActions.Down:
			case MotionEventActions.PointerDown:
				// Capture: the parent (a scroll view) must not take this gesture away.
				if (_effect.Capture)
					view.Parent?.RequestDisallowInterceptTouchEvent(true);
				Report(view, ev, ev.ActionIndex, TouchActionType.Pressed, true);
				break;
			case MotionEventActions.Move:
				for (int i = 0; i < ev.PointerCount; i++)
					Report(view, ev, i, TouchActionType.Moved, true);
				break;
			case MotionEventActions.Up:
			case MotionEventActions.PointerUp:
				Report(view, ev, ev.ActionIndex, TouchActionType.Released, false);
				break;
			case MotionEventActions.Cancel:
				for (int i = 0; i < ev.PointerCount; i++)
					Report(view, ev, i, TouchActionType.Cancelled, false);
				break;
		}
		// Handled, so this view keeps receiving the rest of the gesture.
		e.Handled = true;
	}

	void Report(AView view, MotionEvent ev, int index, TouchActionType type, bool isInContact)
	{
		float density = view.Context.Resources.DisplayMetrics.Density;
		var location = new Microsoft.Maui.Graphics.Point(ev.GetX(index) / density, ev.GetY(index) / density);
		_effect.OnTouchAction(_element, new TouchActionEventArgs(ev.GetPointerId(index), type, location, isInContact));
	}
}
