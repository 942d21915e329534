using System;
using System.Windows.Forms;
using SpikeUI_Main;
using DiagnosticToolExec;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security;
using System.Diagnostics;
using System.Management;
using System.IO.Compression;
using System.Security.Principal;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using SystemInfo;

namespace utils
{
    /// <summary>
    /// Entry point to all the supporting utility functions that assist in the execution of the diagnimon workflow
    /// </summary>
    static class utilityfunctions
    {

    
    /// <summary>
    /// The workflow thread spins until this turns true. toggleKillAcro flips it.
    /// </summary>
    public static bool killAcrobat;
    public static bool procdump;
    public static bool procmon;
    public static bool regInfo;
    public static bool getdll;
    public static bool sysinfo;
    public static string readerPath;
    public static string acrobat;
    public static bool readerStatus;
    public static bool acrobatStatus;
    /// <summary>
    /// "-1" means no version was detected. The string is spliced unchanged into registry key paths.
    /// </summary>
    public static string rdrversion ;
    public static string acroversion;
    public static string acroprod;
    /// <summary>
    /// Paths are pushed here by fileListInTempDir, and nothing clears the stack, so
    /// entries accumulate across calls.
    /// </summary>
    public static System.Collections.Stack fileList;
    public static int progressValue;
    public static string tempDirPath;
    public static string log_textbox;
    /// <summary>
    /// 0 by default and 1 when the arguments contain "full". The value is handed unchanged to the
    /// native dump call.
    /// </summary>
    public static int debug_mode;
    public static bool browser;
    public static string browser_url;
    public static string userBrokerLogFilePath;
    public static string overriderdr;
    public static string overrideacrobat;
    public static bool onceoverriden;

        /// <summary>
        /// Reads the version overrides from conf.conf, after copying it into the temp directory.
        /// </summary>
        /// <returns>True if the configuration file was found and read</returns>
        public static bool overrides()
        {
            // The temp directory must exist before the configuration file is copied into it.
            getTempDir();
            string confFilePath = tempDirPath + "\\conf.conf";
            try
            {
                // Both the check and the copy resolve "conf.conf" against the current working
                // directory.
                if (System.IO.File.Exists("conf.conf"))
                {
                    // The copy overwrites an older one, so an edited file is read below.
                    System.IO.File.Copy("conf.conf", confFilePath, true);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception copyException)
            {
                Console.WriteLine(copyException.ToString());
            }
            if (System.IO.File.Exists(confFilePath))
            {
                Console.WriteLine("File Found");
                // Each read starts without overrides, so a missing element leaves its field null.
                overriderdr = null;
                overrideacrobat = null;
                try
                {
                    // The temp copy is read, not the original.
                    using (XmlReader confReader = XmlReader.Create(confFilePath))
                    {
                        while (confReader.Read())
                        {
                            if (confReader.IsStartElement())
                            {
                                switch (confReader.Name)
                                {
                                    case "reader":
                                        // For <reader>11.0</reader>, this Read moves onto the text
                                        // node, so Value is "11.0" after trimming.
                                        confReader.Read();
                                        overriderdr = confReader.Value.Trim();
                                        break;
                                    case "acrobat":
                                        confReader.Read();
                                        overrideacrobat = confReader.Value.Trim();
                                        break;
                                }
                            }
                        }
                    }
                }
                catch (XmlException confException)
                {
                    // A malformed file is logged and counts as no configuration.
                    Console.WriteLine(confException.ToString());
                    return false;
                }
                // This returns true whenever the temp copy could be read, whichever elements it
                // held.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Flip the flag that signals the workflow to stop the monitored product.
        /// </summary>
        public static void toggleKillAcro()
        {
            killAcrobat = !killAcrobat;
        }

         /// <summary>
         /// This runs once, before the class is first used. It calls versionInfo, and through it
         /// overrides, so conf.conf is already read at type initialization. An exception escaping
         /// here makes every later use of the class throw TypeInitializationException.
         /// </summary>
         static utilityfunctions()
         {
             killAcrobat = false;
             procdump = false;
             procmon=false;
    regInfo = false;
            getdll = false;
           sysinfo = false;
            readerPath="";
            acrobat="";
            readerStatus=false;
            acrobatStatus = false;
            rdrversion="-1";
            acroversion="-1";
            // With no product word in the arguments, the reader executable is the launch target.
            acroprod = "acrord32";
            fileList = new System.Collections.Stack();
            progressValue=0;
            debug_mode=0;
            browser=false;
            browser_url="";
            userBrokerLogFilePath="";
            onceoverriden=false;
             getTempDir();
             versionInfo();
        }

        /// <summary>
        /// Set and create the temp directory where all the logs are written.
        /// </summary>
        public static bool getTempDir()
        {
            // GetTempPath already ends with a separator, so the result holds a doubled one, as in
            // %TEMP%\\AcroMon\, and it always ends with a separator. Callers append file names
            // directly, and the callers that add another backslash still give paths Windows
            // accepts.
            tempDirPath = System.IO.Path.GetTempPath() + System.IO.Path.DirectorySeparatorChar + "AcroMon" + System.IO.Path.DirectorySeparatorChar;
            // CreateDirectory does nothing when the directory already exists.
            System.IO.Directory.CreateDirectory(tempDirPath);
            return true;
        }

        public static void ZipFolder()
        {
        }

        /// <summary>
        /// Ask the UI thread to show the start/stop button.
        /// </summary>
        public static void expose_startstop_in_worker()
        {
            // BeginInvoke posts the call and returns at once, so the worker never waits on the UI
            // thread.
            MainCaller.mainCaller.BeginInvoke(new MethodInvoker(MainCaller.mainCaller.bt_expose_start_stop_button));
        }

        /// <summary>
        /// Store the message and ask the UI thread to show it in the log box.
        /// </summary>
        public static void log_textbox_exposewrap(string update_log)
        {
            // This is a single shared slot that the UI callback reads when it runs. Invoke waits
            // for the callback, so the next message cannot overwrite it before it is shown.
            log_textbox = update_log;
            MainCaller.mainCaller.Invoke(new MethodInvoker(MainCaller.mainCaller.txt_log_exposed));
        }

        public static void button_done_exposed_workflow()
        {
        }

        /// <summary>
        /// Fill the progress bar and ask the UI thread to show it.
        /// </summary>
        public static void maxProgressValue()
        {
            progressValue = MainCaller.mainCaller.progress_bar.Maximum;
            MainCaller.mainCaller.BeginInvoke(new MethodInvoker(MainCaller.mainCaller.progress_bar_exposed));
        }

        /// <summary>
        /// Delete the logs left over from a previous run in the temp directory.
        /// </summary>
        public static void cleanUp()
        {
            Stack oldFiles = fileListInTempDir();
            // A file that cannot be deleted is logged and skipped, and the rest are still tried.
            foreach (string oldFile in oldFiles)
            {
                try
                {
                    delExistingFile(oldFile);
                }
                catch (Exception cleanupException)
                {
                    Console.WriteLine(cleanupException.ToString());
                }
            }
        }

        /// <summary>
        /// Collect the files in the temp directory that were created by the tool.
        /// </summary>
        public static Stack fileListInTempDir()
        {
            try
            {
                DirectoryInfo tempDir = new DirectoryInfo(tempDirPath);
                FileInfo[] tempFiles = tempDir.GetFiles();
                foreach (FileInfo tempFile in tempFiles)
                {
                    // Names are matched by suffix. "reginfo" has no dot, so any name ending in it
                    // matches. ".exe" also removes a procmon.exe copied here earlier, which makes
                    // ProcmonDownload copy or download it again.
                    string[] extensions = new string[] { ".dmp", ".csv", "reginfo", ".dllinfo", ".log", ".pml", ".exe", ".reg", ".pmc", ".conf" };
                    foreach (string extension in extensions)
                    {
                        try
                        {
                            if (tempFile.ToString().ToLower().EndsWith(extension))
                            {
                                // tempDirPath already ends with a separator, so this adds a second
                                // one, which Windows accepts.
                                fileList.Push(tempDirPath + "\\" + tempFile.Name);
                            }
                        }
                        catch (Exception extensionException)
                        {
                            Console.WriteLine(extensionException.ToString());
                        }
                    }
                }
                return fileList;
            }
            catch (Exception listException)
            {
                Console.WriteLine(listException.ToString());
                return fileList;
            }
        }
     
        /// <summary>
        /// This functions parameterized the the args that are passed to the executable
        /// the parameters are based in these parameters, the workflow is decided.
        /// </summary>
        /// <param name="args"> Arguments passed to the Executable</param>
        public static void parameterizeArgs(string args)
        {
            // Each test is a substring search over the whole argument string. Flags are only ever
            // set to true here, never cleared.
            if (args.ToLower().Contains("procdump"))
            {
                procdump = true;
            }
            if (args.ToLower().Contains("procmon"))
            { 
                procmon=true;
            }
            if (args.ToLower().Contains("reginfo"))
            {
                regInfo=true; 
            }
            if (args.ToLower().Contains("getdll"))
            { 
                getdll=true;
            }
            if (args.ToLower().Contains("sysinfo"))
            {
                sysinfo = true;
            }
            if (args.ToLower().Contains("acrord32"))
            {
                acroprod = "acrord32";
            }
            // This test comes after the "acrord32" test, so when both words appear the product is
            // "acrobat".
            if (args.ToLower().Contains("acrobat"))
            {
                acroprod = "acrobat";
            }
            if (args.ToLower().Contains("full"))
            {
               debug_mode=1;
            }
            if (args.ToLower().Contains("browser"))
            {
                browser=true;

            }
        
        }
        
        /// <summary>
        /// Get the current version of the Installed Adobe Acrobat/Reader Product
        /// </summary>
        public static void versionInfo()
        {
            // The install paths are refreshed first so the version tests below see the current
            // registry.
            utilityfunctions.acrobatPath();
            if (utilityfunctions.readerStatus)
            {
                
                // The version is inferred from a substring of the install path, and "11" is tested
                // before "10". A path such as ...\Reader 11.0\Reader\AcroRd32.exe gives "11.0".
                if (utilityfunctions.readerPath.Contains("11"))
                {
        
                    utilityfunctions.rdrversion = "11.0";
                }
                else if (utilityfunctions.readerPath.Contains("10"))
                {
             
                    utilityfunctions.rdrversion = "10.0";
                }
                else if (utilityfunctions.readerPath.Contains("DC"))
                { 
              
                    utilityfunctions.rdrversion = "DC";
                }
                else if (utilityfunctions.readerPath.Contains("Beta"))
                {
          

                    utilityfunctions.rdrversion = "Beta";
                }
                else
                {
                  utilityfunctions.rdrversion = "-1";
                }
                
                
            }
            
           if (utilityfunctions.acrobatStatus)
           {
              
              if (utilityfunctions.acrobat.Contains("11"))
              {
           
                  utilityfunctions.acroversion = "11.0";
              }
              else if (utilityfunctions.acrobat.Contains("10"))
              {
              
                  utilityfunctions.acroversion = "10.0";
              }
              else if (utilityfunctions.acrobat.Contains("DC"))
              {
        
                  utilityfunctions.acroversion = "DC";
              }
              else if (utilityfunctions.acrobat.Contains("Beta"))
              {
          
                  utilityfunctions.acroversion = "Beta";
              }
              else
              {
              utilityfunctions.acroversion = "-1";    
              }
               
           }
           
            
           // A present configuration file replaces each version that it names, even when
           // detection found one.
           if (overrides())
            {
                utilityfunctions.acroversion = overrideacrobat ?? utilityfunctions.acroversion;
                utilityfunctions.rdrversion = overriderdr ?? utilityfunctions.rdrversion;    
            }

            
        }
        /// <summary>
        /// Gets the Reader and Acrobat Product Path from the registry
        /// </summary>
         public static void acrobatPath()
        {
        
            try
            {
                // This reads the default value of the App Paths key. Any missing key in the chain
                // throws NullReferenceException, which counts as not installed.
                readerPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("Microsoft").OpenSubKey("Windows").OpenSubKey("CurrentVersion").OpenSubKey("App Paths").OpenSubKey("AcroRd32.exe").GetValue("").ToString();
                readerStatus = true;
            }
            catch (Exception readerPathException)
            {
                Console.WriteLine(readerPathException.ToString());
                readerStatus = false;
            }
            try
            {
                acrobat = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("Microsoft").OpenSubKey("Windows").OpenSubKey("CurrentVersion").OpenSubKey("App Paths").OpenSubKey("Acrobat.exe").GetValue("").ToString();
                acrobatStatus = true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
               
                Console.WriteLine("Acrobat not installed");
                acrobatStatus = false;
            }
         }


        /// <summary>
        /// Disable the lock down path
        /// </summary>
         public static void brokerLogDisable()
         {
             try
             {

                 
                 string privilegedKeyPath;
                 // With rdrversion "DC", this opens Software\Adobe\Acrobat Reader\DC\Privileged
                 // under HKCU.
                 privilegedKeyPath = "Software\\Adobe\\Acrobat Reader\\"+rdrversion+"\\Privileged";
                 RegistryKey chckBrokerkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(privilegedKeyPath, true);
                 // When the value is absent, DeleteValue throws, and the restore below is skipped
                 // through the catch.
                 chckBrokerkey.DeleteValue("tBrokerLogfilePath");
                 // This restores the path that brokerLogEnable found before overwriting it. An
                 // empty string means there was none, so the value stays deleted.
                 if (userBrokerLogFilePath != null && userBrokerLogFilePath != "")
                 {
                     chckBrokerkey.SetValue("tBrokerLogfilePath", userBrokerLogFilePath, RegistryValueKind.String);
                 }

             }
             catch (Exception brokerLogException)
             {
                 Console.WriteLine(brokerLogException.ToString());
             }
         }

        /// <summary>
        /// Enable broker Logging and set the path for the lock down path
        /// </summary>
         public static void brokerLogEnable()
        {
            try
            {
                // Detection runs again so the key path uses the current version and any override.
                versionInfo();
                string privilegedKeyPath;
                privilegedKeyPath = "Software\\Adobe\\Acrobat Reader\\"+rdrversion+"\\Privileged";
                RegistryKey chckBrokerkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(privilegedKeyPath, true);
                String userBrokerFilePath = tempDirPath + "AdbeReaderBroker.log";
                if (chckBrokerkey.GetValue("tBrokerLogfilePath") == null)
                {
                    chckBrokerkey.SetValue("tBrokerLogfilePath", userBrokerFilePath, RegistryValueKind.String);
                }
                else
                {
                    // The user's existing path is saved so brokerLogDisable can put it back.
                    userBrokerLogFilePath = chckBrokerkey.GetValue("tBrokerLogfilePath").ToString();
                }
                chckBrokerkey.SetValue("tBrokerLogfilePath", userBrokerFilePath, RegistryValueKind.String);

            }
            catch (Exception brokerLogException)
            {
                Console.WriteLine(brokerLogException.ToString());
            }

        }

        /// <summary>
        /// Creates an Array of integers to monitor certain acrobat/readers child process.
        /// </summary>
        /// <param name="pid"> Parameter passed is the PID of the parent process to put that into the array for monitoring.</param>
        /// <returns></returns>
        public static int[] iterateChildren(int pid)
        {
            List<int> childrenPid = new List<int>();
            try
            {
                // Only direct children are returned. Deeper descendants are reached when callers
                // recurse.
                ManagementObjectSearcher childsearcher =
                    new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
                ManagementObjectCollection moc = childsearcher.Get();
                foreach (ManagementObject mo in moc)
                {
                    childrenPid.Add(Convert.ToInt32(mo["ProcessID"]));
                }
                
            }
            catch (Exception childrenException)
            {
                Console.WriteLine(childrenException.ToString());

            }
            // When there are no children, or the WMI query fails, the result is {0} and never
            // empty. Callers read element 0 and test it against 0.
            if (childrenPid.Count == 0)
            {
                childrenPid.Add(0);
            }
            return childrenPid.ToArray();
        }
        /// <summary>
        /// End the target process using program's PID. 
        /// </summary>
        
        public static void proccessicide(int pid)
		{
            // Descendants are killed depth-first before the process itself, while the parent PID
            // still links them. A process that has already exited makes GetProcessById throw, and
            // that is only logged.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
			ManagementObjectCollection moc = searcher.Get();
			foreach (ManagementObject mo in moc)
			{
                proccessicide(Convert.ToInt32(mo["ProcessID"]));
			}

			{
				try
				{
					Process proc = Process.GetProcessById(pid);
                    proc.Kill();
				}
				catch (Exception procExc)
				{

					Console.WriteLine(procExc.ToString());
				}
			}


		}
        /// <summary>
        /// Delete an existing file.
        /// </summary>

        public static void delExistingFile(string fileName)
        {

            // Nothing happens for a missing file. A locked file still throws to the caller.
            if (System.IO.File.Exists(fileName))
            {
                System.IO.File.Delete(fileName);

            }
        }
	
    }


}
