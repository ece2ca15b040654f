/*
 * Editable WPF combo box that narrows its items to those starting with the typed text. Every key
 * release other than Up, Down, Escape or Return records the text box selection, refreshes the
 * default view of ItemsSource, and opens the drop-down. That view's Filter was set to
 * FilterPredicate when the source was assigned. When the drop-down closes with an item selected
 * and Escape was not the last key, ItemSelected is raised and the filter is cleared. Escape clears
 * the text and the filter.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;
using System.Reflection;
using System.Globalization;

namespace RendaNia.UIComponents
{
    public class AutoCompleteComboBox : ComboBox
    {
        public AutoCompleteComboBox()
        {
            IsEditable = true;
        }

        /// <summary>
        /// Looked up from the template on every access; this is null until a template has been
        /// applied.
        /// </summary>
        private TextBox EditableTextBox { get { return (TextBox)GetTemplateChild("PART_EditableTextBox"); } }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            DropDownClosed += new EventHandler(AutoCompleteComboBox_DropDownClosed);
            DropDownOpened += new EventHandler(AutoCompleteComboBox_DropDownOpened);
            EditableTextBox.KeyUp += new KeyEventHandler(EditableTextBox_KeyUp);
        }

        private void EditableTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if ((e.Key != Key.Up) && (e.Key != Key.Down) && (e.Key != Key.Escape) && (e.Key != Key.Return))
            {
                // Saves the selection so that FilterPredicate can ignore auto-completed text
                // selected after the caret.
                _start = ((TextBox)e.OriginalSource).SelectionStart;
                _length = ((TextBox)e.OriginalSource).SelectionLength;
                RefreshFilter();
            }
        }

        private void AutoCompleteComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // _userCancelled is reset when the drop-down opens and on any key except Escape, so
            // only a close right after Escape skips the event.
            if (!_userCancelled)
                if (SelectedItem != null)
                    if (ItemSelected != null)
                    {
                        ItemSelected(this, SelectedItem);
                        ClearFilter();
                    }
        }

        private void AutoCompleteComboBox_DropDownOpened(object sender, EventArgs e)
        {
            _userCancelled = false;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ClearFilter();
                _userCancelled = true;
            }
            else
                _userCancelled = false;
            base.OnPreviewKeyDown(e);
        }

        private void RefreshFilter()
        {
            if (ItemsSource != null)
            {
                ICollectionView view = (CollectionViewSource.GetDefaultView(ItemsSource));
                view.Refresh();
                IsDropDownOpen = true;
                FixSelection();
            }
        }

        private void FixSelection()
        {
            // Acts only when the whole non-empty text is selected. It then moves the selection
            // start to just after the first character.
            if ((EditableTextBox.Text.Length != 0) && (EditableTextBox.Text.Length == EditableTextBox.SelectionLength))
                EditableTextBox.SelectionStart = 1;
        }

        private void ClearFilter()
        {
            Text = string.Empty;
            _start = 0;
            _length = 0;
            ICollectionView view = (CollectionViewSource.GetDefaultView(ItemsSource));
            if (view != null)
                view.Refresh();
        }

        private bool FilterPredicate(object value)
        {
            if (value == null)
                return false;
            // With no text, every non-null item passes.
            if (Text.Length == 0)
                return true;
            string filter = Text;
            // Example: Text is "Apple" after typing "Ap", with _start 2 and _length 3. Since 2+3
            // equals 5, the filter becomes "Ap". If the selection does not reach the end, the
            // whole text is used.
            if ((_length > 0) && _start + _length == Text.Length)
                filter = filter.Substring(0, _start);
            // When TextSearch.TextPath names a property the item has, that property's value is
            // matched; otherwise the item's ToString is. The comparison is case-sensitive
            // (ignoreCase false) under the current culture.
            String textPath = TextSearch.GetTextPath(this);
            if (textPath != string.Empty)
            {
                PropertyInfo PI = value.GetType().GetProperty(textPath);
                if (PI != null)
                    return PI.GetValue(value, null).ToString().StartsWith(filter, false, CultureInfo.CurrentCulture);
            }
            return value.ToString().StartsWith(filter, false, CultureInfo.CurrentCulture);
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (newValue != null)
            {
                ICollectionView view = (CollectionViewSource.GetDefaultView(newValue));
                // Removing the filter with a new delegate instance works because delegates compare
                // equal by target and method.
                view.Filter += new Predicate<object>(FilterPredicate);
            }
            if (oldValue != null)
            {
                ICollectionView view = (CollectionViewSource.GetDefaultView(oldValue));
                view.Filter -= new Predicate<object>(FilterPredicate);
            }
            base.OnItemsSourceChanged(oldValue, newValue);
        }

        private bool _userCancelled;
        private int _start;
        private int _length;

        public delegate void ItemSelectedEvent(object sender, object selectedItem);
        public event ItemSelectedEvent ItemSelected;
    }
}
