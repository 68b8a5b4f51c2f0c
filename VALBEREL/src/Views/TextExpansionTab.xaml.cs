/*
 * A WPF control that shows two lists behind one shared search box and one add button. The first is
 * keyboard text-expansion items from a TextExpansionService obtained from the running App; the
 * second is voice snippets from SnippetService.Instance. The _isVoiceTabActive flag decides which
 * list search, add and refresh act on; the tab handlers swap panels, underline brushes and the add
 * button label, then re-filter. Every add, edit or delete goes through a modal dialog, calls the
 * matching service and reloads that list from the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VALBEREL.Models;
using VALBEREL.Services;

namespace VALBEREL.Views
{
    public partial class TextExpansionTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Stays null unless Loaded finds an App that supplies one; every keyboard action checks it
        /// and quietly does nothing when it is missing.
        /// </summary>
        private TextExpansionService? _service;
        /// <summary>
        /// Snapshot taken by RefreshList; ApplyFilter reads only this list, so service changes show
        /// up only after another RefreshList.
        /// </summary>
        private List<TextExpansionItem> _allItems = new();
        /// <summary>
        /// Starts false, so search and add target the keyboard list until TabVoice_Click sets it.
        /// </summary>
        private bool _isVoiceTabActive;

        public TextExpansionTab()
        {
            InitializeComponent();
            Loaded += TextExpansionTab_Loaded;
        }

        private void TextExpansionTab_Loaded(object sender, RoutedEventArgs e)
        {
            // The service is fetched only when the current application object is App; otherwise
            // the keyboard list stays unfilled.
            if (System.Windows.Application.Current is App app)
            {
                _service = app.GetTextExpansionService();
                if (_service != null)
                {
                    EnableToggle.IsChecked = _service.IsEnabled;
                    RefreshList();
                }
            }
            
            // Snippets load whether or not a keyboard service was found, because they come from
            // the singleton; with the flag still false this sets only their ItemsSource, not
            // visibility.
            LoadVoiceSnippets();
        }

        #region Tab Switching

        private void TabKeyboard_Click(object sender, RoutedEventArgs e)
        {
            _isVoiceTabActive = false;
            KeyboardPanel.Visibility = Visibility.Visible;
            VoiceSnippetsPanel.Visibility = Visibility.Collapsed;
            
            // Show appropriate content for keyboard tab
            ItemsListBox.Visibility = _allItems.Count > 0 || !string.IsNullOrEmpty(SearchBox.Text) 
                ? Visibility.Visible : Visibility.Collapsed;
            VoiceSnippetsList.Visibility = Visibility.Collapsed;
            VoiceEmptyState.Visibility = Visibility.Collapsed;
            
            // FindResource throws if the brush key is missing, unlike the TryFindResource lookups
            // used for delete prompts.
            TabKeyboardUnderline.Background = (System.Windows.Media.Brush)FindResource("AccentPrimaryBrush");
            TabVoiceUnderline.Background = System.Windows.Media.Brushes.Transparent;
            
            // Update UI for keyboard tab
            KeyboardTogglePanel.Visibility = Visibility.Visible;
            // The label changes because AddButton_Click routes by the same flag.
            AddButton.Content = FindResource("TextExpansion_Add");
            
            // ApplyFilter recomputes the list, empty-state and help visibility, replacing the
            // provisional list visibility set above.
            ApplyFilter();
        }

        private void TabVoice_Click(object sender, RoutedEventArgs e)
        {
            _isVoiceTabActive = true;
            KeyboardPanel.Visibility = Visibility.Collapsed;
            VoiceSnippetsPanel.Visibility = Visibility.Visible;
            
            // Hide keyboard items list
            ItemsListBox.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            
            TabKeyboardUnderline.Background = System.Windows.Media.Brushes.Transparent;
            TabVoiceUnderline.Background = (System.Windows.Media.Brush)FindResource("AccentPrimaryBrush");
            
            // Update UI for voice tab
            KeyboardTogglePanel.Visibility = Visibility.Collapsed;
            AddButton.Content = FindResource("Snippets_Add");
            
            // Re-reads the singleton on each tab switch and applies whatever text is already in
            // the shared search box.
            LoadVoiceSnippets();
        }

        #endregion

        #region Keyboard Shortcuts Tab

        public void RefreshList()
        {
            if (_service == null) return;

            _allItems = _service.Items.ToList();
            
            // While the voice tab is shown only the cache is refreshed; the keyboard tab
            // re-filters it when clicked.
            if (!_isVoiceTabActive)
            {
                ApplyFilter();
            }
        }

        private void ApplyFilter()
        {
            // Trimming means whitespace-only input counts as no search; matching is a
            // case-insensitive substring test.
            var searchText = SearchBox.Text.Trim().ToLowerInvariant();

            var filtered = _allItems.AsEnumerable();

            if (!string.IsNullOrEmpty(searchText))
            {
                // A null Description simply fails to match instead of throwing.
                filtered = filtered.Where(x =>
                    x.Trigger.ToLowerInvariant().Contains(searchText) ||
                    x.ExpandedText.ToLowerInvariant().Contains(searchText) ||
                    (x.Description?.ToLowerInvariant().Contains(searchText) ?? false));
            }

            // Most-used first, ties by trigger: usage 5 "b", 2 "c", 2 "a" displays as b, a, c.
            var result = filtered
                .OrderByDescending(x => x.UsageCount)
                .ThenBy(x => x.Trigger)
                .ToList();

            ItemsListBox.ItemsSource = result;

            var isEmpty = result.Count == 0;
            EmptyState.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
            ItemsListBox.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;
            // The help section appears only when there are no items at all, not when a search
            // merely finds nothing.
            HowItWorksSection.Visibility = isEmpty && string.IsNullOrEmpty(searchText)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The search text survives tab switches, so each tab click re-applies it to the newly
        /// shown list.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isVoiceTabActive)
            {
                ApplyVoiceFilter();
            }
            else
            {
                ApplyFilter();
            }
        }

        private void EnableToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_service != null)
            {
                // IsChecked is nullable; == true turns both false and null into disabled.
                _service.IsEnabled = EnableToggle.IsChecked == true;
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isVoiceTabActive)
            {
                AddVoiceSnippet();
            }
            else
            {
                var dialog = new TextExpansionDialog();
                // GetWindow returns null when the control is not hosted in a window, in which case
                // the dialog opens without an owner.
                var parentWindow = Window.GetWindow(this);
                if (parentWindow != null)
                {
                    dialog.Owner = parentWindow;
                }
                // Both an accepted dialog and a non-null Result are needed before anything is
                // saved.
                if (dialog.ShowDialog() == true && dialog.Result != null)
                {
                    _service?.AddItem(dialog.Result);
                    RefreshList();
                }
            }
        }

        private void Item_Click(object sender, MouseButtonEventArgs e)
        {
            // The item id comes from the clicked element's Tag, and the item is fetched from the
            // service by that id.
            if (sender is FrameworkElement element && element.Tag is string id)
            {
                var item = _service?.GetItem(id);
                if (item != null)
                {
                    var dialog = new TextExpansionDialog
                    {
                        Owner = Window.GetWindow(this)
                    };
                    dialog.SetItem(item);
                    
                    if (dialog.ShowDialog() == true && dialog.Result != null)
                    {
                        _service?.UpdateItem(dialog.Result);
                        RefreshList();
                    }
                }
            }
        }

        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            // Marking the event handled first stops this Click from routing further up, even when
            // no matching item exists.
            e.Handled = true;
            if (sender is System.Windows.Controls.Button button && button.Tag is string id)
            {
                var item = _service?.GetItem(id);
                if (item != null)
                {
                    // A localized prompt is used when the key resolves to a string; otherwise the
                    // fallback names the trigger.
                    var confirmText = TryFindResource("TextExpansion_DeleteConfirm") as string 
                        ?? $"Delete \"{item.Trigger}\"?";
                    var parentWindow = Window.GetWindow(this);
                    // With no parent window the confirmation cannot be shown, so the delete is
                    // skipped entirely.
                    if (parentWindow != null && CustomDialog.ShowConfirm(parentWindow, "Удалить запись", confirmText, "Удалить", "Отмена"))
                    {
                        _service?.DeleteItem(id);
                        RefreshList();
                    }
                }
            }
        }

        #endregion

        #region Voice Snippets Tab

        private void LoadVoiceSnippets()
        {
            ApplyVoiceFilter();
        }

        private void ApplyVoiceFilter()
        {
            var searchText = SearchBox.Text.Trim().ToLowerInvariant();
            
            // Copied to a list so filtering and sorting never touch the singleton's collection.
            var snippets = SnippetService.Instance.Snippets.ToList();
            
            if (!string.IsNullOrEmpty(searchText))
            {
                snippets = snippets.Where(s => 
                    s.Trigger.ToLowerInvariant().Contains(searchText) ||
                    s.ExpandedText.ToLowerInvariant().Contains(searchText) ||
                    (s.Description?.ToLowerInvariant().Contains(searchText) ?? false)).ToList();
            }
            
            // Never-used snippets sort by creation time: one created today and never used comes
            // before one last used yesterday.
            var sortedSnippets = snippets.OrderByDescending(s => s.LastUsedAt ?? s.CreatedAt).ToList();
            
            VoiceSnippetsList.ItemsSource = sortedSnippets;
            
            // Update empty state and visibility for voice tab
            if (_isVoiceTabActive)
            {
                var isEmpty = sortedSnippets.Count == 0;
                VoiceEmptyState.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
                VoiceSnippetsList.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;
                VoiceHowItWorksSection.Visibility = isEmpty && string.IsNullOrEmpty(searchText)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void AddVoiceSnippet()
        {
            var dialog = new SnippetEntryDialog();
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                dialog.Owner = parentWindow;
            }
            
            // Unlike the keyboard path, there is no result-object check here; the dialog's fields
            // go straight to AddSnippet.
            if (dialog.ShowDialog() == true)
            {
                SnippetService.Instance.AddSnippet(dialog.Trigger, dialog.ExpandedText, dialog.Description);
                LoadVoiceSnippets();
            }
        }

        private void EditVoiceSnippet_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button && button.Tag is string snippetId)
            {
                // Linear lookup by id; if the snippet has disappeared, the click does nothing.
                var snippet = SnippetService.Instance.Snippets.FirstOrDefault(s => s.Id == snippetId);
                if (snippet != null)
                {
                    // This constructor prefills the dialog from the snippet; Owner may be null
                    // here.
                    var dialog = new SnippetEntryDialog(snippet)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    
                    if (dialog.ShowDialog() == true)
                    {
                        // The original id is passed so the same record is updated even when the
                        // trigger text was edited.
                        SnippetService.Instance.UpdateSnippet(snippetId, dialog.Trigger, 
                            dialog.ExpandedText, dialog.Description);
                        LoadVoiceSnippets();
                    }
                }
            }
        }

        private void DeleteVoiceSnippet_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button && button.Tag is string snippetId)
            {
                var snippet = SnippetService.Instance.Snippets.FirstOrDefault(s => s.Id == snippetId);
                if (snippet != null)
                {
                    var confirmText = TryFindResource("Snippets_DeleteConfirm") as string 
                        ?? $"Delete \"{snippet.Trigger}\"?";
                    var parentWindow = Window.GetWindow(this);
                    if (parentWindow != null && CustomDialog.ShowConfirm(parentWindow, "Удалить сниппет", confirmText, "Удалить", "Отмена"))
                    {
                        // Reloading afterwards keeps the list and its empty state consistent with
                        // the service.
                        SnippetService.Instance.DeleteSnippet(snippetId);
                        LoadVoiceSnippets();
                    }
                }
            }
        }

        #endregion
    }
}
