using System;
using System.Windows.Forms;
using SpikeUI_Main;
using System.IO;
using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Security.Cryptography;
using utils;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DiagnosticToolExec
{
/// <summary>
/// Entry point to Processes that needs to be executed and run
/// </summary>
    public class DiagnosticToolExec
    {
        /// <summary>
        /// One ProcessStartInfo serves both starting and terminating procmon, so ProcmonKill uses
        /// the FileName set by ProcmonRun.
        /// </summary>
        public class ProcMon
        {
            #region variables_procmon

            private ProcessStartInfo procmonprocess = new ProcessStartInfo();
            private Process exeProcess = new Process();
			#endregion

            /// <summary>
            /// Terminate the Procmon exe, with no filters so the terminate switch is not ignored.
            /// </summary>
            public bool ProcmonKill()
            {

                try
                {
                    // Without an earlier ProcmonRun, FileName is empty, Start throws
                    // InvalidOperationException, and that is logged. The method returns true
                    // either way.
                    procmonprocess.Arguments = "/NoFilter /terminate";
                    exeProcess = Process.Start(procmonprocess);
                    return true;
                }
                catch (Exception procmonexc)
                {
                    if (procmonexc is InvalidOperationException)
                    {
                        Console.WriteLine("Procmon did not initialize");
                    }
                    return true;
                }

               
            }



            /// <summary>
            ///Get the Procmon Executable, if Procmon Is not in the local Path
            ///download it from using the webclient.
            /// </summary>
            /// <returns></returns>
            public bool ProcmonDownload()
            {


                // This returns false only when procmon was not requested. Declining the download
                // returns true but clears the procmon flag, so ProcmonRun then does nothing.
                if (utilityfunctions.procmon)
                {

                    // The configuration is copied with overwrite, so the local file always
                    // replaces an earlier copy.
                    if (System.IO.File.Exists("Amon.pmc"))
                    {
                        System.IO.File.Copy("Amon.pmc", utilityfunctions.tempDirPath + @"\Amon.pmc", true);
                    }
                    // An executable already in the temp directory is used. Else the local one is
                    // copied, and without one the user is asked whether to download.
                    if (System.IO.File.Exists(utilityfunctions.tempDirPath + @"\procmon.exe"))
                    {
                        return true;
                    }
                    if (System.IO.File.Exists("procmon.exe"))
                    {
                        

                        System.IO.File.Copy("procmon.exe", utilityfunctions.tempDirPath + @"\procmon.exe", true);
                        return true;
                    }
                    else
                    {
                        if (System.Windows.Forms.MessageBox.Show("Do you want to download Procmon and Run it?", "Question", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                        {
                           
                            String downloadUrlRoot = "https://live.sysinternals.com/";
                            String downloadFileName = "procmon.exe";
                            String URLDownloadPath = null;
                            System.Net.WebClient webclient = new System.Net.WebClient();
                            URLDownloadPath = downloadUrlRoot + downloadFileName;
                            // DownloadFile overwrites the target. Network errors are not caught
                            // here and end the whole workflow in initProgram.
                            webclient.DownloadFile(URLDownloadPath, utilityfunctions.tempDirPath + @"\" + downloadFileName);


                            return true;
                        }
                        else
                        {
                            utilityfunctions.procmon = false;
                            return true;
                        }
                    }
                }
                else
                {
                    return false;
                    
                
                }
               
            }

            /// <summary>
            /// Once we have the Procmon executable downloaded, Run it to create a backing file 
            /// for Procmon.
            /// </summary>
            public bool ProcmonRun()
            {
               
                if (utilityfunctions.procmon)
                {
                    try
                    {
                        string Backingfile = utilityfunctions.tempDirPath + "ProcMonLog.pml";
                        // The previous backing file is removed so the capture starts empty.
                        utilityfunctions.delExistingFile(Backingfile);
                        if (System.IO.File.Exists(utilityfunctions.tempDirPath + @"\Amon.pmc"))
                        {
                            // The relative Amon.pmc resolves against the working directory that
                            // procmon inherits from this process, which is where the configuration
                            // was found.
                            procmonprocess.Arguments = " /AcceptEula  /Quiet /LoadConfig Amon.pmc /Minimized /backingfile \"" + Backingfile + "\"";
                        }
                        else
                        {
                            procmonprocess.Arguments = " /AcceptEula  /NoFilter /Quiet  /Minimized /backingfile \"" + Backingfile + "\"";
                        }
                        procmonprocess.FileName = utilityfunctions.tempDirPath + @"\procmon.exe";
                        procmonprocess.UseShellExecute = false;
                        procmonprocess.WindowStyle = ProcessWindowStyle.Hidden;
                        exeProcess = Process.Start(procmonprocess);

                        //As we do not have a direct handle to the procmon program,
                        //iterate through the procmon processes child processes,
                        //we consider this as ready when the procmon process has atleast one child process.

                        //wait for Child Process id 
                        for (int iterator = 0; iterator < 10; iterator++)
                        {
                            // This polls up to 10 times, 500 ms apart, so it waits at most about 5
                            // s and stops early once procmon has a child.
                            if (utilityfunctions.iterateChildren(exeProcess.Id)[0] != 0)
                            { break; }
                            Thread.Sleep(500);
                        }
						

                        // Reported as started whether or not a child was seen during the wait.
                        return true;
                   }		
                    catch (Exception procmonExecexc)
                    {
                        Console.WriteLine(procmonExecexc.ToString());
                       return false;
                        
                    }
                    
                }

                else
                {
                    return true;
                }
            }
            
        }
        /// <summary>
        /// pid_status records each PID already dumped. dumpMonitor walks the process tree from the
        /// launched viewer and dumps each new PID once.
        /// </summary>
        public class ProcInfo
        {
            #region variables_proc_info

            private ProcessStartInfo procdumpProcess = new ProcessStartInfo();
            private Process exeProcess = new Process();
            public static Stack procdump_handles = new Stack();

      
        /// <summary>
        /// A key that is present means handled. TryGetValue yields false for unknown PIDs.
        /// </summary>
        public Dictionary<int, bool> pid_status = new Dictionary<int, bool>();
		#endregion

        #region regdump
        private ProcessStartInfo regProcess = new ProcessStartInfo();
        private Process regExe = new Process();
        /// <summary>
        /// Every call exports the same key into the same regInfo.reg, and /y overwrites the file
        /// without a prompt.
        /// </summary>
        public bool regDump(int executingPid)
        {
            if (utilityfunctions.regInfo)
            {
                try
                {
                    string regPath = utilityfunctions.tempDirPath + @"regInfo.reg";
                    // Quotes are stripped so the version cannot close the quoted key path early. A
                    // null version becomes an empty string.
                    string acroversion = (utilityfunctions.acroversion ?? "").Replace("\"", "");
                    // With acroversion "DC", the arguments name the key HKCU\Software\Adobe\Adobe
                    // Acrobat\DC and then the regInfo.reg path.
                    regProcess.Arguments = "export" + " \"HKCU\\Software\\Adobe\\Adobe Acrobat\\"+acroversion+"\" "+ "   \"" + regPath + "\"  /y ";
                    Console.WriteLine(regProcess.Arguments);
                    regProcess.FileName = "reg.exe";
                    regProcess.UseShellExecute = false;
                    regProcess.WindowStyle = ProcessWindowStyle.Hidden;
                    // reg.exe is not waited on. True means only that it started, not that the
                    // export succeeded.
                    regExe = Process.Start(regProcess);
                  Console.WriteLine(regExe.Id+"handle PID");

                    return true;
                }catch(Exception regexcp)
                {
                    Console.WriteLine(regexcp.ToString());
                    return false;
                }
            }
            else
            {
                return true;
            }
        
        }
        #endregion

		#region procdump
        



            public bool ProcdumpKill()
            {
                try
                {
                    utilityfunctions.proccessicide(exeProcess.Id);
                }
                catch (InvalidOperationException)
                {
                    // Dumps run through the native call, so no procdump process was started.
                    Console.WriteLine("Procdump did not initialize");
                }
                return true;
            }


            /// <summary>
            /// Spawn a worker thread and call Procdump on the targeted acrobat/reader process
            /// </summary>
            /// <param name="executingPid">Integerhandle the PID of the tagertted process</param>
            /// <returns>True  - Worker thread Spawned </returns>
            public bool ProcDumpRun(int executingPid)
            {
                
                // A background thread does not keep the application alive after the main thread
                // ends.
                Thread Procdumpthread = new Thread(new ParameterizedThreadStart(ProcDump_Thread));
                Procdumpthread.IsBackground = true;
                Procdumpthread.Start(executingPid);
                Procdumpthread.Name = executingPid.ToString() + "thread_ProcdumpThread";

                return true;
            }


     
      
           
            /// <summary>
            /// Create a Delegation ParameterizedThreadStart that accepts the target integer PID to call the procdump.dll
            /// We could have directly called the dll but as we need to now execute the dll twice (once on the exe and once on the dll)
            /// we reuse the codechunk by making this a delegation. 
            /// </summary>
            /// <param name="executingPid"></param>
            public void ProcDump_Thread(object executingPid)
            {
                // The dump file is named after the PID, so PID 4120 gives %TEMP%\AcroMon\4120.dmp.
                // A later dump of the same PID targets the same file.
                String Path = utilityfunctions.tempDirPath + (int)executingPid + ".dmp";
                try
                {

                    // The native call blocks this thread until it returns. A missing dll or entry
                    // point raises an exception that is logged here.
                    Procdump((int)executingPid, Path, utilityfunctions.debug_mode);
                }
                catch(Exception procDumpexp)
                {
                    Console.WriteLine(procDumpexp.ToString());
                    
                }

            }

			
        #endregion

        #region dll_support

        /// <summary>
        /// Native call that writes a dump of the process to the given file.
        /// </summary>
        /// <param name="pid"></param>
        /// <param name="filearg"></param>
        /// <param name="debug_mode"></param>
        /// <returns></returns>
        [DllImport("procdump.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Procdump(int pid, string filearg, int debug_mode);


		#endregion

        #region dumpWhile
         /// <summary>
        /// Exposed worker thread that dumps the processes periodically.
        /// This one calls the internal dumpMonitor function perpetually until 
        /// there is an exception or an explicit signal to stop the monitoring.
        /// </summary>
        /// <param name="acro_pid"></param>
        public void dumpWhile(Object acro_pid)
        {
            try
            {
                // This loops until the launched process has exited, or the thread is aborted, by
                // dumpMonitor on an error or by the main workflow. A ThreadAbortException caught
                // below is raised again at the end of the catch block regardless.
                while (true)
                {
                    dumpMonitor(acro_pid);
                }
            }
            catch (Exception whileexec)
            {
                if (whileexec is ArgumentException)
                {

                }
                else
                {
                    throw whileexec;
                }

            }
        }


        
        
        /// <summary>
        /// Monitors the Acrobat processes and it's over lineage to make sure we attach ourselfs to every process
        /// that belches out of Reader/ Acrobat. 
        /// </summary>
        /// <param name="acro_pid"></param>
        public void dumpMonitor(Object acro_pid)
        {

            try
            {





                bool Childflag, flag;
                // Once the process has exited, GetProcessById throws ArgumentException. The outer
                // catch logs it and passes it on: for the launched process dumpWhile then ends
                // monitoring, and for a child the walk over its parent's children goes on.
                // Under Mono this can be the full path of the executable, so only its file name is
                // compared.
                string procName = Path.GetFileName(Process.GetProcessById((int)acro_pid).ProcessName);
                if (procName.ToLower() != "acrord32" && procName.ToLower() != "acrobat")
                {
                    // In browser mode, a process not named acrord32, acrobat or iexplore is marked
                    // handled before the check below, on every pass. It is never dumped, but its
                    // children are still walked.
                    if (utilityfunctions.browser)
                    {
                        if (procName.ToLower() != "iexplore")
                        {
                            pid_status[(int)acro_pid] = true;
                        }
                    }
                }
				
				
                //The PID are added to the Dictionary of PIDs,after being enumerated based on a flag.
                //initial flag is false and then permanantly set to true after being attached once.
                try
                {
                    //add.ADD- throws exception process existing in the collection.hence move it under the try.
                    pid_status.TryGetValue((int)acro_pid,out flag);
                    // TryGetValue leaves the flag false for an unknown PID, so false means not
                    // dumped yet.
                    if (flag == false)
                    {

                        //Exception flag=False runs through valid proccess at all time.
                        // this is why the wait time of below is at 500
                        Thread.Sleep(500);
                        // Each new PID gets one dump thread and one registry export. It is then
                        // marked so later passes skip it.
                        ProcDumpRun((int)acro_pid);
                        regDump((int)acro_pid);
                        pid_status.Add((int)acro_pid, true);
                        // Code is entered everytime a new proc dump is called.
                        //assumption is foreach new procdump there is a corresponding new memory being consumed hence it needs to be dumped.
                    }
                    // A result of {0} means no children. The childpid != 0 test below filters it
                    // out.
                    int[] childPids = utilityfunctions.iterateChildren((int)acro_pid);
                    foreach (int childpid in childPids)
                    {
                        //flag to detect the processes that's already dumping.                        
                        pid_status.TryGetValue(childpid, out Childflag);
                        if (childpid != 0 && Childflag==false)
                        {
                            try
                            {
                                // The recursion goes as deep as the process tree.
                                dumpMonitor(childpid);
                            }
                            catch (ArgumentException)
                            {
                                // The child exited before it was looked up, which is logged.
                            }
                        }
                        else
                        {
                            // Handled children and the {0} marker each pause 500 ms, which paces
                            // the endless loop in dumpWhile and its WMI queries.
                            Thread.Sleep(500);
                        }
                    }
                }
                catch (Exception monitorex)
                {
                    Console.WriteLine(monitorex.ToString());
                    Thread.CurrentThread.Abort();
                }
            }
            catch (Exception monitorex2)
            {
                Console.WriteLine(monitorex2.ToString());
                if (monitorex2 is ArgumentException)
                {
                    throw;
                }
                Thread.CurrentThread.Abort();
            }
        }
        #endregion

    }
        public class RegDump
        {
        

            #region variables_regdump
        public RegDump()
        {
                  
        }

            #endregion
      
        }
		/// <summary>
		/// This starts the viewer or the browser and keeps its Process, so the workflow can read
		/// its Id and kill its process tree.
		/// </summary>
		public class Acrobat
        {

            #region variables_acrobat_executables

            private ProcessStartInfo acroProcess = new ProcessStartInfo();
            public Process exeProcess = new Process();

            #endregion

            #region acroCommands
            /// <summary>
            /// End the Acrobat process. -
            /// This process will be called upon when the user uses the 
            /// target application the issue the user is trying to debug, has been reconstructed.
            /// </summary>
            /// <returns></returns>
            public bool acroKill()
            {
                
                // This kills the launched process and all its descendants, children first.
                utilityfunctions.proccessicide(exeProcess.Id);
                return true;

            }

            /// <summary>
            /// Create a Process of acrobat and return the PID of the process that was 
            /// created.
            /// </summary>
            /// <param name="targetExe">this argument should be a fully qualified path to the target exe that needs to be run</param>
            /// <returns>Integer PID of the once created</returns>
            public int acroRun(string targetExe)
            {
                try
                {
                    // The viewer is started without arguments. In browser mode the browser
                    // receives browser_url as its only argument.
                    if (!utilityfunctions.browser)
                    {
                        acroProcess.Arguments = "";
                        acroProcess.FileName = targetExe;
                        Console.WriteLine(targetExe);
                        // Shell execution lets a bare name such as "acrord32" resolve through the
                        // App Paths registration.
                        acroProcess.UseShellExecute = true;
                        acroProcess.WindowStyle = ProcessWindowStyle.Maximized;
                        acroProcess.LoadUserProfile = true;
                        exeProcess = Process.Start(acroProcess);
                    }
                    else
                    {
                        
                        acroProcess.Arguments = utilityfunctions.browser_url;
                        acroProcess.FileName = targetExe;
                        Console.WriteLine(targetExe);
                        acroProcess.UseShellExecute = true;
                        acroProcess.WindowStyle = ProcessWindowStyle.Maximized;
                        acroProcess.LoadUserProfile = true;
                        exeProcess = Process.Start(acroProcess);
                        
                    }
                    // When Process.Start returns null, as it can under shell execution, reading Id
                    // throws and the method returns -1.
                    return exeProcess.Id;
                }
                catch(Exception acroprocEx)
                {
                    Console.WriteLine(acroprocEx.ToString());
                    // -1 means the launch failed. The workflow treats it as the product not being
                    // installed.
                    return -1;
                }
                 
            }

            #endregion

        }
      

    }
}
