/*
 * Pins the running thread's culture to en-US and reports the executing assembly's version as a
 * dotted string such as 1.0.0.0.
 */
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace SerialPortReceiver.Utility
{
    public static class ServiceHelper
    {
        public static void SetApplicationCulture()
        {
            // Only the calling thread is changed, and other threads keep their own cultures.
            CultureInfo culture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        public static string GetVersionNumber()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
