using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace RendaNia.UIComponents
{
    /// <summary>
    /// Message box with the arguments of System.Windows.MessageBox.Show, shown modal to its owner
    /// and centred on it (on the screen when the owner is null).
    /// </summary>
    public static class CustomMessageBox
    {
        /// <summary>
        /// Returns the result of the clicked button. Enter gives defaultResult (the first button when
        /// no button has it). Escape gives Cancel, or OK in an OK-only box, and does nothing in a
        /// Yes/No box; closing the window gives the same, or None in a Yes/No box.
        /// </summary>
        public static MessageBoxResult Show(Window owner, String message, String caption, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            Window box = new Window();
            box.Title = caption;
            box.SizeToContent = SizeToContent.WidthAndHeight;
            box.ResizeMode = ResizeMode.NoResize;
            box.ShowInTaskbar = false;
            if (owner != null)
            {
                box.Owner = owner;
                box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
                box.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            MessageBoxResult[] results;
            switch (buttons)
            {
                case MessageBoxButton.OKCancel: results = new MessageBoxResult[] { MessageBoxResult.OK, MessageBoxResult.Cancel }; break;
                case MessageBoxButton.YesNo: results = new MessageBoxResult[] { MessageBoxResult.Yes, MessageBoxResult.No }; break;
                case MessageBoxButton.YesNoCancel: results = new MessageBoxResult[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel }; break;
                default: results = new MessageBoxResult[] { MessageBoxResult.OK }; break;
            }

            // The box closed without a click gives the result that Escape gives.
            MessageBoxResult chosen = MessageBoxResult.None;
            StackPanel buttonPanel = new StackPanel();
            buttonPanel.Orientation = Orientation.Horizontal;
            buttonPanel.HorizontalAlignment = HorizontalAlignment.Right;
            buttonPanel.Margin = new Thickness(0, 12, 0, 0);
            Button focused = null;
            foreach (MessageBoxResult result in results)
            {
                Button button = new Button();
                button.Content = result.ToString();
                button.MinWidth = 75;
                button.Margin = new Thickness(8, 0, 0, 0);
                MessageBoxResult buttonResult = result;
                button.Click += delegate(object sender, RoutedEventArgs e) { chosen = buttonResult; box.Close(); };
                if (result == defaultResult || focused == null)
                {
                    if (focused != null)
                        focused.IsDefault = false;
                    button.IsDefault = true;
                    focused = button;
                }
                if (result == MessageBoxResult.Cancel || buttons == MessageBoxButton.OK)
                {
                    button.IsCancel = true;
                    chosen = result;
                }
                buttonPanel.Children.Add(button);
            }
            // Focus on the default button, so that Enter also gives the default result.
            FocusManager.SetFocusedElement(box, focused);

            DockPanel content = new DockPanel();
            content.Margin = new Thickness(12);
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            content.Children.Add(buttonPanel);
            Icon icon = GetIcon(image);
            if (icon != null)
            {
                System.Windows.Controls.Image iconImage = new System.Windows.Controls.Image();
                iconImage.Source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                iconImage.Width = 32;
                iconImage.Height = 32;
                iconImage.Margin = new Thickness(0, 0, 12, 0);
                iconImage.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(iconImage, Dock.Left);
                content.Children.Add(iconImage);
            }
            TextBlock messageBlock = new TextBlock();
            messageBlock.Text = message;
            messageBlock.TextWrapping = TextWrapping.Wrap;
            messageBlock.MaxWidth = 400;
            messageBlock.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(messageBlock);
            box.Content = content;

            box.ShowDialog();
            return chosen;
        }

        private static Icon GetIcon(MessageBoxImage image)
        {
            switch (image)
            {
                case MessageBoxImage.Error: return SystemIcons.Error;
                case MessageBoxImage.Question: return SystemIcons.Question;
                case MessageBoxImage.Warning: return SystemIcons.Warning;
                case MessageBoxImage.Information: return SystemIcons.Information;
                default: return null;
            }
        }
    }
}
