/*
 * Hosts the view model and keeps the application in the system tray. The constructor wires a
 * server shutdown event to a process exit and sets up a tray icon whose menu shows or hides the
 * window or quits. Minimizing hides the window, so the tray menu is the way back. Closing the
 * window hides the tray icon and disposes the view model.
 */
namespace BLECommServer
{
   using System;
   using System.IO;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Media;

   using System.Windows.Forms;
   using System.Drawing;
   using System.Security.Cryptography;
   /// <summary>
   /// Interaction logic for MainWindow.xaml
   /// </summary>
   public partial class MainWindow : Window {
      private System.Windows.Forms.NotifyIcon m_ApplicationNotifyIcon;
      private System.Windows.Forms.ContextMenu m_ApplicationContextMenu;
      /// <summary>
      /// Created with the window, so vm.Server exists before the constructor subscribes to its
      /// shutdown event.
      /// </summary>
      Application_VM vm = new Application_VM();

      public MainWindow() {
         InitializeComponent();

         // register event handler to kill the app if a shutdown is requested
         vm.Server.ShutdownEvent += Server_ShutdownEvent;

         // handler to dispose resources
         this.Closed += Window_Closed;

         InitialiseApplicationNotifyIcon();
      }

      /// <summary>
      /// Ends the process at once with exit code 0, without going through a window close.
      /// </summary>
      private void Server_ShutdownEvent() {
         System.Environment.Exit(0);
      }

      private void InitialiseApplicationNotifyIcon() {
         m_ApplicationNotifyIcon = new System.Windows.Forms.NotifyIcon();
         // Loads the icon from a resource compiled into the BleCommServer assembly through a pack
         // URI.
         var iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/BleCommServer;component/ms_ih.ico")).Stream;
         m_ApplicationNotifyIcon.Icon = new System.Drawing.Icon(iconStream);
         m_ApplicationNotifyIcon.Visible = true;

         m_ApplicationContextMenu = new System.Windows.Forms.ContextMenu();
         m_ApplicationContextMenu.MenuItems.Add("Show/Hide").Click += OnToggleClick;
         m_ApplicationContextMenu.MenuItems.Add("Quit").Click += OnExitClick;
         m_ApplicationNotifyIcon.ContextMenu = m_ApplicationContextMenu;

         m_ApplicationNotifyIcon.Text = "LLEAP BLE Enabler running";
         m_ApplicationNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
         m_ApplicationNotifyIcon.BalloonTipTitle = "LLEAP BLE Enabler";
         m_ApplicationNotifyIcon.BalloonTipText = "LLEAP BLE Enabler Application is running in System Tray";
         // The argument is the balloon timeout in milliseconds.
         m_ApplicationNotifyIcon.ShowBalloonTip(1000);
      }

      private void OnToggleClick(object sender, EventArgs e) {
         if (IsVisible) {
            Hide();
         } else {
            Show();
            // Showing a minimized window leaves it minimized, so it is restored to Normal to
            // actually appear.
            if (WindowState == WindowState.Minimized) {
               WindowState = WindowState.Normal;
            }
         }
      }

      /// <summary>
      /// Hiding on minimize removes the window from view; it comes back only through the tray's
      /// Show/Hide item.
      /// </summary>
      private void OnStateChanged(object sender, EventArgs args) {
         if (WindowState == WindowState.Minimized)
            Hide();
      }

      /// <summary>
      /// Close runs first so Window_Closed hides the tray icon and disposes the view model before
      /// the process exits.
      /// </summary>
      private void OnExitClick(object sender, EventArgs e) {
         Close();
         System.Environment.Exit(0);
      }

      private void Window_Closed(object sender, EventArgs e) {
         m_ApplicationNotifyIcon.Visible = false;        // turn off the application notifier in the system tray
         vm.Dispose();
      }
   }
}
