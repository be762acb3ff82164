/*
 * Runs the main window, which connects an AcsManager over Ethernet to an entered IP and port and
 * hands it to the embedded ErrorMapView, keeping the toolbar and status bar in step with the
 * connection state. The connect runs off the UI thread. On success the manager goes to the view
 * and the address is saved to AppConnectionStore, which the constructor reads back into the text
 * boxes. The Disconnect button and closing the window both go through one routine that cleans up
 * the view before releasing the manager. A theme change replaces the chrome brushes in the
 * window's resources and also passes the theme name to ThemeService and to the view.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalviNor.Controller;
using JalviNor.ErrorMap;

namespace FendeLinAppErrorMap
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the live connection. It is set only after a successful connect and reset to null
        /// on failure or disconnect; DisconnectAndReset checks it for null.
        /// </summary>
        private AcsManager _manager = null;
        // 연결 상태별 브러시 (라이트/다크 무관 고정색)
        private static readonly SolidColorBrush _brushConnected = Chrome(0, 200, 90);
        private static readonly SolidColorBrush _brushConnecting = Chrome(255, 165, 0);
        private static readonly SolidColorBrush _brushDisconnected = Chrome(204, 51, 51);

        // 본체 크롬(툴바 / 상태바) 팔레트 dict — merged dictionary 대체용. 속성은 {DynamicResource ChromeXxx}로
        // 참조하고 테마 변경 시 Resources[key]를 교체해 즉시 반영한다. ErrorMapView는 전역 ThemeService 팔레트를 구독하므로 별개로 동작.
        private static System.Windows.Media.SolidColorBrush Chrome(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            // Freezing makes the brush read-only, so these static instances can be shared across
            // windows and threads.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Both palettes define the same 22 keys, so each switch overwrites every chrome resource
        /// and no brush from the other theme is left behind.
        /// </summary>
        private static readonly Dictionary<string, Brush> _chromeLight = new Dictionary<string, Brush>
        {
            ["ChromeWindowBackground"] = Chrome(0xF0, 0xF2, 0xF5),
            ["ChromeBarBackground"] = Chrome(0xF0, 0xF2, 0xF5),
            ["ChromeBarBorder"] = Chrome(0xD0, 0xD3, 0xD8),
            ["ChromeLabelText"] = Chrome(0x44, 0x44, 0x44),
            ["ChromeStatusBarBackground"] = Chrome(0xE8, 0xEA, 0xED),
            ["ChromeStatusBarText"] = Chrome(0x55, 0x55, 0x55),
            ["ChromeStatusIdleText"] = Chrome(0x88, 0x88, 0x88),
            ["ChromeStatusConnectedText"] = Chrome(0x00, 0x88, 0x44),
            ["ChromeInputBackground"] = Chrome(0xFF, 0xFF, 0xFF),
            ["ChromeInputText"] = Chrome(0x20, 0x20, 0x20),
            ["ChromeInputBorder"] = Chrome(0xAB, 0xAD, 0xB3),
            ["ChromeInputDisabledBackground"] = Chrome(0xF4, 0xF4, 0xF4),
            ["ChromeInputDisabledBorder"] = Chrome(0xD9, 0xD9, 0xD9),
            ["ChromeInputDisabledText"] = Chrome(0x90, 0x90, 0x90),
            ["ChromeButtonBackground"] = Chrome(0xFA, 0xFA, 0xFA),
            ["ChromeButtonHoverBackground"] = Chrome(0xE5, 0xF1, 0xFB),
            ["ChromeButtonPressedBackground"] = Chrome(0xCC, 0xE4, 0xF7),
            ["ChromeButtonBorder"] = Chrome(0xAD, 0xAD, 0xAD),
            ["ChromeButtonText"] = Chrome(0x20, 0x20, 0x20),
            ["ChromeButtonDisabledBackground"] = Chrome(0xF4, 0xF4, 0xF4),
            ["ChromeButtonDisabledBorder"] = Chrome(0xD9, 0xD9, 0xD9),
            ["ChromeButtonDisabledText"] = Chrome(0xA0, 0xA0, 0xA0),
        };

        private static readonly Dictionary<string, Brush> _chromeDark = new Dictionary<string, Brush>
        {
            ["ChromeWindowBackground"] = Chrome(0x1F, 0x1F, 0x1F),
            ["ChromeBarBackground"] = Chrome(0x2D, 0x2D, 0x30),
            ["ChromeBarBorder"] = Chrome(0x3F, 0x3F, 0x46),
            ["ChromeLabelText"] = Chrome(0xD7, 0xD7, 0xD7),
            ["ChromeStatusBarBackground"] = Chrome(0x25, 0x25, 0x26),
            ["ChromeStatusBarText"] = Chrome(0xC8, 0xC8, 0xC8),
            ["ChromeStatusIdleText"] = Chrome(0x9A, 0x9A, 0x9A),
            ["ChromeStatusConnectedText"] = Chrome(0x4E, 0xC9, 0x7B),
            ["ChromeInputBackground"] = Chrome(0x1F, 0x1F, 0x1F),
            ["ChromeInputText"] = Chrome(0xE8, 0xE8, 0xE8),
            ["ChromeInputBorder"] = Chrome(0x55, 0x55, 0x5A),
            ["ChromeInputDisabledBackground"] = Chrome(0x2A, 0x2A, 0x2C),
            ["ChromeInputDisabledBorder"] = Chrome(0x3F, 0x3F, 0x46),
            ["ChromeInputDisabledText"] = Chrome(0x80, 0x80, 0x80),
            ["ChromeButtonBackground"] = Chrome(0x3F, 0x3F, 0x46),
            ["ChromeButtonHoverBackground"] = Chrome(0x4E, 0x4E, 0x55),
            ["ChromeButtonPressedBackground"] = Chrome(0x5A, 0x5A, 0x62),
            ["ChromeButtonBorder"] = Chrome(0x6A, 0x6A, 0x72),
            ["ChromeButtonText"] = Chrome(0xE8, 0xE8, 0xE8),
            ["ChromeButtonDisabledBackground"] = Chrome(0x33, 0x33, 0x37),
            ["ChromeButtonDisabledBorder"] = Chrome(0x45, 0x45, 0x49),
            ["ChromeButtonDisabledText"] = Chrome(0x7A, 0x7A, 0x7A),
        };

        private void ApplyChromeTheme(string themeName)
        {
            // Any name other than exactly "Dark", including null, selects the light palette.
            var palette = themeName == "Dark" ? _chromeDark : _chromeLight;
            // Replacing values under the same keys makes every DynamicResource reference to them
            // re-resolve, so the chrome recolors without reloading the XAML.
            foreach (var entry in palette)
                Resources[entry.Key] = entry.Value;
        }

        public MainWindow()
        {
            // This must run first because it creates the named controls that the following calls
            // use.
            InitializeComponent();
            // Starts from the theme ThemeService already holds, which App.OnStartup set to Light,
            // so the chrome matches before any combo change.
            ApplyChromeTheme(ThemeService.CurrentTheme);

            // 모듈 어셈블리 버전을 창 제목에 표시. AssemblyInformationalVersionAttribute를 우선 읽고,
            // 없으면 AssemblyName.Version으로 폴백.
            Title = $"{Title}  (v{GetModuleVersion(typeof(ErrorMapView))})";

            // Closing the window also disconnects, so no manager stays open after the UI is gone.
            Closed += OnMainWindowClosed;

            // This only fills the text boxes; it does not connect.
            RestoreLastConnection();
        }

        private static string GetModuleVersion(Type moduleType)
        {
            var assembly = moduleType.Assembly;
            var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informationalVersion)) return informationalVersion;
            return assembly.GetName().Version.ToString(3);
        }

        /// <summary>
        /// Theme combo change handler. Applies the selected theme to the theme service, the chrome and the error map view.
        /// </summary>
        private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no selected item the name is null, which ApplyChromeTheme treats as Light.
            var themeName = (cmbTheme.SelectedItem as ComboBoxItem)?.Content?.ToString();
            ThemeService.Apply(themeName);
            ApplyChromeTheme(themeName);
            // cmbTheme is connected before errorMapView while the XAML loads, so a selection set
            // in markup can raise this handler while errorMapView is still null.
            errorMapView?.SetTheme(themeName);
        }

        /// <summary>
        /// Status text label (“Connected (ip:port)”) foreground, referenced as a theme resource.
        /// </summary>
        private void ApplyStatusTextColor(bool connected)
        {
            // Theme-varying chrome colors: reference at lookup time (DynamicResource) so a Light/Dark
            // switch lands naturally in normal WPF layout.
            txtStatus.SetResourceReference(TextBlock.ForegroundProperty,
                connected ? "ChromeStatusConnectedText" : "ChromeStatusIdleText");
        }

        private void RestoreLastConnection()
        {
            if (!AppConnectionStore.Instance.HasLastConnection)
                return;

            txtIpAddress.Text = AppConnectionStore.Instance.LastIpAddress;
            txtPort.Text = AppConnectionStore.Instance.LastPort.ToString();
        }

        private async void OnConnectClick(object sender, RoutedEventArgs e)
        {
            // Whitespace is trimmed before the empty check, so a box holding only spaces counts as
            // empty.
            var ip = txtIpAddress.Text.Trim();
            var port = txtPort.Text.Trim();

            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(port))
            {
                MessageBox.Show("IP 주소와 Port 번호를 입력해주세요.", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disables both buttons and the inputs, so no second connect can start while this one
            // is pending.
            SetUIConnecting();
            // Connect blocks, so it runs on a thread-pool thread; the UI stays responsive and
            // execution resumes on the UI thread after the await.
            bool success = await Task.Run(() =>
            {
                AcsManager manager = new AcsManager();
                if (!manager.Connect(Connect_Type.Ethernet, ip, port))
                    return false;

                // _manager is assigned only when Connect returned true; otherwise the new manager
                // is dropped here.
                _manager = manager;
                return true;
            });

            // IsConnected is also checked, so a Connect that returned true without a live link
            // takes the failure branch.
            if (success && _manager != null && _manager.IsConnected)
            {
                // The view and the store take the port as an int, while Connect received the
                // trimmed string.
                int savedPort = int.Parse(port);
                errorMapView.SetAcsManager(_manager, ip, savedPort);
                // The address is saved only after a confirmed connection, so RestoreLastConnection
                // offers it on the next launch.
                AppConnectionStore.Instance.Save(ip, savedPort);
                SetUIConnected(ip, port);
            }
            else
            {
                // The error text comes from _manager only when one was stored; otherwise the fixed
                // fallback text is used.
                var errorMsg = _manager?.GetLastErrorString() ?? "알 수 없는 오류";
                _manager?.Dispose();
                // Clearing the field means a later DisconnectAndReset does not touch this disposed
                // manager.
                _manager = null;
                // The inputs are re-enabled before the message box so the user can edit the
                // address and retry.
                SetUIDisconnected();
                MessageBox.Show($"연결에 실패했습니다.\n{errorMsg}", "연결 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnDisconnectClick(object sender, RoutedEventArgs e)
        {
            DisconnectAndReset();
        }

        private void OnMainWindowClosed(object sender, EventArgs e)
        {
            DisconnectAndReset();
        }

        /// <summary>
        /// The Disconnect button and window close both call this. With no manager it only resets
        /// the UI, so a second call does nothing more.
        /// </summary>
        private void DisconnectAndReset()
        {
            if (_manager != null)
            {
                // The view is cleaned up first, before the manager it was given is disconnected
                // and disposed.
                errorMapView.Cleanup();
                _manager.Disconnect();
                _manager.Dispose();
                _manager = null;
            }
            SetUIDisconnected();
        }

        private void SetUIConnecting()
        {
            btnConnect.IsEnabled = false;
            btnDisconnect.IsEnabled = false;
            txtIpAddress.IsEnabled = false;
            txtPort.IsEnabled = false;

            ellStatus.Fill = _brushConnecting;
            txtStatus.Text = "Connecting...";
            // The idle text color is used because the link is not yet established.
            ApplyStatusTextColor(false);

            ellStatusBar.Fill = _brushConnecting;
            txtStatusBar.Text = "통신 연결 중...";
        }

        /// <summary>
        /// Only Disconnect is enabled, because the address cannot change while a manager is open.
        /// </summary>
        private void SetUIConnected(string ip, string port)
        {
            btnConnect.IsEnabled = false;
            btnDisconnect.IsEnabled = true;
            txtIpAddress.IsEnabled = false;
            txtPort.IsEnabled = false;

            ellStatus.Fill = _brushConnected;
            txtStatus.Text = $"Connected  ({ip} : {port})";
            // This is the only state that uses ChromeStatusConnectedText.
            ApplyStatusTextColor(true);

            ellStatusBar.Fill = _brushConnected;
            txtStatusBar.Text = $"통신 연결  ({ip} : {port})";
        }

        /// <summary>
        /// Re-enables the inputs and Connect and disables Disconnect. Both indicators turn red.
        /// </summary>
        private void SetUIDisconnected()
        {
            btnConnect.IsEnabled = true;
            btnDisconnect.IsEnabled = false;
            txtIpAddress.IsEnabled = true;
            txtPort.IsEnabled = true;

            ellStatus.Fill = _brushDisconnected;
            txtStatus.Text = "Disconnected";
            ApplyStatusTextColor(false);

            ellStatusBar.Fill = _brushDisconnected;
            txtStatusBar.Text = "통신 해제";
        }
    }
}
