/*
 * Extension methods that block until the element's dispatcher has run queued work at Render or
 * Input priority and above, letting the UI redraw or take input mid-operation.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Win_Elite_App
{
    public static class ExtensionMethods
    {
        private static Action EmptyDelegate = delegate () { };

        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }
        public static void RefreshInput(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Input, EmptyDelegate);
        }
    }
}
