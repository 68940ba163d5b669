/*
 * Runs the WPF application as a single instance and reports crashes. A named mutex gates Main so
 * that a second process exits without running. OnStartup installs an AppDomain-wide handler that
 * shows any unhandled exception in a message box and writes it to APPERROR.txt on the desktop,
 * replacing any earlier copy. GattCharacteristicsId pairs an id string with a GATT characteristic
 * reference, which stays null until one is supplied.
 */
using System;
using System.Windows;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;
using System.Threading;
using System.IO;

namespace BLECommServer
{
    public struct GattCharacteristicsId
    {
        public string id;
        public GattCharacteristic reference;

        public GattCharacteristicsId(string idin)
        {
            id = idin;
            reference = null;
        }
        public GattCharacteristicsId(string idin, GattCharacteristic refin)
        {
            id = idin;
            reference = refin;
        }
    }
    
    public partial class App : Application
    {
        static Mutex mutex = new Mutex(true, "{B14B358D-BECE-4826-B3DE-3166CFCB434C}");

        [STAThreadAttribute]
        public static void Main()
        {
            // With a zero timeout the wait returns at once, so a later process finds the mutex
            // held by the running one, gets false and leaves Main without opening a window.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                App app = new App();
                app.InitializeComponent();
                app.Run();
                mutex.ReleaseMutex();
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            base.OnStartup(e);
        }

        private void CurrentDomain_UnhandledException(object sender,
UnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.ExceptionObject.ToString());

            //Create a file to write to.
            StreamWriter sw = File.CreateText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "APPERROR.txt"));
            sw.WriteLine(e.ExceptionObject.ToString());
            sw.Close();
        }


    }
}
