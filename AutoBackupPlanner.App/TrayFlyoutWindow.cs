/*
 * The small window that opens beside the tray icon: version, backup, internet and FTP state, the
 * next and last backups, and buttons to open the window, run a backup, check for updates, open
 * the settings or exit. The main window listens to its events and feeds it through Update. It
 * hides itself when it loses focus.
 */
using System.Windows;
using System.Windows.Controls;

namespace AutoBackupPlanner.App;

internal sealed class TrayFlyoutWindow : Window
{
    private readonly TextBlock _version = new();
    private readonly TextBlock _backup = new();
    private readonly TextBlock _internet = new();
    private readonly TextBlock _ftp = new();
    private readonly TextBlock _next = new();
    private readonly TextBlock _last = new();
    private readonly Button _runNow;

    public event EventHandler? OpenRequested;
    public event EventHandler? RunNowRequested;
    public event EventHandler? UpdatesRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? ExitRequested;

    public TrayFlyoutWindow()
    {
        Width = 300;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        SetResourceReference(ForegroundProperty, "ForegroundBrush");
        SetResourceReference(BorderBrushProperty, "BorderBrush");
        BorderThickness = new Thickness(1);

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock { Text = "AutoBackup Planner", FontSize = 15, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(_version.WithStyle("Texto.Secundario"));
        foreach (var line in new[] { _backup, _internet, _ftp, _next, _last })
        {
            line.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(line);
        }
        var buttons = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(FlyoutButton("Abrir o AutoBackup", "PrimaryButton", () => OpenRequested));
        _runNow = FlyoutButton("Executar backup agora", "SecondaryButton", () => RunNowRequested);
        buttons.Children.Add(_runNow);
        buttons.Children.Add(FlyoutButton("Verificar atualizações", "SecondaryButton", () => UpdatesRequested));
        buttons.Children.Add(FlyoutButton("Configurações", "SecondaryButton", () => SettingsRequested));
        buttons.Children.Add(FlyoutButton("Sair", "ErrorButton", () => ExitRequested));
        panel.Children.Add(buttons);
        Content = panel;
        Deactivated += (_, _) => Hide();
    }

    public void Update(TrayStatus status)
    {
        _version.Text = status.VersionText;
        _backup.Text = status.BackupRunning ? "Backup: em andamento" : "Backup: aguardando o próximo horário";
        _internet.Text = status.InternetConnected ? "Internet: conectada" : "Internet: sem conexão";
        _ftp.Text = "FTP: " + status.FtpText;
        _ftp.SetResourceReference(TextBlock.ForegroundProperty, status.FtpActive ? "SuccessBrush" : "MutedBrush");
        _next.Text = "Próximo backup: " + status.NextText;
        _last.Text = "Último backup: " + status.LastText;
        _runNow.IsEnabled = !status.BackupRunning;
    }

    /// <summary>
    /// Opens above the taskbar's corner of the work area, where the tray icon is.
    /// </summary>
    public void ShowNearTray()
    {
        Show();
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 8;
        Top = area.Bottom - ActualHeight - 8;
        Activate();
    }

    /// <summary>
    /// Each button hides the flyout, then raises the event that its selector names.
    /// </summary>
    private Button FlyoutButton(string label, string style, Func<EventHandler?> handler)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 0, 6), HorizontalContentAlignment = HorizontalAlignment.Center }.WithStyle(style);
        button.Click += (_, _) =>
        {
            Hide();
            handler()?.Invoke(this, EventArgs.Empty);
        };
        return button;
    }
}
