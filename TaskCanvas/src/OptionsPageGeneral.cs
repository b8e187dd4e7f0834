/*
 * Builds the extension's general options page as a WPF panel inside an ElementHost, and hands that
 * host to the IDE through Window. The constructor creates the controls and calls Init, which
 * copies the stored GlobalSettings into them. OnApply maps the controls back and stores them
 * through TaskCanvasPackage.SetGlobalSettings, and OnClosed reruns Init so that unapplied edits
 * are thrown away. Combo box indices and GlobalSettings enum values are linked only by the
 * matching switch statements in Init and OnApply. The style is kept in a field because it is
 * edited in a separate dialog, not in a control.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using Microsoft.VisualStudio.Shell;

using WinForms = System.Windows.Forms;

namespace TaskCanvas
{
    /// <summary>
    /// The fixed Guid gives this page type a stable COM identity; changing it makes the page a
    /// different type to COM.
    /// </summary>
    [Guid(GuidList.guidPageGeneralString)]
    class OptionsPageGeneral : DialogPage
    {
        /// <summary>
        /// This is the root control handed to the IDE through Window; its Child is the WPF panel
        /// built in the constructor.
        /// </summary>
        ElementHost elementHost;
        ComboBox windowPositionList;
        ComboBox startupList;
        CheckBox confirmCloseControl;
        CheckBox saveStartupProjectsControl;
        CheckBox saveOpenDocumentsControl;
        CheckBox saveBranchControl;
        CheckBox outsideTaskStoreControl;
        Button styleButton;
        /// <summary>
        /// Holds the style text chosen in StyleDialog; Init loads it from settings, and OnApply is
        /// the only place that writes it back.
        /// </summary>
        string style;

        // constructor
        public OptionsPageGeneral()
        {
            try
            {
                elementHost = new ElementHost();

                StackPanel panel = new StackPanel();

                // Shared widths keep the two labelled rows aligned: every label is at least 110
                // wide, so both combo boxes start in the same column.
                var labelWidth = 110.0;
                var comboMinWidth = 220.0;


                StackPanel windowPositionPanel = new StackPanel();
                windowPositionPanel.Orientation = Orientation.Horizontal;
                windowPositionPanel.Margin = new Thickness(0, 0, 0, 10);
                Label windowPositionLabel = new Label();
                windowPositionLabel.MinWidth = labelWidth;
                windowPositionLabel.Margin = new Thickness(0, 0, 0, 0);
                windowPositionLabel.Padding = new Thickness(0, 3, 5, 0);
                windowPositionLabel.Content = "Window position:";
                windowPositionPanel.Children.Add(windowPositionLabel);
                windowPositionList = new ComboBox();
                windowPositionList.MinWidth = comboMinWidth;
                // Item order matters: index 0 means Standard and index 1 means Floating in both
                // Init and OnApply, so adding or reordering items needs both switches changed.
                windowPositionList.Items.Add("Standard document tab");
                windowPositionList.Items.Add("Floating window");
                windowPositionPanel.Children.Add(windowPositionList);
                panel.Children.Add(windowPositionPanel);


                StackPanel startupPanel = new StackPanel();
                startupPanel.Orientation = Orientation.Horizontal;
                startupPanel.Margin = new Thickness(0, 0, 0, 10);
                Label startupLabel = new Label();
                startupLabel.MinWidth = labelWidth;
                startupLabel.Margin = new Thickness(0, 0, 0, 0);
                startupLabel.Padding = new Thickness(0, 3, 5, 0);
                startupLabel.Content = "Startup:";
                startupPanel.Children.Add(startupLabel);
                startupList = new ComboBox();
                startupList.MinWidth = comboMinWidth;
                // Indices 0, 1 and 2 map to Auto, AutoWithTasks and Manual in both Init and
                // OnApply; keep this order in step with both switches.
                startupList.Items.Add("Automatic on solution opening");
                startupList.Items.Add("Automatic for solutions with tasks");
                startupList.Items.Add("Manual");
                startupPanel.Children.Add(startupList);
                panel.Children.Add(startupPanel);

                // Each check box below maps one to one onto a boolean of the same meaning in
                // GlobalSettings, set in Init and read in OnApply.
                confirmCloseControl = new CheckBox();
                confirmCloseControl.Margin = new Thickness(0, 3, 0, 0);
                confirmCloseControl.Content = "Confirm before closing";
                panel.Children.Add(confirmCloseControl);

                saveOpenDocumentsControl = new CheckBox();
                saveOpenDocumentsControl.Margin = new Thickness(0, 10, 0, 0);
                saveOpenDocumentsControl.Content = "For each task, maintain open documents";
                panel.Children.Add(saveOpenDocumentsControl);

                saveStartupProjectsControl = new CheckBox();
                saveStartupProjectsControl.Margin = new Thickness(0, 10, 0, 0);
                saveStartupProjectsControl.Content = "For each task, maintain startup projects configuration";
                panel.Children.Add(saveStartupProjectsControl);

                saveBranchControl = new CheckBox();
                saveBranchControl.Margin = new Thickness(0, 10, 0, 0);
                saveBranchControl.Content = "For each task, maintain Git branch";
                panel.Children.Add(saveBranchControl);

                outsideTaskStoreControl = new CheckBox();
                outsideTaskStoreControl.Margin = new Thickness(0, 10, 0, 0);
                outsideTaskStoreControl.Content = "Store task information outside the solution directory";
                panel.Children.Add(outsideTaskStoreControl);


                styleButton = new Button();
                styleButton.Margin = new Thickness(0, 10, 0, 0);
                styleButton.MinHeight = 23;
                styleButton.MinWidth = 75;
                styleButton.Padding = new Thickness(10, 0, 10, 0);
                styleButton.HorizontalAlignment = HorizontalAlignment.Left;
                styleButton.Content = "Style...";
                // The style picked through this button reaches the stored settings only when the
                // page is applied.
                styleButton.Click += OnStyle;

                panel.Children.Add(styleButton);


                elementHost.Child = panel;

                // Init must run after every control exists, because it sets their selection and
                // check state.
                Init();
            }
            catch (Exception e)
            {
                // A failure while building the page is reported to ExceptionHandler instead of
                // escaping the constructor; fields not yet assigned by then stay null.
                ExceptionHandler.UnhandledException(e);
            }
        }

        void OnStyle(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the current, possibly unapplied, style, and the field changes
            // only when the dialog returns true; cancelling the Options dialog later resets it
            // through OnClosed and Init.
            var dialog = new StyleDialog(style, TaskCanvasPackage.GetVSVersion());
            dialog.Owner = Application.Current.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (dialog.ShowDialog().GetValueOrDefault())
                style = dialog.GetStyle();
        }

        // Window property returning IWin32Window, return ElementHost here
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        override protected WinForms.IWin32Window Window
        {
            // Always returns the one ElementHost built in the constructor, so the controls keep
            // their state between requests until Init resets them.
            get
            {
                return elementHost;
            }
        }

        // Called when page is closed and on initialization
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Reloading from the stored settings discards edits that were never applied, so
                // reopening the page shows the saved values.
                Init();
            }
            catch (Exception ex)
            {
                ExceptionHandler.UnhandledException(ex);
            }
        }

        // Called when changes made to this page should be applied
        protected override void OnApply(PageApplyEventArgs e)
        {
            try
            {
                // The default covers a SelectedIndex that matches no case; for example, -1
                // (nothing selected) is saved as Standard.
                GlobalSettings.TabPosition tabPosition = GlobalSettings.TabPosition.Standard;
                switch (windowPositionList.SelectedIndex)
                {
                    case 0:
                        tabPosition = GlobalSettings.TabPosition.Standard;
                        break;
                    case 1:
                        tabPosition = GlobalSettings.TabPosition.Floating;
                        break;
                }

                // As above, any index outside 0 to 2, including -1, is saved as Auto.
                GlobalSettings.Startup startup = GlobalSettings.Startup.Auto;
                switch (startupList.SelectedIndex)
                {
                    case 0:
                        startup = GlobalSettings.Startup.Auto;
                        break;
                    case 1:
                        startup = GlobalSettings.Startup.AutoWithTasks;
                        break;
                    case 2:
                        startup = GlobalSettings.Startup.Manual;
                        break;
                }

                // Only the fields this page shows are overwritten; any other fields of the fetched
                // settings object are passed back to SetGlobalSettings as they were read.
                GlobalSettings o = TaskCanvasPackage.GetGlobalSettings();
                o.tabPosition = tabPosition;
                o.startup = startup;
                // IsChecked is a nullable bool, and the cast relies on each box holding true or
                // false, which Init's bool assignments and clicks on a two-state box keep.
                o.confirmClose = (bool)confirmCloseControl.IsChecked;
                o.saveOpenDocuments = (bool)saveOpenDocumentsControl.IsChecked;
                o.saveStartupProjects = (bool)saveStartupProjectsControl.IsChecked;
                o.saveBranch = (bool)saveBranchControl.IsChecked;
                o.outsideTaskStore = (bool)outsideTaskStoreControl.IsChecked;
                o.style = style;
                TaskCanvasPackage.SetGlobalSettings(o);

                // base.OnApply runs only after the settings are stored; if storing throws, it is
                // skipped and the exception goes to ExceptionHandler.
                base.OnApply(e);
            }
            catch (Exception ex)
            {
                ExceptionHandler.UnhandledException(ex);
            }
        }

        void Init()
        {
            GlobalSettings o = TaskCanvasPackage.GetGlobalSettings();

            // A stored value that matches no case leaves the combo box's previous selection
            // unchanged; the startup switch below works the same way.
            switch (o.tabPosition)
            {
                case GlobalSettings.TabPosition.Standard:
                    windowPositionList.SelectedIndex = 0;
                    break;
                case GlobalSettings.TabPosition.Floating:
                    windowPositionList.SelectedIndex = 1;
                    break;
            }

            switch (o.startup)
            {
                case GlobalSettings.Startup.Auto:
                    startupList.SelectedIndex = 0;
                    break;
                case GlobalSettings.Startup.AutoWithTasks:
                    startupList.SelectedIndex = 1;
                    break;
                case GlobalSettings.Startup.Manual:
                    startupList.SelectedIndex = 2;
                    break;
            }

            confirmCloseControl.IsChecked = o.confirmClose;
            saveOpenDocumentsControl.IsChecked = o.saveOpenDocuments;
            saveStartupProjectsControl.IsChecked = o.saveStartupProjects;
            saveBranchControl.IsChecked = o.saveBranch;
            outsideTaskStoreControl.IsChecked = o.outsideTaskStore;
            // This also resets any style chosen since the last apply, which is what makes OnClosed
            // discard an unapplied style.
            style = o.style;
        }
    }
}
