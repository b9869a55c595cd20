/*
 * Page handler that adds nothing beyond default PageHandler behaviour.
 */
using Microsoft.Maui.Handlers;

namespace Caldarix.MathEditor.Controls.Handlers
{
    public class KeyboardViewHandler : PageHandler
    {
        public KeyboardViewHandler() : base() { }



    }
}
