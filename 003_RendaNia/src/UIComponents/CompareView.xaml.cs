/*
 * Dialog listing rows of name, old value and new value, with a state text for each row. The long
 * constructor sets all captions, plus the tooltip texts rows receive by default. CompareRows fills
 * in any empty tooltip text when a row is added. CompareRow derives each row's state: missing when
 * either value is null or empty, otherwise different or equal by string comparison. OK sets
 * DialogResult to true, which closes a window shown with ShowDialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace RendaNia.UIComponents
{
    /// <summary>
    /// Interaction logic for CompareView.xaml
    /// </summary>
    public partial class CompareView : Window
    {
        public CompareView()
        {
            InitializeComponent();
            CompareRowsData = new CompareRows();
            Init();
        }

        public CompareView(String title, String description, String nameColumnHeaderText, String oldValueHeaderText, String newValueHeaderText, String differenceText, String noDifferenceText, String missingText, String prompt, String okButtonContent, String cancelButtonContent)
        {
            InitializeComponent();
            Title = title;
            DescriptionTextBlock.Text = description;
            NameColumn.Header = nameColumnHeaderText;
            OldValueColumn.Header = oldValueHeaderText;
            NewValueColumn.Header = newValueHeaderText;
            PromptTextBlock.Text = prompt;
            OKButton.Content = okButtonContent;
            CancelButton.Content = cancelButtonContent;
            CompareRowsData = new CompareRows(differenceText, noDifferenceText, missingText);
            Init();
        }

        private void Init()
        {
            // Bound once here. ObservableCollection reports rows added later to the list, but
            // assigning a new CompareRowsData afterwards does not rebind it.
            listView.ItemsSource = CompareRowsData;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public CompareRows CompareRowsData { get; set; }
    }

    public class CompareRows : System.Collections.ObjectModel.ObservableCollection<CompareRow>
    {
        /// <summary>
        /// Defaults used by the parameterless constructor.
        /// </summary>
        String m_differenceTooltiptext = "Values differ";
        String m_noDifferenceTooltipText = "No difference";
        String m_missingTooltipText = "Missing";

        public CompareRows()
        { }

        public CompareRows(String differenceTooltipText, String noDifferenceTooltipText, String missingTooltipText)
        {
            m_differenceTooltiptext = differenceTooltipText;
            m_noDifferenceTooltipText = noDifferenceTooltipText;
            m_missingTooltipText = missingTooltipText;
        }

        /// <summary>
        /// This Add hides the base Add rather than overriding it. Only calls made through a
        /// CompareRows reference fill in the defaults; adding through Collection&lt;CompareRow&gt;
        /// or an interface skips them.
        /// </summary>
        public void Add(CompareRow item)
        {
            if (String.IsNullOrEmpty(item.DifferenceTooltipText))
                item.DifferenceTooltipText = m_differenceTooltiptext;
            if (String.IsNullOrEmpty(item.NoDifferenceTooltipText))
                item.NoDifferenceTooltipText = m_noDifferenceTooltipText;
            if (String.IsNullOrEmpty(item.MissingTooltipText))
                item.MissingTooltipText = m_missingTooltipText;
            base.Add(item);
        }
    }

    public class CompareRow
    {
        public CompareRow(String name, String oldValue, String newValue)
        {
            Name = name;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public CompareRow(String name, String oldValue, String newValue, String differenceTooltipText, String noDifferenceTooltipText, String missingTooltipText)
            : this(name, oldValue, newValue)
        {
            DifferenceTooltipText = differenceTooltipText;
            NoDifferenceTooltipText = noDifferenceTooltipText;
            MissingTooltipText = missingTooltipText;
        }

        public String Name { get; private set; }
        public String OldValue { get; private set; }
        public String NewValue { get; private set; }
        
        public bool Differences
        {
            get
            {
                // String == compares by value, and two nulls count as equal.
                if (OldValue == NewValue)
                    return false;
                else
                    return true;
            }
        }

        public bool OtherMissing
        {
            get
            {
                if (String.IsNullOrEmpty(OldValue))
                    return true;
                if (String.IsNullOrEmpty(NewValue))
                    return true;
                return false;
            }
        }

        public String DifferenceTooltipText { get; set; }
        public String NoDifferenceTooltipText { get; set; }
        public String MissingTooltipText { get; set; }
        public String StateText
        {
            get
            {
                // Missing takes precedence over difference: old "5" with new "" yields
                // MissingTooltipText even though the values differ.
                if (OtherMissing)
                    return MissingTooltipText;
                if (Differences)
                    return DifferenceTooltipText;
                return NoDifferenceTooltipText;
            }
        }
    }
}
