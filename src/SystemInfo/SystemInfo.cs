/*
 * Writes two system reports into the shared temp directory, and only when the sysinfo flag is on.
 * Installed products come from WMI Win32_Product and go into installLog.csv, then operating system
 * properties come from Win32_OperatingSystem and go into computerInfoLog.csv. All the work runs in
 * the constructor, so creating the object is the whole call. Each report deletes its earlier file
 * before writing, and returnInfo keeps whatever the last processed row set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using utils;
using System.Management;

namespace SystemInfo
{
    public class SystemInfo
    {
        /// <summary>
        /// Stays false when sysinfo is off, because neither method touches it then; otherwise the
        /// rows set or clear it as they are written.
        /// </summary>
        public bool returnInfo;
         public SystemInfo()
         {
             // Runs before ComputerInfo, so a result from the operating system rows overwrites
             // this one in returnInfo.
             InstallInfo();
             ComputerInfo();
         }
         

        /// <summary>
        /// Prints the list of all software installed in the system.
        /// </summary>
         private void InstallInfo()
         {
             // The flag comes from parameterizeArgs, which must have seen sysinfo in the arguments
             // before this object is built.
             if(utilityfunctions.sysinfo)
             {
             utilityfunctions.log_textbox_exposewrap("Getting list of installed software, this may take some time...");
             SelectQuery sQuery = new SelectQuery("Win32_Product");
             ManagementObjectSearcher mgmtObjSearcher = new ManagementObjectSearcher(sQuery);
           // tempDirPath already ends with a separator, as getTempDir builds it, so the file name
           // is appended directly.
           string FilePath = utilityfunctions.tempDirPath + "installLog.csv";
             utilityfunctions.delExistingFile(FilePath);
            // The writer appends, but the delete just above means each run starts from an empty
            // file.
            StreamWriter FileContent = new StreamWriter(FilePath, true);
             utilityfunctions.log_textbox_exposewrap("List of installed software collected...");
             
                foreach (ManagementObject product in mgmtObjSearcher.Get())
                {
                    try
                    {
                        // A product with name X and version 1.2 becomes the row "X    ,      1.2";
                        // a null name or version makes ToString throw NullReferenceException, and
                        // that product is skipped.
                        FileContent.WriteLine(product["name"].ToString() + "    ,      " + product["version"].ToString());
                        returnInfo = true;
                    }
                    catch(Exception installException)
                    {
                        if(installException is NullReferenceException)
                        {
                            Console.WriteLine("null pointer detected");
                        }
                        else if (installException is IOException)
                        {
                            Console.WriteLine("something went bad with file creation, Please check whether the filepath you attempt to write is accessible and writeable");
                            // A file error or an unknown error clears the flag. A null name
                            // leaves the value from the last good row.
                            returnInfo = false;
                        }
                        else
                        {
                            Console.WriteLine(installException); 
                            Console.WriteLine("Unknown exception, the call for system info might fail");
                            returnInfo = false;
                        }
                    }
                }

                FileContent.Close();
             }
         }

        
        /// <summary>
        /// prints the Basic Computer parameters using standard API calls
        /// </summary>
          private void ComputerInfo()
         {
             if (utilityfunctions.sysinfo)
             {
                 
        utilityfunctions.log_textbox_exposewrap("creating new computer information log");
        try
            {
             
         	    string FilePath = utilityfunctions.tempDirPath + "computerInfoLog.csv";
              SelectQuery sQuery = new SelectQuery("Win32_OperatingSystem");
             ManagementObjectSearcher mgmtObjSearcher = new ManagementObjectSearcher(sQuery);
             utilityfunctions.delExistingFile(FilePath);
             StreamWriter FileContent = new StreamWriter(FilePath, true);

                foreach (ManagementObject operatingSystem in mgmtObjSearcher.Get())
                 {
                     try
                     {
                        

                         // Each WMI property becomes a "Name  ,Value" line; a null value
                         // concatenates as empty, so the line ends at the comma instead of
                         // throwing.
                         foreach (PropertyData pc in operatingSystem.Properties)
                         {
                             // The name is lowercased before the comparison, so SerialNumber in
                             // any casing is left out of the report.
                             if(pc.Name.ToLower()!="serialnumber")
                             {
                             FileContent.WriteLine(pc.Name + "  ,"+pc.Value);
                             }
                         }
                         returnInfo = true;
                     }
            
                     catch (Exception computerInfoException)
                     {
                         if (computerInfoException is NullReferenceException)
                         {
                             // Unlike the install report, a null reference here still counts as
                             // success.
                             returnInfo = true;
                             Console.WriteLine("null pointer detected");
                         }
                         else if (computerInfoException is IOException)
                         {
                             Console.WriteLine("something went bad with file creation, Please check whether the filepath you attempt to write is accessible and writeable");
                             returnInfo = false;
                         }
                         else
                         {
                             Console.WriteLine(computerInfoException); 
                             Console.WriteLine("Unknown exception, the call for system info might fail");
                             returnInfo = false;
                         }
                     }
                    
                 }
                 {
                     // Closing sits in its own try, so a flush failure is logged without reaching
                     // the outer handler.
                     try
                     {
                         FileContent.Close();
                     }
                     catch (System.IO.IOException ioException)
                     {
                         Console.WriteLine(ioException);
                   }
                 }
            
            }
            catch (System.IO.IOException e)
            {
                // Only IO errors from deleting or opening the file land here; other exception
                // types leave the method.
                Console.WriteLine(e);
            }
             
         }
         }
    }

}
