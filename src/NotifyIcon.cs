/*
 * Wraps a Windows Forms tray icon in a WPF element so that a window's XAML can place, bind and
 * style it like any other element, although the element draws nothing itself. Setting the Text
 * property and changes to Visibility are copied onto the wrapped Forms icon. The icon's Forms
 * mouse events become WPF actions: a right click opens the context menu, and a double click raises
 * a bubbling routed event. The icon lives from the element's construction until the window that
 * holds it closes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace mibelia
{
    /// <summary>
    /// Puts the window into the tray: an element of the window's tree that owns a Windows Forms
    /// tray icon. The icon shows while the element is Visible, a right click opens the element's
    /// ContextMenu, a double click raises MouseDoubleClick, and Text is the icon's tooltip.
    /// </summary>
    public class NotifyIcon : FrameworkElement
    {
        /// <summary>
        /// Created together with the element and disposed only by the window's Closed handler that
        /// is hooked up on Loaded.
        /// </summary>
        private readonly Forms.NotifyIcon _icon = new Forms.NotifyIcon();

        public static readonly RoutedEvent MouseDoubleClickEvent = EventManager.RegisterRoutedEvent(
            "MouseDoubleClick", RoutingStrategy.Bubble, typeof(MouseButtonEventHandler), typeof(NotifyIcon));

        public event MouseButtonEventHandler MouseDoubleClick
        {
            add { AddHandler(MouseDoubleClickEvent, value); }
            remove { RemoveHandler(MouseDoubleClickEvent, value); }
        }

        /// <summary>
        /// The change callback copies each new value straight onto the Forms icon's tooltip, so a
        /// bound value shows at once.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(NotifyIcon),
            new PropertyMetadata(string.Empty, (d, e) => ((NotifyIcon)d)._icon.Text = (string)e.NewValue));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public NotifyIcon()
        {
            // The pack URI names App.ico as a resource of the application, and the stream is
            // closed once the Icon has been built from it.
            using (Stream icon = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/App.ico")).Stream)
                _icon.Icon = new System.Drawing.Icon(icon);
            // The icon is shown from construction on, before any Visibility has been applied;
            // OnPropertyChanged later brings it in line with Visibility.
            _icon.Visible = true;
            _icon.MouseClick += (sender, e) =>
            {
                // A right click without a ContextMenu does nothing, and so does a left click.
                if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
                    ContextMenu.IsOpen = true;
            };
            _icon.MouseDoubleClick += (sender, e) =>
            {
                // Any Forms button other than Left or Right, such as an extra side button, is
                // reported as Middle.
                MouseButton button = e.Button == Forms.MouseButtons.Left ? MouseButton.Left
                    : e.Button == Forms.MouseButtons.Right ? MouseButton.Right : MouseButton.Middle;
                // Environment.TickCount gives the event's timestamp in milliseconds, and the event
                // bubbles from this element up through the window's tree.
                RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, button) { RoutedEvent = MouseDoubleClickEvent });
            };
            // The window can only be found once the element is loaded into it; disposing the icon
            // on Closed takes it out of the tray.
            Loaded += (sender, e) => Window.GetWindow(this).Closed += (s, a) => _icon.Dispose();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Both Hidden and Collapsed hide the icon.
            if (e.Property == VisibilityProperty)
                _icon.Visible = Visibility == Visibility.Visible;
        }
    }
}
