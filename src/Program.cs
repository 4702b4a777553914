/*
 * Runs a Windows service that receives files over a serial COM port, plus the installer that
 * registers it. Startup and every 30-second tick of a start timer check a license file next to the
 * executable. With a valid license, the service reads ConfigurationDetails.xml and opens the
 * configured port at 115200 baud, 8 data bits, no parity, one stop bit. Received bytes collect in
 * one static buffer until a 2-byte read arrives after a buffer ending in 0x0B. The buffer is then
 * deserialized with a type-restricted BinaryFormatter into a FileTransferBO, and its content is
 * written to the configured folder.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text;
using SerialPortReceiver.Utility;
using System.Configuration.Install;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Data;
using System.Timers;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Reflection.Emit;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization;
using System.Security;
using LicenseKeyManager;
using SerialPortSender.Models;
using System.Runtime.Serialization.Formatters.Binary;
using LicenseManager = LicenseKeyManager.LicenseManager;

namespace SerialPortFileTransfer
{
    /// <summary>
    /// Entry point: the service runs only if the license check passes.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceHelper.SetApplicationCulture();
            // The license file is looked up in the executable's startup folder under this fixed
            // name; tmrStartTimer_Elapsed repeats the same lookup on every tick.
            string strLicenseFileName = Path.Combine(Application.StartupPath, "Serial Com File Transporter - Receiver.lic");
            LicenseManager objManager = new LicenseManager(strLicenseFileName);
            string strErrorMessage = string.Empty;
            // The application version is passed to the check, so the license must match this
            // version. On failure the out parameter carries the reason that is logged below.
            if (objManager.IsValidLicense(ServiceHelper.GetVersionNumber(), out strErrorMessage))
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
		{ 
			new SerialPortReceiverService() 
		};
                ServiceBase.Run(ServicesToRun);
            }
            else
            {
                // With no valid license, ServiceBase.Run is never called, so the process returns
                // without starting the service.
                Log.SaveLog(strErrorMessage, "Serial Com File Transporter - Receiver", Log.LogMessageType.Error);
            }
        }
    }
    /// <summary>
    /// RunInstaller(true) lets installer tools find this class and run its Install and uninstall
    /// overrides.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ReceiverInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;

        public ReceiverInstaller()
            : base()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Stops the service before the base uninstall, but only if it is running. Any exception,
        /// including one from the base call, is logged and swallowed, so uninstall is not aborted
        /// here.
        /// </summary>
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            try
            {
                // This service name must match ServiceName in both InitializeComponent methods, or
                // the controller cannot find the service.
                ServiceController svcController = new ServiceController("elnovel Serial Com File Transporter - Receiver");
                if (svcController != null && svcController.Status == ServiceControllerStatus.Running)
                {
                    svcController.Stop();
                }
                base.OnBeforeUninstall(savedState);
            }
            catch (Exception e)
            {
                Log.SaveLog(e.Message, "OnBeforeUninstall", Log.LogMessageType.Error);
            }
        }
        /// <summary>
        /// Stops the service without checking its status first; the exception thrown when it is not
        /// running is only logged.
        /// </summary>
        private void ReceiverInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                ServiceController svcController = new ServiceController("elnovel Serial Com File Transporter - Receiver");
                svcController.Stop();
            }
            catch (Exception ex)
            {
                Log.SaveLog(ex.Message, "ReceiverInstaller_BeforeUninstall", Log.LogMessageType.Error);
            }
        }

        /// <summary>
        /// After the service is removed, deletes the runtime files the service and installer create
        /// next to the assembly: log folder contents, log file, license and configuration.
        /// </summary>
        protected override void OnAfterUninstall(IDictionary savedState)
        {
            try
            {
                string appLocation = Assembly.GetExecutingAssembly().Location;
                appLocation = System.IO.Path.GetDirectoryName(appLocation);
                // Only the contents of Logs are removed; the Logs folder itself stays in place.
                DeleteDirectoryandFiles(appLocation + @"\Logs");
                DeleteFile(appLocation + @"\LogFile.txt");
                DeleteFile(System.IO.Path.Combine(appLocation, "Serial Com File Transporter - Receiver.lic"));
                DeleteFile(appLocation + @"\ConfigurationDetails.xml");
            }
            catch (Exception ex)
            {
                Log.SaveLog(ex.Message, "OnAfterUninstall", Log.LogMessageType.Error);
            }
        }
        /// <summary>
        /// A missing file is skipped, and delete failures such as locked files are logged rather
        /// than thrown, so one failure does not stop the other deletions.
        /// </summary>
        private void DeleteFile(string fileLocation)
        {
            try
            { 
            if (File.Exists(fileLocation))
	        {
		        File.Delete(fileLocation);
	        }
            }
            catch (Exception ex)
            {
                Log.SaveLog(ex.Message, "DeleteFile", Log.LogMessageType.Error);
            }
        }
        /// <summary>
        /// Deletes the files directly in the folder, then each subdirectory recursively. An
        /// exception stops the remaining deletions, and the error is logged.
        /// </summary>
        private void DeleteDirectoryandFiles(string path)
        {
            try
            {
                if (Directory.Exists(path))
	            {
                    DirectoryInfo objDir = new DirectoryInfo(path);
                    FileInfo[] objfile = objDir.GetFiles();
                    if (objfile != null && objfile.Length > 0)
		            {
			            for (int i = 0; i < objfile.Length; i++)
			            {
				             objfile[i].Delete();     
			            }   
		            }
                    string[] subDirectories = Directory.GetDirectories(path);
                    if (subDirectories != null && subDirectories.Length > 0)
                    {
                        for (int i = 0; i < subDirectories.Length; i++)
                        {
                            Directory.Delete(subDirectories[i],true);
                        }
                    }
		            
	            }
            }
            catch (Exception ex)
            {
                Log.SaveLog(ex.Message, "DeleteDirectoryandFiles", Log.LogMessageType.Error);
            }
        }
        /// <summary>
        /// Grants Everyone read access on the install folder and its Logs folder, launches the
        /// bundled subinacl.exe, and only then runs the base install that registers the service.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            string appLocation = Assembly.GetExecutingAssembly().Location; appLocation = System.IO.Path.GetDirectoryName(appLocation);
            
            // AddEveryoneSecurity skips folders that do not exist, so Logs gets the rule only if
            // it is already present at install time.
            AddEveryoneSecurity(appLocation);
            string strLogFileLocation =System.IO.Path.Combine(appLocation, "Logs");
            AddEveryoneSecurity(strLogFileLocation);

            string strProgramLocation = System.IO.Path.Combine(appLocation, "subinacl.exe");
            
            try
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.WorkingDirectory = appLocation;
                process.StartInfo.FileName = strProgramLocation;
                // The arguments ask the tool to grant Everyone read rights on the service with
                // this name.
                process.StartInfo.Arguments = " /SERVICE \"elnovel Serial Com File Transporter - Receiver\" /Grant=Everyone=R";
                process.StartInfo.UseShellExecute = false;
                // The process is started but not waited for, and its exit code is not checked;
                // only a failure to start it reaches the catch below.
                process.Start();

            }
            catch (Exception err)
            {
                // Rethrowing as InstallException makes the installer abort and roll back instead
                // of continuing.
                throw new InstallException(err.Message);
            }

            base.Install(stateSaver);
        }       
       
        /// <summary>
        /// Adds an allow rule for ReadAndExecute to each existing directory. Any failure is turned
        /// into InstallException, so a caller inside Install aborts the installation.
        /// </summary>
        public static void AddEveryoneSecurity(params string[] path)
        {
            try
            {
                NTAccount acc = new NTAccount("Everyone");

                FileSystemAccessRule EveryoneReadAndExecute = new FileSystemAccessRule(
                        acc, FileSystemRights.ReadAndExecute,
                        AccessControlType.Allow);

                // Paths that do not exist are skipped silently. For example, with two paths where
                // only the first exists, only that folder gets the rule.
                for (int i = 0; i < path.Length; i++)
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(path[i]);
                    if (dirInfo.Exists)
                    {

                        DirectorySecurity ds = dirInfo.GetAccessControl();
                        ds.AddAccessRule(EveryoneReadAndExecute);
                        dirInfo.SetAccessControl(ds);
                        dirInfo.Refresh();
                    }
                }
            }
            catch (Exception err)
            {
                throw new InstallException(err.Message);
            }
        }
       
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        

        /// <summary>
        /// Registers the service to run under the LocalSystem account. Password and Username are
        /// null because no user account is used.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
           
            this.serviceInstaller1.Description = "Monitor and receive files sent from 'elnovel Serial Com File Transporter - Sender' via serial com port.";
            this.serviceInstaller1.ServiceName = "elnovel Serial Com File Transporter - Receiver";
            
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.Installers.AddRange(new Installer[] { this.serviceInstaller1,this.serviceProcessInstaller1});
            

        }

       

    }
    /// <summary>
    /// The service itself. Timers drive retries and configuration reloads, and the serial port's
    /// DataReceived event drives the file reception.
    /// </summary>
    class SerialPortReceiverService : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        
        /// <summary>
        /// Replaced with a new instance on every successful open attempt in AssignPortValues, so
        /// other code must not keep a reference to it.
        /// </summary>
        private SerialPort serialPort = new System.IO.Ports.SerialPort();        
        private string strConfigPath = System.IO.Path.Combine(Application.StartupPath, "ConfigurationDetails.xml");       
        private System.Data.DataSet dsConfig;
        /// <summary>
        /// Static buffer of bytes received so far for the current file. It is shared by every
        /// DataReceived call and guarded by lock in _serialPort_DataReceived.
        /// </summary>
        private static List<byte> objlstFileCollection=new List<byte>();          
        /// <summary>
        /// Retry timer, set to 30 seconds. Each tick rechecks the license and tries to open the
        /// port if it is not already open.
        /// </summary>
        private System.Timers.Timer tmrStartTimer = new System.Timers.Timer();      
        /// <summary>
        /// Started once the port is found. Every 30 seconds it rereads the configuration so changes
        /// to Active, FilePath or ComPort are picked up.
        /// </summary>
        private System.Timers.Timer tmrChecker = new System.Timers.Timer();
        /// <summary>
        /// Set from the Active column. When false, incoming data is left unread in the port's
        /// buffer and no file is written.
        /// </summary>
        private bool isActive;
        private string strFilelocation =string.Empty;
        private string strComPort = string.Empty;
        /// <summary>
        /// Milliseconds to wait after data first arrives before reading, so more of the
        /// transmission can collect in the buffer. It can be overridden by the optional ST column.
        /// </summary>
        private int iSleepTime = 500;
        public SerialPortReceiverService()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "elnovel Serial Com File Transporter - Receiver";
        } 
        /// <summary>
        /// Closing is attempted twice at most: once, and again after an error if the port still
        /// reports open. The finally block always disposes the port and stops the start timer.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                try
                {
                    this.serialPort.Close();
                    
                }
                catch (Exception ex)
                {
                    Log.SaveLog(ex.Message, "OnStop", Log.LogMessageType.Error);
                    if (this.serialPort.IsOpen)
                        this.serialPort.Close();
                }
            }
            finally
            {
                this.serialPort.Dispose();
                this.tmrStartTimer.Stop();
                WriteLog("SCFT Receiver Service has been stopped.");
            }
        }
        
        /// <summary>
        /// Loads the first row of the first table in the XML configuration. A missing file sets
        /// isActive to false but keeps the last FilePath and ComPort. A read error is logged, and
        /// fields set before the error keep their new values.
        /// </summary>
        private void ReadActive()
        {
            try
            {
                if (File.Exists(strConfigPath))
                {
                    dsConfig = new System.Data.DataSet();
                    dsConfig.ReadXml(strConfigPath);
                    // The row is used only when the table has at least three columns. With fewer
                    // columns, all fields keep their previous values.
                    if (dsConfig.Tables[0].Rows.Count > 0 && dsConfig.Tables[0].Columns.Count>2)
                    {
                        isActive =Convert.ToBoolean(dsConfig.Tables[0].Rows[0]["Active"]);
                        strFilelocation = dsConfig.Tables[0].Rows[0]["FilePath"].ToString();
                        strComPort=dsConfig.Tables[0].Rows[0]["ComPort"].ToString();
                        if (dsConfig.Tables[0].Columns.Contains("ST"))
                        {
                            // A non-numeric ST value throws here; the error is logged and
                            // iSleepTime keeps its earlier value.
                            iSleepTime = Convert.ToInt32(dsConfig.Tables[0].Rows[0]["ST"].ToString());
                        }
                    }
                }
                else
                {
                    isActive = false;
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog(ex.Message, "ReadActive", Log.LogMessageType.Error);
            }
        }
        /// <summary>
        /// Starts the 30-second retry timer first and then attempts an immediate port open, so a
        /// failed open is retried on the next tick.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {               
                WriteLog("SCFT Receiver Service has been started.");
                tmrStartTimer.Interval = 30000;
                // Removing the handler before adding it keeps exactly one subscription even if
                // OnStart runs again.
                this.tmrStartTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.tmrStartTimer_Elapsed);
                this.tmrStartTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.tmrStartTimer_Elapsed);
                tmrStartTimer.Start();
                AssignPortValues();
                
            }
            catch (Exception ex)
            {
                // Stopping and restarting the timer resets its 30-second countdown.
                Log.SaveLog(ex.Message, "OnStart", Log.LogMessageType.Error);
                tmrStartTimer.Stop();
                tmrStartTimer.Start(); 
            }
        }
        /// <summary>
        /// Copies LoggingActive from the configuration into the shared Log flag. If the file or
        /// column is missing, the flag keeps its current value. Exceptions propagate to the caller.
        /// </summary>
        private void SetLoggingStatus()
        {
            if (File.Exists(strConfigPath))
            {
                dsConfig = new System.Data.DataSet();
                dsConfig.ReadXml(strConfigPath);
                if (dsConfig.Tables[0].Rows.Count > 0 && dsConfig.Tables[0].Columns.Contains("LoggingActive"))
                {
                   Log.LoggingActive = Convert.ToBoolean(dsConfig.Tables[0].Rows[0]["LoggingActive"].ToString());
                }
            }
        }
        /// <summary>
        /// Reloads configuration on each checker tick. It does not reopen the port, so a changed
        /// ComPort takes effect only once the port is closed and a later start-timer tick reopens
        /// it.
        /// </summary>
        private void tmrChecker_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ReadActive();
        }
        /// <summary>
        /// Runs every 30 seconds while the start timer is active, including after the port is open,
        /// because AssignPortValues restarts the timer in its finally block.
        /// </summary>
        private void tmrStartTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            
            string strLicenseFileName = Path.Combine(Application.StartupPath, "Serial Com File Transporter - Receiver.lic");
            LicenseManager objManager = new LicenseManager(strLicenseFileName);
            string strErrorMessage = string.Empty;
            if (!objManager.IsValidLicense(ServiceHelper.GetVersionNumber(), out strErrorMessage))
            {
                WriteLog(strErrorMessage);
                // Stopping through the service controller goes through the normal stop path, so
                // OnStop runs and closes the port.
                System.ServiceProcess.ServiceController svcController = new System.ServiceProcess.ServiceController(this.ServiceName);
                svcController.Stop(); 
            }
            else
            {
                // When the port is already open, this call only reloads the configuration.
                AssignPortValues();
            }
            
        }  

        /// <summary>
        /// Reloads configuration, then opens the configured port if it exists and is not yet open.
        /// The start timer is restarted on every path, so the license and port checks keep
        /// repeating.
        /// </summary>
        private void AssignPortValues()
        {
            try
            {
                ReadActive();
                
                // If the port is listed and already open, neither branch runs; only the
                // configuration reload above takes effect.
                if (CheckPortExistOrNot() == true && !this.serialPort.IsOpen)
                {
                    try
                    {
                        // The start timer is paused while opening, and the finally below starts it
                        // again whether or not the open succeeds.
                        tmrStartTimer.Stop();   
                        tmrChecker.Interval = 30000;
                        this.tmrChecker.Elapsed -= new System.Timers.ElapsedEventHandler(this.tmrChecker_Elapsed);
                        this.tmrChecker.Elapsed += new System.Timers.ElapsedEventHandler(this.tmrChecker_Elapsed);
                        tmrChecker.Start();
                        // The old port object is disposed and replaced so each open attempt begins
                        // from a fresh SerialPort with default settings.
                        this.serialPort.Dispose();
                        this.serialPort = new System.IO.Ports.SerialPort();
                        this.serialPort.Close();
                        this.serialPort.PortName = strComPort;
                        WriteLog("Opening COM port - " + this.serialPort.PortName);
                        this.serialPort.BaudRate = 115200;
                        WriteLog("BaudRate - " + this.serialPort.BaudRate.ToString());
                        this.serialPort.Parity = System.IO.Ports.Parity.None;
                        WriteLog("Parity - " + this.serialPort.Parity);
                        this.serialPort.DataBits = 8;
                        WriteLog("DataBits - " + this.serialPort.DataBits.ToString());
                        this.serialPort.StopBits = System.IO.Ports.StopBits.One;
                        WriteLog("StopBits - " + this.serialPort.StopBits.ToString());
                        this.serialPort.Handshake = System.IO.Ports.Handshake.None;
                        WriteLog("Handshake - " + this.serialPort.Handshake.ToString());
                        this.serialPort.DiscardNull = false;
                        this.serialPort.DtrEnable = true;
                        this.serialPort.RtsEnable = true;
                        // Buffer size is in bytes and the timeout in milliseconds; both are set to
                        // 55,200,000.
                        this.serialPort.ReadBufferSize = 55200000;
                        this.serialPort.ReadTimeout = 55200000;
                        WriteLog("Opening Serial port......");
                        this.serialPort.Open();               
                        WriteLog("Port opened successfully");                                                                      
                        // The handler is attached after Open succeeds. The -= before += keeps it
                        // from being attached twice to the same port object.
                        this.serialPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(this._serialPort_DataReceived);
                        this.serialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this._serialPort_DataReceived);
                    }

                    catch (SystemException)
                    {
                        WriteLog("Unsuccessful attempt to open Serial Com port.");
                        SerialPortReceiver.Utility.Log.SaveLog("Unsuccessful attempt to open Serial Com port.", "SettingPort", SerialPortReceiver.Utility.Log.LogMessageType.Error);
                        WriteLog("Trying again.......");
                        tmrStartTimer.Stop();
                        tmrStartTimer.Start();
                    }
                    finally
                    {                       
                        tmrStartTimer.Start();
                    }
                }
                else if (!this.serialPort.IsOpen)
                {
                    // Reached when the configured name is not among the system's ports and the
                    // port is not open; the timer restart retries in 30 seconds.
                    WriteLog("Cannot receive files as no Com port exists");
                    SerialPortReceiver.Utility.Log.SaveLog("Cannot receive files as no Com port exists", "CheckPortExistOrNot", SerialPortReceiver.Utility.Log.LogMessageType.Error);
                    WriteLog( " Trying again.......");
                    tmrStartTimer.Stop();
                    tmrStartTimer.Start();
                }
            }
            catch (Exception ex)
            {
                SerialPortReceiver.Utility.Log.SaveLog(ex.Message, "tmrStartTimer_Elapsed", SerialPortReceiver.Utility.Log.LogMessageType.Error);
                tmrStartTimer.Stop();
                tmrStartTimer.Start();
            }
        }
        /// <summary>
        /// Compares the configured name with each installed port name, ignoring case. For example,
        /// "com3" matches "COM3". An empty ComPort matches nothing.
        /// </summary>
        private bool CheckPortExistOrNot()
        {
            foreach (string s in SerialPort.GetPortNames())
            {
                if (s.ToLower() == strComPort.ToLower())
                    return true;                
            }
            return false;
        }       
        /// <summary>
        /// Runs on a serial-port worker thread. The lock serializes buffer access, since
        /// SaveFileToLocation reads and changes the static buffer.
        /// </summary>
        private void _serialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            try
            {
                 if(isActive==true)
                  lock (objlstFileCollection)
                   SaveFileToLocation();
               
            }
             catch (Exception ex)
             {
                 SerialPortReceiver.Utility.Log.SaveLog(ex.Message, "_serialPort_DataReceived", SerialPortReceiver.Utility.Log.LogMessageType.Error);
             }
        }
        /// <summary>
        /// Reads whatever is waiting and either appends it to the buffer or, on the end marker,
        /// hands the buffered bytes to WriteMethod and empties the buffer.
        /// </summary>
        private void SaveFileToLocation()
        {
            try
            {
                // The array is sized from the count before the sleep, so bytes that arrive during
                // the sleep stay in the port buffer for a later event.
                byte[] receivedBytes = new byte[serialPort.BytesToRead];
                if (receivedBytes.Length > 0)
                {
                    Thread.Sleep(iSleepTime);
                    serialPort.Read(receivedBytes, 0, receivedBytes.Length);

                    // a 2-byte read is the end marker only once the collected BinaryFormatter stream is whole (its last record, MessageEnd, is 0x0B)
                    if (receivedBytes.Length == 2 && objlstFileCollection.Count > 0 && objlstFileCollection[objlstFileCollection.Count - 1] == 0x0B)
                    {
                        // After the write attempt, successful or not, the buffer is cleared so the
                        // next file starts empty. The 2-byte marker itself is never added.
                        WriteMethod(objlstFileCollection.ToArray());
                        objlstFileCollection.Clear();
                    }
                    else
                    {
                        // Any read that is not the end marker is appended. This includes a 2-byte
                        // read that arrives while the buffer does not yet end in 0x0B.
                        objlstFileCollection.AddRange(receivedBytes);
                    }

                }

            }
            catch (Exception ex)
            {
                // An error discards everything collected so far, so a partly received file is lost
                // and the next bytes start a new buffer.
                objlstFileCollection.Clear();
                SerialPortReceiver.Utility.Log.SaveLog(ex.Message, "SaveFileToLocation", SerialPortReceiver.Utility.Log.LogMessageType.Error);
            }
        }
        /// <summary>
        /// Appends a timestamped line to LogFile.txt in the startup folder. Because the logging
        /// setting is reread on every call, toggling LoggingActive in the configuration works
        /// without a restart.
        /// </summary>
        public  void WriteLog(string strMessage)
        {
           try
           {
               SetLoggingStatus();
               if (Log.LoggingActive == false)
                   return;
                ServiceHelper.SetApplicationCulture();
                // AppendText creates the file if it is absent, and disposing the writer closes the
                // file after each line.
                using (System.IO.StreamWriter w = System.IO.File.AppendText(System.IO.Path.Combine(Application.StartupPath, "LogFile.txt")))
                w.WriteLine(DateTime.Now.ToString("dd/MMM/yyyy h:mm:ss tt") + "   -   " + strMessage);
           }
           catch(Exception ex)
           {
               SerialPortReceiver.Utility.Log.SaveLog(ex.Message, "WriteLog", SerialPortReceiver.Utility.Log.LogMessageType.Error);
           }
        }
        /// <summary>
        /// Deserializes a completed buffer and writes its FileContent to the configured folder.
        /// Failures are logged, and nothing is written.
        /// </summary>
        public void WriteMethod(byte[] byteReceived)
        {
            if (byteReceived.Length > 0)
            {
                FileTransferBO obj =new FileTransferBO();
                try
                {
                    // Returns null when deserialization fails; in that case nothing is written,
                    // and the error has already been logged by ByteArrayToObject.
                    object objSent = ByteArrayToObject(byteReceived);
                    if (objSent != null)
                    {
                        obj = (FileTransferBO)objSent;
                        WriteLog("Receiving file - " + obj.FileName);

                        System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(28591);
                        // Path.GetFileName drops any directories sent by the sender, so the file
                        // lands directly in strFilelocation. FileMode.Create overwrites an
                        // existing file with the same name.
                        using (BinaryWriter writer = new BinaryWriter(File.Open(Path.Combine(strFilelocation, Path.GetFileName(obj.FileName)), FileMode.Create), encoding))
                        {
                            writer.Write(obj.FileContent);
                            WriteLog("File successfully received");
                        }

                    }
                }
                catch (Exception ex)
                {
                    SerialPortReceiver.Utility.Log.SaveLog(ex.Message, "WriteMethod", SerialPortReceiver.Utility.Log.LogMessageType.Error);
                }
                finally
                {
                    obj = null;
                }
            }
        }

        /// <summary>
        /// Copies the bytes into a memory stream, rewinds it, and deserializes with the restricting
        /// binder. Any exception, including a binder rejection, is logged and returns null.
        /// </summary>
        private object ByteArrayToObject(byte[] arrBytes)
        {
            MemoryStream memStream = new MemoryStream();
            BinaryFormatter binForm = new BinaryFormatter();
            // The binder limits which types the formatter may build from the received stream.
            binForm.Binder = new FileTransferBinder();
            try
            {
                memStream.Write(arrBytes, 0, arrBytes.Length);
                memStream.Seek(0, SeekOrigin.Begin);
                memStream.Position = 0;
                return binForm.Deserialize(memStream);
            }
            catch (Exception ex)
            {
                SerialPortReceiver.Utility.Log.SaveLog(ex.Message, "ByteArrayToObject", SerialPortReceiver.Utility.Log.LogMessageType.Error);
                return null;
            }
            finally
            {
                
                binForm = null;
                memStream.Close();
                memStream.Dispose();
            }
        }

        /// <summary>
        /// Resolves serialized type names only inside the assembly that defines FileTransferBO.
        /// </summary>
        private sealed class FileTransferBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Assembly allowedAssembly = typeof(FileTransferBO).Assembly;
                // Only the simple assembly name is compared, so version, culture and key in the
                // stream's assembly name are ignored.
                if (new AssemblyName(assemblyName).Name == allowedAssembly.GetName().Name)
                {
                    Type type = allowedAssembly.GetType(typeName);
                    if (type != null)
                        return type;
                }
                // Any type outside that assembly, or a name it cannot resolve, throws.
                // ByteArrayToObject catches this and returns null.
                throw new SerializationException("Unexpected type in received data: " + typeName);
            }
        }
    }
}
