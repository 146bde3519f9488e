/*
 * Acts as a link into the LEAP Documents desktop application: if that program is not among the
 * running processes it offers to start it, then it acts on the command-line arguments. With
 * exactly one argument it writes an XML request asking the application to open that matter. With
 * more than one it starts a separate program named in OP32.INI and passes it "matter 0" plus the
 * first argument. The static fields are filled when the type initializes, so the settings XML in
 * the temp folder is read before Main runs. Failures are reported in message boxes rather than as
 * exit codes.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml;

namespace LEAPOP
{
    class LEAPOP
    {
        /// <summary>
        /// Static initializers run in textual order, so leapAppPath is set before leapApp derives
        /// the executable name from it.
        /// </summary>
        private static string leapAppPath = LEAPApplicationPath;
        /// <summary>
        /// Keeps the text after the last backslash, e.g. "C:\Program Files\Leap\Leap Documents
        /// 2003\Client\LEAP Documents 2003 Client.exe" gives "LEAP Documents 2003 Client.exe"; with
        /// no backslash, -1 + 1 = 0 keeps the whole string.
        /// </summary>
        private static string leapApp = leapAppPath.Substring(leapAppPath.LastIndexOf("\\") + 1);

        /// <summary>
        /// Win32 INI reader; its return value is the number of characters copied into
        /// lpReturnedString.
        /// </summary>
        [DllImport("KERNEL32.DLL")] 
        protected internal static extern int GetPrivateProfileString( 
                       string lpAppName, 
                       string lpKeyName, 
                       string lpDefault, 
                       StringBuilder lpReturnedString, 
                       int nSize, 
                       string lpFileName ); 

        /// <summary>
        /// The running check and start-up happen before any argument handling; with no arguments
        /// nothing more is done.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                //check LEAP app is running, and start with message box warning
                if (!IsLEAPAppRunning)
                {
                    // The exception thrown in the else branch lands in the outer catch and is
                    // shown as a message.
                    if (MessageBox.Show("LEAP Docs is not running, click ok to start up", 
                            "LEAPOP Link", MessageBoxButtons.OK, MessageBoxIcon.Information) == DialogResult.OK)
                        StartupLeapApplication();
                    else
                        throw new System.ServiceProcess.TimeoutException("LEAP Docs is not running");
                }
               
                //check one argument
                if (args.Length == 1)
                {
                    // Builds <LEAP_Data><Action>RemoteOpenMatter</Action><Matter_File_Number>first
                    // argument</Matter_File_Number></LEAP_Data>.
                    XmlDocument requestDocument = new XmlDocument();
                    XmlNode xmlElement = requestDocument.CreateNode(XmlNodeType.Element, "LEAP_Data", "");
                    requestDocument.AppendChild(xmlElement);

                    XmlNode xmlnode = requestDocument.CreateNode(XmlNodeType.Element, "Action", "");
                    xmlnode.InnerText = "RemoteOpenMatter";
                    xmlElement.AppendChild(xmlnode);
                    xmlnode = requestDocument.CreateNode(XmlNodeType.Element, "Matter_File_Number", "");
                    xmlnode.InnerText = args[0];
                    xmlElement.AppendChild(xmlnode);

                    // ServicePath queries the registry on every read, so this line and the two
                    // after it each read it again.
                    string L_Path_File = ServicePath + @"\DocToLEAP.xml";
                    if (!System.IO.Directory.Exists(ServicePath)) 
                        throw new System.IO.DirectoryNotFoundException(ServicePath);
                    requestDocument.Save(L_Path_File);
                }
                else if (args.Length > 1)
                {
                    // Reads keys Progs_Path and LEAP_OP_PROGRAM from the default section of
                    // OP32.INI; a missing key reads as "", so the path can reduce to "\" and then
                    // fail the File.Exists check.
                    string L_Path_File = INI_Read_Settings("Progs_Path", "", "") + @"\" + INI_Read_Settings("LEAP_OP_PROGRAM", "", "");
                   
                    //check reference exists
                    if (!File.Exists(L_Path_File))
                        throw new System.IO.FileNotFoundException(L_Path_File);
                   
                    //LeapOP.exe matter 0 2556 OR
                    //LeapOP.exe matter 0 03BLIACON_FR.rtf
                    try
                    {
                        // A numeric first argument is normalized, e.g. "02556" becomes "matter 0
                        // 2556"; text such as "03BLIACON_FR.rtf" throws, and the untyped catch
                        // then passes it unchanged. Because that catch also traps failures from
                        // Process.Start, a failed start is tried a second time. Only args[0] is
                        // ever used.
                        Int32 TheMatter = Convert.ToInt32(args[0]);
                        System.Diagnostics.Process.Start(L_Path_File, "matter 0 " + TheMatter); 
                    }
                    catch
                    {
                        System.Diagnostics.Process.Start(L_Path_File, "matter 0 " + args[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception from the steps above ends here as a plain message box.
                MessageBox.Show(ex.Message, "LEAPOP Link", MessageBoxButtons.OK);
            }
        }

        //get registry CurrentUser LEAP and Temp paths
        private static string ServicePath
        {
            get 
            {
                try  
                {
                    // If the key is absent, OpenSubKey returns null and the GetValue call throws;
                    // that exception propagates to Main.
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\LEAP Legal Software\");
                    string leapTempFolder = (string)key.GetValue("TempFilePath");
                    // Appends "ME\" without adding a separator, e.g. "C:\Temp\" becomes
                    // "C:\Temp\ME\".
                    leapTempFolder = leapTempFolder + "ME\\";
                    key.Close();
                    key = null;
                    return leapTempFolder;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        private static void StartupLeapApplication()
        {
            try
            {
                // Errors here are shown and not rethrown, so Main goes on to handle the arguments
                // even when start-up fails.
                if (!File.Exists(leapAppPath))
                    throw new FileNotFoundException(leapAppPath);
                System.Diagnostics.Process.Start(leapAppPath); //opens LEAP Documents 2003 Client
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "LEAPOP Link", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Compares lower-cased process names against the configured executable name with ".exe"
        /// removed, e.g. "leap documents 2003 client".
        /// </summary>
        private static Boolean IsLEAPAppRunning
        {
            get
            {
                Boolean boolreturnValue = false;
                String strAppName = leapApp;

                if (strAppName.Length > 1)
                {
                    strAppName = strAppName.ToLower();
                    strAppName = strAppName.Replace(".exe", "");
                }
                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
                foreach (System.Diagnostics.Process process in processes)
                {
                    if (process.ProcessName.ToLower() == strAppName)
                        boolreturnValue = true;
                }
                return boolreturnValue;
            }
        }

        /// <summary>
        /// Looks for LD03_Settings.xml under %temp% and then under %tmp%; if neither exists, a
        /// message box is shown and "" is returned.
        /// </summary>
        private static string LEAPApplicationPath
        {
            get
            {
                string strReturn = "";
                string strType = "";
                try
                {
                    string strTempFile = System.Environment.GetEnvironmentVariable("temp") + @"\LD03_Settings.xml";
                    if (!File.Exists(strTempFile))
                    {
                        strTempFile = System.Environment.GetEnvironmentVariable("tmp") + @"\LD03_Settings.xml"; 
                        if (!System.IO.File.Exists(strTempFile))
                            throw new FileNotFoundException(strTempFile);
                    }
                    try
                    {
                        XmlDocument theXMLDocument = new XmlDocument();
                        theXMLDocument.Load(strTempFile);

                        strType = theXMLDocument.SelectSingleNode(@"//Application").InnerText.ToLower().Trim();
                        strReturn = theXMLDocument.SelectSingleNode(@"//ApplicationPath").InnerText.Trim();

                        if (strReturn.Length < 1)
                            throw new Exception();
                    }
                    catch
                    {
                        // Reached for any load error, a missing node or an empty path. If the
                        // failure came before the Application node was read, strType is still "",
                        // so the Client default is chosen.
                        if (strType == "singleuser")
                            strReturn = "C:\\Program Files\\Leap\\Leap Documents 2003 Single User\\Single User\\LEAP Documents 2003.exe";
                        else
                            strReturn = "C:\\Program Files\\Leap\\Leap Documents 2003\\Client\\LEAP Documents 2003 Client.exe";
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "LEAPOP Link", MessageBoxButtons.OK);
                }
                return strReturn;
            }
        }

        /// <summary>
        /// Empty arguments fall back to section "Data files Search Path" and file OP32.INI; Win32
        /// looks up a bare INI file name in the Windows directory.
        /// </summary>
        private static string INI_Read_Settings(string key, string sectionName, string fileName)
        {
            System.Text.StringBuilder returnedString = new System.Text.StringBuilder(256);

            if (sectionName.Length == 0)
                sectionName = "Data files Search Path";
            if (fileName.Length == 0)
                fileName = "OP32.INI";

            // The buffer holds 256 characters, so longer values come back truncated; a return of 0
            // yields "".
            int i = GetPrivateProfileString(sectionName, key, "", returnedString, returnedString.Capacity, fileName);
            if (i != 0)
                return returnedString.ToString();
            return "";
        }
    }
}
