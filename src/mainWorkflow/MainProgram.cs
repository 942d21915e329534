/*
 * Runs one monitoring session. It resets state and old logs, applies configuration and arguments,
 * gathers system reports, starts Process Monitor and redirects the Reader broker log. It then
 * launches the product, or Internet Explorer in browser mode, and hands its PID to a background
 * dump-monitor thread. After the stop signal it kills the product, stops Process Monitor, restores
 * the broker log setting and opens the temp folder.
 */
using System;
using System.Threading;
using DiagnosticToolExec;
using System.Management;
using System.IO.Compression;
using System.Diagnostics;
using utils;
using System.Security.Cryptography;
namespace mainWorkflow
{
    public class MainProgram
    {
        /// <summary>
        /// Main starting point of the workflow, starting the flows on the targeted Acrobat/Reader process.
        /// </summary>
        /// <param name="args">this are the parameters passed to the AcroMon.exe</param>
        public static void initProgram(string args)
        {
            try
            {
                // Cleared first because toggleKillAcro flips the flag, so a true left over from an
                // earlier session would end the wait loop below at once.
                utilityfunctions.killAcrobat = false;
                // This runs before overrides, which copies conf.conf again after the earlier copy
                // is removed.
                utilityfunctions.cleanUp();
                utilityfunctions.overrides();
                // Flags are set by substring matches, so "procmon sysinfo" turns both on; when
                // both acrord32 and acrobat appear, the later check leaves acroprod as acrobat.
                utilityfunctions.parameterizeArgs(args);
                #region getsysinfo
                // Must follow parameterizeArgs, since the constructor writes its reports right
                // away and only when sysinfo is set.
                SystemInfo.SystemInfo sysinfo = new SystemInfo.SystemInfo();
                #endregion
                utilityfunctions.log_textbox_exposewrap("Downloading and launching Process Monitor...");
                #region procmonrun
                DiagnosticToolExec.DiagnosticToolExec.ProcMon procmonSet = new DiagnosticToolExec.DiagnosticToolExec.ProcMon();

                // Returns false only when the procmon flag is off; a declined download clears that
                // flag and returns true, and ProcmonRun then does nothing.
                if (procmonSet.ProcmonDownload())
                {

                    procmonSet.ProcmonRun();
                }
                #endregion

                #region acrobatstart
                DiagnosticToolExec.DiagnosticToolExec.ProcInfo procinfo_module = new DiagnosticToolExec.DiagnosticToolExec.ProcInfo();
                DiagnosticToolExec.DiagnosticToolExec.Acrobat acrobatprocess = new DiagnosticToolExec.DiagnosticToolExec.Acrobat();
                #endregion
                utilityfunctions.versionInfo();
                utilityfunctions.log_textbox_exposewrap("Get list of Installed Applications...");
                utilityfunctions.log_textbox_exposewrap("Process Monitor launched, enabling broker logs...");
                #region brokerlog
                utilityfunctions.brokerLogEnable();
                #endregion
                // Stays -1 when acroRun fails to start the program, which sends the workflow to
                // the product-not-installed branch.
                int pid = -1;
                if (!utilityfunctions.browser)
                {
                    pid = acrobatprocess.acroRun(utilityfunctions.acroprod);
                }
                else{
                    pid = acrobatprocess.acroRun("iexplore.exe");
                }
                utilityfunctions.log_textbox_exposewrap("Trying to launch Adobe Reader...");
                #region procdumprun
                if (pid != -1)
                {
                    utilityfunctions.log_textbox_exposewrap("Adobe Reader Launched, Trying to attach the debugger...");
                    Thread monitorThread = new Thread(new ParameterizedThreadStart(procinfo_module.dumpWhile));
                    monitorThread.Name = "procdumpThread";
                    monitorThread.IsBackground = true;
                    // dumpWhile calls dumpMonitor on this PID over and over until the process can
                    // no longer be found.
                    monitorThread.Start(acrobatprocess.exeProcess.Id);


                    utilityfunctions.maxProgressValue();
                    utilityfunctions.expose_startstop_in_worker();
                    utilityfunctions.log_textbox_exposewrap("Push Stop Monitor button after executing problem steps...");
                    // Spins without sleeping until killAcrobat becomes true, as toggleKillAcro
                    // sets it.
                    do { } while (utilityfunctions.killAcrobat != true);
                        utilityfunctions.log_textbox_exposewrap("Quitting Reader...");
                        acrobatprocess.acroKill();
                    
                    #region procmoncleanup
                    
                    // The kill is not finished when acroKill returns, and ExitCode throws until
                    // the process has exited.
                    acrobatprocess.exeProcess.WaitForExit();
                    Console.WriteLine(acrobatprocess.exeProcess.ExitCode);

                    utilityfunctions.log_textbox_exposewrap("Exiting Procmon...");
                    // ProcmonKill reuses the file name that ProcmonRun set; if Procmon never ran,
                    // Process.Start throws InvalidOperationException, which is caught, and the
                    // call still returns true.
                    procmonSet.ProcmonKill();

                    utilityfunctions.brokerLogDisable();
                    utilityfunctions.log_textbox_exposewrap("Disabled broker log");

                    // Starting a folder path opens it through the shell, so the collected files
                    // can be reached.
                    Process.Start(utilityfunctions.tempDirPath);
                    
                    #endregion


                    #region dumpclose
                    try
                    {
                        // Abort raises ThreadAbortException in the monitor thread, and dumpWhile
                        // passes it on, so the monitoring loop ends.
                        monitorThread.Abort();

                    }
                    catch (Exception monitorAbort)
                    {
                        Console.WriteLine(monitorAbort.ToString());
                    }
                    #endregion

                }  
                #endregion

                #region productnotinstalled
                else
                {
                    utilityfunctions.log_textbox_exposewrap("Product not installed, please install and then re-run application...");
                    utilityfunctions.maxProgressValue();
                    procmonSet.ProcmonKill();
                    utilityfunctions.brokerLogDisable();
                    utilityfunctions.expose_startstop_in_worker();
                }
                #endregion
               
            }

            catch (Exception mainException)
            {
                // An exception from any step ends the session at that step and is only written to
                // the console.
                Console.WriteLine(mainException.ToString());
            }




        }


    }


}
