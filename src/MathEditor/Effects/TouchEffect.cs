using Caldarix.MAUI.ViewModels;

namespace Caldarix.MathEditor.Effects
{
    //Special Effect that allows me to stream touch action through it.
    public class TouchEffect : RoutingEffect
    {
        public event TouchActionEventHandler TouchAction;

        public bool Capture { set; get; }

        /// <summary>
        /// Forwards a platform touch to subscribers, and does nothing when none are attached.
        /// </summary>
        public void OnTouchAction(Element element, TouchActionEventArgs args)
        {
            TouchAction?.Invoke(element, args);
        }
    }
}
