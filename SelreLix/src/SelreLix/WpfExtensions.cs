using CmnGeneral;
using System;
using System.Collections;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;


namespace SelreLix
{
    public static class WpfExtensions
    {

        /// <summary>
        /// Iterates throw all dependency objects of an element and updates all source bindings.
        /// </summary>
        /// <param name="obj">The obj.</param>
        public static void UpdateBindingSources(this DependencyObject obj)
        {
            // Only bindings set to Explicit are pushed here; other triggers already update their
            // sources on their own.
            foreach (DependencyProperty dp in obj.EnumerateDependencyProperties())
            {
                if (BindingOperations.GetBinding(obj, dp)?.UpdateSourceTrigger == UpdateSourceTrigger.Explicit)
                {
                    BindingExpression bindingExpression = BindingOperations.GetBindingExpression(obj, dp);

                    if (bindingExpression != null)
                    {
                        bindingExpression.UpdateSource();
                    }
                }
            }

            {
                // Recurses through the visual tree, so it only reaches elements already loaded and
                // templated.
                int iChildCount = VisualTreeHelper.GetChildrenCount(obj);

                for (int i = 0; i < iChildCount; i++)
                    UpdateBindingSources(VisualTreeHelper.GetChild(obj, i));
            }
        }

        /// <summary>
        /// Enumerates through all local values of a dependency object.
        /// </summary>
        /// <param name="element">The element.</param>
        public static IEnumerable EnumerateDependencyProperties(this DependencyObject element)
        {
            // Only locally set values are enumerated, so a binding applied through a style is not
            // found.
            LocalValueEnumerator lve = element.GetLocalValueEnumerator();
            while (lve.MoveNext())
            {
                LocalValueEntry entry = lve.Current;
                // Yields only properties that currently carry a binding expression.
                if (BindingOperations.IsDataBound(element, entry.Property))
                    yield return entry.Property;
            }
        }

        /// <summary>
        /// Gets the win32 window.
        /// </summary>
        /// <param name="parent">The parent.</param>
        public static Wpf32Window GetWin32Window(this Window parent)
        {
            return new Wpf32Window(parent);
        }

        /// <summary>
        /// Wraps a WPF window so Windows Forms dialogs can use it as owner and other code can run
        /// work on its UI thread.
        /// </summary>
        public class Wpf32Window : IInvokeWindow, System.Windows.Forms.IWin32Window
        {
            /// <summary>
            /// Gets the window handle.
            /// </summary>
            public IntPtr Handle { get; private set; }

            /// <summary>
            /// Gets the WPF window.
            /// </summary>
            public Window WpfWindow { get; private set; }

            /// <summary>
            /// Gets the interop helper.
            /// </summary>
            public WindowInteropHelper Helper { get; private set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="Wpf32Window"/> class.
            /// </summary>
            /// <param name="wpfWindow">The WPF window.</param>
            public Wpf32Window(Window wpfWindow)
            {
                this.WpfWindow = wpfWindow;
                this.Helper = new WindowInteropHelper(wpfWindow);
                // The handle is read once here. It is zero if the window has no native handle yet,
                // and it is not updated later.
                this.Handle = this.Helper.Handle;
            }

            #region IInvokeWindow Member

            public void ExecWindowThread(System.Action action)
            {
                // Runs the action synchronously on the window's dispatcher thread and blocks the
                // caller until it finishes.
                this.WpfWindow.Dispatcher.Invoke(action);
            }

            #endregion
        }
    }
}
