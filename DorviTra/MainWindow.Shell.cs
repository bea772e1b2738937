using Microsoft.Win32;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DorviTra.Models;
using DorviTra.Services;

namespace DorviTra;

/// <summary>
/// The main window's state, data loading, status line, backups and the application-password lock.
/// </summary>
public partial class MainWindow
{
    private AppSettings settings;
    private List<Client> clients = new();
    private List<Facility> facilities = new();
    private List<Engagement> engagements = new();
    private int clientId, facilityId, engagementId;
    private bool newAssessmentFlowActive;
    private int? newAssessmentClientId, newAssessmentFacilityId, newAssessmentEngagementId;
    private bool engagementEditorLoading;
    private int? activeAssessmentContextId;

    private readonly DispatcherTimer autoLockTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private DateTime lastInputUtc = DateTime.UtcNow;
    private bool locked;

    public MainWindow()
    {
        InitializeComponent();
        settings = SettingsService.Load();
        FacilityType.ItemsSource = FacilityCatalog.FacilityTypes;
        BuildFacilityScopeControls();
        BuildEngagementScopeControls();
        ApplyBusinessName();
        LoadAll();
        NewFacility_Click(this, new RoutedEventArgs());
        NewEng_Click(this, new RoutedEventArgs());

        // With an application password nothing is shown until it is given; the prompt needs the
        // window on screen as its owner, so it opens once the content has rendered.
        locked = settings.SecurityEnabled;
        if (locked) ShellRoot.Visibility = Visibility.Hidden;
        ContentRendered += (_, _) => { if (locked) Unlock(); };
        InputManager.Current.PreProcessInput += (_, _) => lastInputUtc = DateTime.UtcNow;
        autoLockTimer.Tick += AutoLockTimer_Tick;
        autoLockTimer.Start();
        Closed += (_, _) => autoLockTimer.Stop();
    }

    private void LoadAll()
    {
        clients = DatabaseService.GetClients();
        facilities = DatabaseService.GetFacilities();
        engagements = DatabaseService.GetEngagements();
        ClientsGrid.ItemsSource = clients;
        FacilitiesGrid.ItemsSource = facilities;
        EngagementsGrid.ItemsSource = engagements;
        FacilityClient.ItemsSource = clients;
        EngClient.ItemsSource = clients;
    }

    private void Msg(string text) => StatusText.Text = $"{DateTime.Now:t}  {text}";

    private void ApplyBusinessName()
    {
        CompanyBusinessName.Text = BusinessNameBox.Text = settings.BusinessName;
        Title = $"{AppInfo.DisplayName} - {settings.BusinessName}";
    }

    /// <summary>
    /// Shows a new recovery key once, in a read-only box so that it can be selected and copied.
    /// </summary>
    private static void ShowRecoveryKey(Window owner, string key, string title)
    {
        TextBox keyBox = new() { Text = key, IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 16, Margin = new Thickness(0, 10, 0, 10) };
        Button copy = new() { Content = "Copy", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
        Button close = new() { Content = "I Have Saved It", Padding = new Thickness(14, 6, 14, 6), IsDefault = true };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(copy);
        buttons.Children.Add(close);
        StackPanel content = new() { Margin = new Thickness(20) };
        content.Children.Add(new TextBlock { Text = "Store this recovery key somewhere safe. It is shown only this once, and it unlocks the application if the password is forgotten.", TextWrapping = TextWrapping.Wrap });
        content.Children.Add(keyBox);
        content.Children.Add(buttons);
        Window dialog = new() { Title = title, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner, Width = 480, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, Content = content };
        copy.Click += (_, _) => Clipboard.SetText(key);
        close.Click += (_, _) => dialog.Close();
        dialog.ShowDialog();
    }

    private void CreateEncryptedBackup()
    {
        string? password = SecurityService.PromptPassword(this, "Backup Password", "Choose a password for this backup. A forgotten backup password cannot be recovered.", true);
        if (password is null) return;
        try
        {
            string path = EncryptedBackupService.Create(password);
            Msg("Encrypted backup created.");
            MessageBox.Show(this, "Encrypted backup created:\n" + path, "Encrypted Backup");
        }
        catch (Exception ex)
        {
            DiagnosticService.LogException("BACKUP_FAILED", ex);
            MessageBox.Show(this, "The backup could not be created.\n\n" + ex.Message, "Encrypted Backup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RestoreEncryptedBackup()
    {
        OpenFileDialog open = new() { Title = "Restore Encrypted Backup", Filter = "Encrypted backups (*.sapbackup)|*.sapbackup", InitialDirectory = AppPaths.Backups };
        if (open.ShowDialog(this) != true) return;
        if (MessageBox.Show(this, "Restoring replaces the current database, settings, photographs and floor plans with the backup's. Continue?", "Restore Encrypted Backup", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        string? password = SecurityService.PromptPassword(this, "Backup Password", "Enter the password of this backup.", false);
        if (password is null) return;
        try
        {
            EncryptedBackupService.Restore(open.FileName, password);
            settings = SettingsService.Load();
            ApplyBusinessName();
            LoadAll();
            Msg("Encrypted backup restored.");
            MessageBox.Show(this, "The backup was restored.", "Restore Encrypted Backup");
        }
        catch (CryptographicException)
        {
            MessageBox.Show(this, "The backup password is incorrect or the backup file is damaged. Nothing was restored.", "Restore Encrypted Backup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            DiagnosticService.LogException("RESTORE_FAILED", ex);
            MessageBox.Show(this, "The backup could not be restored.\n\n" + ex.Message, "Restore Encrypted Backup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void License_Click(object s, RoutedEventArgs e)
    {
        new LicenseWindow(required: false) { Owner = this }.ShowDialog();
        Msg(LicenseService.Refresh().Message);
    }

    private void AutoLockTimer_Tick(object? sender, EventArgs e)
    {
        if (!locked && settings.SecurityEnabled && settings.AutoLockMinutes > 0
            && DateTime.UtcNow - lastInputUtc >= TimeSpan.FromMinutes(settings.AutoLockMinutes))
        {
            locked = true;
            ShellRoot.Visibility = Visibility.Hidden;
            Unlock();
        }
    }

    /// <summary>
    /// Asks until the application password or the recovery key is given; cancelling exits.
    /// </summary>
    private void Unlock()
    {
        while (true)
        {
            string? entered = SecurityService.PromptPassword(this, "FieldFindings Professional Is Locked", "Enter the application password, or the recovery key if the password is forgotten.", false);
            if (entered is null)
            {
                Application.Current.Shutdown();
                return;
            }
            if (SecurityService.Verify(settings, entered)) break;
            if (SecurityService.VerifyRecoveryKey(settings, entered))
            {
                SecurityService.Log("Unlocked with recovery key", "");
                Msg("Unlocked with the recovery key. Set a new application password in Settings.");
                break;
            }
            SecurityService.Log("Unlock failed", "");
            MessageBox.Show(this, "The password or recovery key is incorrect.", "Locked", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        locked = false;
        lastInputUtc = DateTime.UtcNow;
        ShellRoot.Visibility = Visibility.Visible;
    }
}
