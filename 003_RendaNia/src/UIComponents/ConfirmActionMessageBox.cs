/*
 * Stores the owner, caption, message and buttons for a confirmation box, then passes them to
 * CustomMessageBox.Show with an exclamation icon and OK as the default result. The three-argument
 * constructor leaves the buttons as OK and Cancel.
 */
using System;
using System.Windows;

namespace RendaNia.UIComponents
{
    public class ConfirmActionMessageBox
    {
        Window m_owner;
        String m_message = String.Empty;
        String m_caption = String.Empty;
        MessageBoxButton m_buttons = MessageBoxButton.OKCancel;
        MessageBoxImage m_image = MessageBoxImage.Exclamation;
        MessageBoxResult m_defaultResult = MessageBoxResult.OK;

        public ConfirmActionMessageBox(Window owner, String caption, String message)
        {
            m_owner = owner;
            m_caption = caption;
            m_message = message;
        }

        public ConfirmActionMessageBox(Window owner, String caption, String message, MessageBoxButton buttons)
        {
            m_owner = owner;
            m_caption = caption;
            m_message = message;
            m_buttons = buttons;
        }

        public MessageBoxResult Show()
        {
            // Message is passed before caption here, the reverse of the constructor order.
            return CustomMessageBox.Show(m_owner, m_message, m_caption, m_buttons, m_image, m_defaultResult);
        }
    }
}
