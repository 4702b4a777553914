/*
 * These xUnit tests drive the receiver service, its Program entry point and its installer through
 * reflection. Each test gets a fresh temporary folder and a configuration file that points the
 * service at that folder and at port COM99. The log, error log and licence files are shared in the
 * output directory, so each test deletes them first and then checks their text. Dispose stops the
 * service before it removes the folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using SerialPortFileTransfer;
using SerialPortSender.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerialPortReceiver.Tests
{
    /// <summary>
    /// This class has the same fields as FileTransferBO but is a different type, so its serialized
    /// payload carries another type name.
    /// </summary>
    [Serializable]
    public class ForeignFile
    {
        public string FileName;
        public byte[] FileContent;
    }

    public class ReceiverTests : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string LogFile = Path.Combine(Bin, "LogFile.txt");
        static readonly string ErrorLog = Path.Combine(Bin, "Logs", "ErrorLog.txt");
        static readonly string Licence = Path.Combine(Bin, "Serial Com File Transporter - Receiver.lic");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly SerialPortReceiverService service = new SerialPortReceiverService();

        public ReceiverTests()
        {
            Directory.CreateDirectory(folder);
            File.Delete(LogFile);
            File.Delete(ErrorLog);
            WriteSettings(true);
        }

        public void Dispose()
        {
            Call(service, "OnStop");
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Concatenating the bool writes True or False into the XML. The tests expect COM99 to be
        /// missing on the machine.
        /// </summary>
        void WriteSettings(bool loggingActive)
        {
            File.WriteAllText(Path.Combine(Bin, "ConfigurationDetails.xml"),
                "<Configuration><Settings><Active>true</Active><FilePath>" + folder + "</FilePath><ComPort>COM99</ComPort>" +
                "<LoggingActive>" + loggingActive + "</LoggingActive></Settings></Configuration>");
        }

        /// <summary>
        /// When the target is a Type, the static method is invoked with a null instance. Exceptions
        /// thrown inside the method arrive wrapped in TargetInvocationException.
        /// </summary>
        static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(target is Type ? null : target, args);
        }

        static string Read(string path)
        {
            // A missing file reads as empty, so Assert.Contains fails instead of throwing
            // FileNotFoundException.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        static byte[] Serialize(object obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        [Fact]
        public void MainWithoutLicenceLogsTheRefusal()
        {
            File.Delete(Licence);
            Call(typeof(Program), "Main");
            Assert.Contains("Licence file is missing", Read(ErrorLog));
        }

        [Fact]
        public void StartLogsMissingPortAndStopLogsStop()
        {
            // OnStart takes one array parameter, so the single null must be wrapped. Passing null
            // alone would give Invoke no arguments.
            Call(service, "OnStart", new object[] { null });
            string log = Read(LogFile);
            Assert.Contains("SCFT Receiver Service has been started.", log);
            Assert.Contains("Cannot receive files as no Com port exists", log);
            Assert.Contains("Trying again", log);
            Assert.Contains("Cannot receive files as no Com port exists", Read(ErrorLog));
            Call(service, "OnStop");
            Assert.Contains("SCFT Receiver Service has been stopped.", Read(LogFile));

            // With logging switched off, starting and stopping the service must not create
            // LogFile.txt.
            File.Delete(LogFile);
            WriteSettings(false);
            Call(service, "OnStart", new object[] { null });
            Call(service, "OnStop");
            Assert.False(File.Exists(LogFile));
        }

        [Fact]
        public void WriteMethodSavesOnlyFileTransferBO()
        {
            Call(service, "OnStart", new object[] { null });
            byte[] content = { 0x00, 0x41, 0xFF, 0x0A };
            // The sent name includes a directory. Only report.bin is expected in the folder, while
            // the full path appears in the log.
            service.WriteMethod(Serialize(new FileTransferBO { FileName = @"C:\sent\report.bin", FileContent = content }));
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "report.bin")));
            Assert.Contains("Receiving file - C:\\sent\\report.bin", Read(LogFile));
            Assert.Contains("File successfully received", Read(LogFile));

            // Neither the foreign type nor five arbitrary bytes should produce a file.
            service.WriteMethod(Serialize(new ForeignFile { FileName = "foreign.bin", FileContent = content }));
            service.WriteMethod(new byte[] { 1, 2, 3, 4, 5 });
            Assert.Equal(new[] { Path.Combine(folder, "report.bin") }, Directory.GetFiles(folder));
            Assert.Contains("Unexpected type in received data", Read(ErrorLog));
        }

        [Fact]
        public void LicenceRecheckLogsTheRefusal()
        {
            File.Delete(Licence);
            try
            {
                // The two nulls stand in for the handler's sender and event arguments. An
                // exception from it is ignored, because only the logged refusal is checked.
                Call(service, "tmrStartTimer_Elapsed", null, null);
            }
            catch (TargetInvocationException)
            {
            }
            Assert.Contains("Licence file is missing", Read(LogFile));
        }

        [Fact]
        public void UninstallRemovesLogsAndSettings()
        {
            // The nested folder and the seeded files check that uninstall empties Logs recursively
            // and deletes the licence and configuration, while the executable stays.
            Directory.CreateDirectory(Path.Combine(Bin, "Logs", "old"));
            File.WriteAllText(Path.Combine(Bin, "Logs", "old", "a.txt"), "a");
            File.WriteAllText(ErrorLog, "e");
            File.WriteAllText(LogFile, "l");
            File.WriteAllText(Licence, "x");
            ReceiverInstaller installer = new ReceiverInstaller();
            Call(installer, "OnBeforeUninstall", new Hashtable());
            Call(installer, "OnAfterUninstall", new Hashtable());
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Bin, "Logs")));
            Assert.False(File.Exists(LogFile));
            Assert.False(File.Exists(Licence));
            Assert.False(File.Exists(Path.Combine(Bin, "ConfigurationDetails.xml")));
            Assert.True(File.Exists(Path.Combine(Bin, "SerialPortReceiver.exe")));
        }
    }
}
