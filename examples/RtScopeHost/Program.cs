// Example host for the scope module (JalviNor.RtScope is a control library): one window holding
// RtScopeMainView, connected to the controller named on the command line (default 127.0.0.1 701).
using System;
using System.Windows;
using System.Windows.Controls;
using JalviNor.Controller;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.Views;

namespace RtScopeHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string ip = args.Length > 0 ? args[0] : "127.0.0.1";
            string port = args.Length > 1 ? args[1] : "701";

            var app = new Application();
            ThemeService.Apply(ThemeService.Light);
            var scope = new RtScopeMainView();
            var button = new Button { Content = "Connect", MinWidth = 100, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };
            DockPanel.SetDock(button, Dock.Top);
            var window = new Window { Title = $"RT-Scope ({ip} : {port})", Width = 1400, Height = 900, Content = new DockPanel { Children = { button, scope } } };
            var manager = new AcsManager();

            void Connect()
            {
                if (manager.Connect(Connect_Type.TCPIP, ip, port))
                    scope.SetAcsManager(manager, ip, int.Parse(port));
                else
                    MessageBox.Show("연결에 실패했습니다.\n" + manager.GetLastErrorString(), "RT-Scope", MessageBoxButton.OK, MessageBoxImage.Error);
                button.Content = manager.IsConnected ? "Disconnect" : "Connect";
            }
            // Disconnected, the view allows what needs no controller: the Record Signals tab, record charts, auto zero.
            button.Click += (s, e) =>
            {
                if (!manager.IsConnected)
                {
                    Connect();
                    return;
                }
                scope.SetDisconnected();
                manager.Disconnect();
                button.Content = "Connect";
            };

            // After the first render the view has opened its database, so the startup notice is complete.
            window.ContentRendered += (s, e) =>
            {
                scope.SetTheme(ThemeService.CurrentTheme);
                Connect();
                string notice = scope.TakeStartupNotice();
                if (notice != null)
                    MessageBox.Show(notice, "RT-Scope", MessageBoxButton.OK, MessageBoxImage.Warning);
            };
            // The view stops its measurements and clears the controller buffers before the connection goes.
            window.Closed += (s, e) =>
            {
                scope.ShutdownCleanup();
                manager.Disconnect();
                manager.Dispose();
            };
            app.Run(window);
        }
    }
}
