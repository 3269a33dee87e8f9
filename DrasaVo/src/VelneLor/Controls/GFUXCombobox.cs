/*
 * Wraps an inner combo box named cbo in a user control and adds dependency properties for a
 * command, brush and text tied to the no-selection state, plus selection and item properties. The
 * SelectedIndex, SelectedItem and ItemsSource setters store the value as a dependency property and
 * then push it into cbo, so that forwarding happens only when these C# setters are called.
 * ItemsSource copies a list into cbo's items, and SelectedItem then searches those copied items.
 */
using CybeDex;
using Enums = CybeDex.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelneLor.Controls
{
    /// <summary>
    /// Interaction logic for GFUXCombobox.xaml
    /// </summary>
    public partial class GFUXCombobox : UserControl
    {
        public GFUXCombobox()
        {
            // Builds the XAML content, including cbo, which every forwarding setter and Items
            // read, so it must run before any of them.
            InitializeComponent();
        }

        public ICommand NonselectionCommand
        {
            get { return (ICommand)GetValue(NonselectionCommandProperty); }
            set { SetValue(NonselectionCommandProperty, value); }
        }

        public Brush NonselectionForeground
        {
            get { return (Brush)GetValue(NonselectionForegroundProperty); }
            set { SetValue(NonselectionForegroundProperty, value); }
        }

        public string NonselectionText
        {
            get { return (string)GetValue(NonselectionTextProperty); }
            set { SetValue(NonselectionTextProperty, value); }
        }

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set
            {
                SetValue(SelectedIndexProperty, value);
                // The stored value and cbo's selection are written separately, so they stay in
                // step only through this setter.
                cbo.SelectedIndex = value;
            }
        }

        public Object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set
            {
                // The value is stored even when no item below matches, and in that case cbo keeps
                // its previous selection.
                SetValue(SelectedItemProperty, value);
                for (int i = 0; i < cbo.Items.Count; i++)
                {
                    VPNServer server = cbo.Items[i] as VPNServer;
                    if (server != null)
                    {
                        // Servers match by Location alone, so the first VPNServer whose Location
                        // equals the value's is selected.
                        if (value is VPNServer && server.Location == ((VPNServer)value).Location)
                        {
                            cbo.SelectedIndex = i;
                            return;
                        }
                    }
                    else if (cbo.Items[i] is Enums.Protocol && value is Enums.Protocol && (Enums.Protocol)cbo.Items[i] == (Enums.Protocol)value)
                    {
                        // Reached for a Protocol item equal to the value; with two protocol items
                        // where the value equals the second, the loop stops at i = 1.
                        cbo.SelectedIndex = i;
                        return;
                    }
                }
            }
        }

        public String DisplayMemberPath
        {
            get { return (String)GetValue(DisplayMemberPathProperty); }
            set { SetValue(DisplayMemberPathProperty, value); }
        }

        public ItemCollection Items
        {
            // Returns cbo's live collection, so changes made through it alter the shown items and
            // what SelectedItem searches.
            get { return cbo.Items; }
        }

        public IList ItemsSource
        {
            get { return (IList)GetValue(ItemsSourceProperty); }
            set
            {
                SetValue(ItemsSourceProperty, value);
                // The inner list is refilled with the items at the time of setting, so SelectedItem
                // can search and select them by index.
                cbo.Items.Clear();
                // Items are copied once, so later changes to the passed list do not reach cbo; a
                // null list throws here, after SetValue and Clear have already run.
                foreach (var item in value)
                {
                    cbo.Items.Add(item);
                }
            }
        }

        // Dependency properties
        public static readonly DependencyProperty NonselectionCommandProperty = DependencyProperty.Register("NonselectionCommand", typeof(ICommand), typeof(GFUXCombobox), new PropertyMetadata(null));
        public static readonly DependencyProperty NonselectionForegroundProperty = DependencyProperty.Register("NonselectionForeground", typeof(Brush), typeof(GFUXCombobox), new PropertyMetadata(null));
        public static readonly DependencyProperty NonselectionTextProperty = DependencyProperty.Register("NonselectionText", typeof(String), typeof(GFUXCombobox), new PropertyMetadata(null));
        /// <summary>
        /// SelectedIndex defaults to 0, while every other property here defaults to null.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(GFUXCombobox), new PropertyMetadata(0));
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(Object), typeof(GFUXCombobox), new PropertyMetadata(null));
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IList), typeof(GFUXCombobox), new PropertyMetadata(null));
        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register("DisplayMemberPath", typeof(String), typeof(GFUXCombobox), new PropertyMetadata(null));
    }
}
