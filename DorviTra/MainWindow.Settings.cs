/*
 * Builds a modal settings dialog entirely in code, prefilling its controls from the shared
 * settings object, and wires each button to act on that same object. The password and recovery-key
 * buttons save settings as soon as they succeed. Business name, footer, auto-lock minutes and the
 * password checkbox are only written when Save Settings is clicked. Save checks the checkbox
 * against the current security state, then copies the business name back to the main window and
 * closes the dialog.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviTra.Services;

namespace DorviTra;

public partial class MainWindow
{
    /// <summary>
    /// Every control is created before the dialog window. The handlers capture the dialog variable
    /// and only run after ShowDialog opens it, so they can use it as the owner of prompts and
    /// message boxes.
    /// </summary>
    private void SettingsButton_Click(object s, RoutedEventArgs e)
    {
        TextBox nameBox = new() { Text = settings.BusinessName, MinWidth=390, Margin = new Thickness(0, 5, 0, 10) },
            footerBox = new() { Text = settings.ReportFooter, MinWidth = 390, Height = 60, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 10) };
        TextBox locationBox = new() { Text=AppPaths.Root, MinWidth=390, IsReadOnly=true, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,5,0,8) };
        Button openData = new() { Content = "Open Data Folder", Padding = new Thickness(14, 7, 14, 7), HorizontalAlignment=HorizontalAlignment.Left };
        CheckBox enabled = new() { Content="Require an application password", IsChecked=settings.SecurityEnabled, Margin=new Thickness(0,8,0,8) };
        // Only these six values are offered. If the stored minutes value is none of them, no item
        // starts selected, and Save then stores 15 because SelectedItem is not an int.
        ComboBox minutes = new()
        {
            Width=170,
            HorizontalAlignment=HorizontalAlignment.Left,
            ItemsSource=new[] { 0, 5, 10, 15, 30, 60 },
            SelectedItem=settings.AutoLockMinutes,
            Margin=new Thickness(0,5,0,10)
        };
        // The caption reflects the security state when the dialog opens. The recovery button's
        // caption is also rewritten by the handlers below after a key is created.
        Button password = new() { Content=settings.SecurityEnabled ? "Change Password" : "Set Password", Padding=new Thickness(14,7,14,7) };
        Button recovery = new() { Content=string.IsNullOrWhiteSpace(settings.RecoveryKeyHash)?"Create Recovery Key":"Replace Recovery Key", Padding=new Thickness(14,7,14,7) };
        Button backup = new() { Content="Create Encrypted Backup", Padding=new Thickness(14,7,14,7) };
        Button restore = new() { Content="Restore Encrypted Backup", Padding=new Thickness(14,7,14,7) };
        Button sample = new() { Content="Install Sample Data", Padding=new Thickness(14,7,14,7) };
        Button securityLog = new() { Content="Open Security Log", Padding=new Thickness(14,7,14,7) };
        Button save = new() { Content="Save Settings", Padding=new Thickness(16,8,16,8), HorizontalAlignment=HorizontalAlignment.Right, Margin=new Thickness(0,15,0,0) };
        WrapPanel securityActions = new();
        securityActions.Children.Add(password);
        securityActions.Children.Add(recovery);
        securityActions.Children.Add(backup);
        securityActions.Children.Add(restore);
        securityActions.Children.Add(securityLog);
        securityActions.Children.Add(sample);

        StackPanel content = new() { Margin=new Thickness(24), MaxWidth=560 };
        content.Children.Add(new TextBlock { Text="Settings & Security Center", FontSize=22, FontWeight=FontWeights.SemiBold, Margin=new Thickness(0,0,0,15) });
        content.Children.Add(new TextBlock { Text="Business name" }); content.Children.Add(nameBox);
        content.Children.Add(new TextBlock { Text="Default report footer" }); content.Children.Add(footerBox);
        content.Children.Add(new Separator { Margin=new Thickness(0,8,0,12) });
        content.Children.Add(new TextBlock { Text="Client data storage", FontSize=17, FontWeight=FontWeights.SemiBold });
        content.Children.Add(new TextBlock { Text=AppPaths.LocationSource+". The installer controls this location; all database, evidence, floor-plan, export, backup, settings, and log files use this folder.", TextWrapping=TextWrapping.Wrap, Foreground=Brushes.DimGray, Margin=new Thickness(0,5,0,0) });
        content.Children.Add(locationBox);
        content.Children.Add(openData);
        content.Children.Add(new Separator { Margin=new Thickness(0,14,0,12) });
        content.Children.Add(new TextBlock { Text="Application security", FontSize=17, FontWeight=FontWeights.SemiBold });
        content.Children.Add(enabled);
        content.Children.Add(new TextBlock { Text="Automatically lock after this many inactive minutes (0 disables auto-lock)" });
        content.Children.Add(minutes);
        content.Children.Add(securityActions);
        content.Children.Add(new TextBlock { Text="Encrypted backups protect the database, photographs, and floor plans with AES-256-GCM. Forgotten backup passwords cannot be recovered.", TextWrapping=TextWrapping.Wrap, Foreground=Brushes.DimGray, Margin=new Thickness(0,10,0,0) });
        content.Children.Add(save);

        // The ScrollViewer lets the stacked content scroll when it is taller than the fixed
        // 760-pixel window.
        Window dialog = new() { Title="Settings & Security Center", Owner=this, WindowStartupLocation=WindowStartupLocation.CenterOwner, Width=650, Height=760, Content=new ScrollViewer { Content=content } };
        openData.Click += (_,__) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",AppPaths.Root) { UseShellExecute=true });
        // A null result from the prompt means the user cancelled, so nothing changes. Otherwise
        // SetPassword returns a fresh recovery key, the checkbox is ticked to match, and settings
        // are saved at once, independent of Save Settings.
        password.Click += (_,__) =>
        {
            string? next=SecurityService.PromptPassword(dialog,"Set Application Password","Use a strong, memorable password. A new recovery key will be created.",true);
            if (next is null) return;
            string recoveryKey=SecurityService.SetPassword(settings,next);
            enabled.IsChecked=true;
            SettingsService.Save(settings); SecurityService.Log("Application password changed","");
            recovery.Content="Replace Recovery Key";
            ShowRecoveryKey(dialog,recoveryKey,"Application Recovery Key");
        };
        recovery.Click += (_,__) =>
        {
            // A recovery key is only replaced while a password exists, and only after the current
            // password passes Verify.
            if (!settings.SecurityEnabled) { MessageBox.Show(dialog,"Set an application password first."); return; }
            string? current=SecurityService.PromptPassword(dialog,"Verify Current Password","Enter the current application password before replacing the recovery key.",false);
            if (current is null) return;
            if (!SecurityService.Verify(settings,current)) { MessageBox.Show(dialog,"The password is incorrect.","Verification Failed",MessageBoxButton.OK,MessageBoxImage.Error); return; }
            string recoveryKey=SecurityService.GenerateRecoveryKey(settings);
            SettingsService.Save(settings); SecurityService.Log("Recovery key replaced","");
            recovery.Content="Replace Recovery Key";
            ShowRecoveryKey(dialog,recoveryKey,"Application Recovery Key");
        };
        backup.Click += (_,__) => CreateEncryptedBackup();
        restore.Click += (_,__) => RestoreEncryptedBackup();
        // The folders and an empty log file are created first, so the shell always has an existing
        // file to open.
        securityLog.Click += (_,__) => { AppPaths.EnsureDirectories(); if(!System.IO.File.Exists(AppPaths.SecurityLog)) System.IO.File.WriteAllText(AppPaths.SecurityLog,""); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.SecurityLog){UseShellExecute=true}); };
        // Install reports whether it added records. The |= keeps SampleDataInstalled true once any
        // install succeeds. The main window reloads its data only when records were actually
        // added.
        sample.Click += (_,__) => { if(MessageBox.Show(dialog,"Install demonstration records only if your database is empty?","Sample Data",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return; bool installed=SampleDataService.Install(); settings.SampleDataInstalled |= installed; SettingsService.Save(settings); if(installed){LoadAll();MessageBox.Show(dialog,"Sample data installed.");}else MessageBox.Show(dialog,"Sample data was not installed because client records already exist."); };
        save.Click += (_,__) =>
        {
            // A blank or whitespace-only name falls back to the default text. Any other name is
            // stored trimmed.
            settings.BusinessName=string.IsNullOrWhiteSpace(nameBox.Text)?"Security Consulting Business":nameBox.Text.Trim();
            settings.ReportFooter=footerBox.Text.Trim();
            settings.AutoLockMinutes=minutes.SelectedItem is int value ? value : 15;
            // With the box unticked and a password active, answering No returns without saving and
            // leaves the dialog open. If the user confirms, or no password was active, security is
            // turned off and all four hash and salt fields are emptied. With the box ticked but no
            // password set yet, the user is sent to Set Password and nothing is saved.
            if (enabled.IsChecked==false)
            {
                if(settings.SecurityEnabled&&MessageBox.Show(dialog,"Disable the application password?","Confirm",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
                settings.SecurityEnabled=false; settings.PasswordHash=settings.PasswordSalt=settings.RecoveryKeyHash=settings.RecoveryKeySalt=""; SecurityService.Log("Application password disabled","");
            }
            else if (!settings.SecurityEnabled) { MessageBox.Show(dialog,"Select Set Password before enabling password protection."); return; }
            // Only this path reaches the final save. It then refreshes both business-name displays
            // in the main window before closing the dialog.
            SettingsService.Save(settings); CompanyBusinessName.Text=settings.BusinessName; BusinessNameBox.Text=settings.BusinessName; ApplyBusinessName(); dialog.DialogResult=true; dialog.Close(); Msg("Settings saved.");
        };
        // ShowDialog blocks until Save closes the window or the user closes it. Changes already
        // saved by the password, recovery and sample buttons are kept either way.
        dialog.ShowDialog();
    }
}
