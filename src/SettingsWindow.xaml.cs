/*
 * Settings dialog that shows the install path and lets the user run the launcher self-update check
 * by hand.
 */
using System;
using System.Windows;

namespace BravaNex
{
    public partial class SettingsWindow : Window
    {
        private readonly Window _mainWindow;

        public SettingsWindow(string installPath, Window mainWindow)
        {
            InitializeComponent();
            // Kept only to be handed to the update check, which receives the main window rather
            // than this dialog.
            _mainWindow = mainWindow;
            InstallPathText.Text = installPath;
        }

        // ruční kontrola aktualizace launcheru
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops a second check from starting while one is being awaited; finally re-enables
            // the button after success or failure.
            UpdateButton.IsEnabled = false;
            try
            {
                await LauncherSelfUpdate.CheckAndUpdateAsync(_mainWindow);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kontrola aktualizace selhala: " + ex.Message, "Aktualizace",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                UpdateButton.IsEnabled = true;
            }
        }
    }
}
