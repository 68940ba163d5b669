/*
 * View model that owns one BLECommServerCtrl, created along with it and exposed read-only through
 * Server; Dispose disposes that controller and clears the field.
 */
using System;
namespace BLECommServer
{
    class Application_VM : PropertyChangedBase, IDisposable
    {
        public void Dispose()
        {
            _server.Dispose();
            _server = null;
        }

        public BLECommServerCtrl Server { get { return _server; } }

        private BLECommServerCtrl _server = (new BLECommServerCtrl());

        private static double  ProductVersion
        {
            get
            {
                System.Diagnostics.FileVersionInfo versionInfo =
                System.Diagnostics.FileVersionInfo.GetVersionInfo(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
                // For example, major 2 and minor 3 give 2.3.
                return versionInfo.ProductMajorPart + 0.1 * versionInfo.ProductMinorPart;
            }

        }
    }
}
