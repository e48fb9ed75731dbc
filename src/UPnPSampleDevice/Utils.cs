/*
 * Windows helpers for the player: registering, querying and removing a logon scheduled task
 * through the schtasks tool, picking the default local IPv4 address, and resolving a MAC address
 * through ARP. The task helpers share one fixed task name, so registration, query and removal all
 * address the same task. RequestMACAddress relies on GetDefaultLocalIP to replace a loopback
 * address before asking ARP.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using System.Reflection;

namespace UPnPSampleDevice
{
    public class Utils
    {
        /// <summary>
        /// Shared by ReSchedulePcBoot, RemovePcBootSchedule and ScheduleTaskExists; changing it
        /// leaves a task registered under the old name out of reach of all three.
        /// </summary>
        private static readonly string TaskName = "HS UPnP Player";

        /// <summary>
        /// SendARP returns 0 on success, writes the hardware address into pMacAddr, and updates
        /// PhyAddrLen to the number of bytes written.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(int DestIP, int SrcIP, [Out] byte[] pMacAddr, ref int PhyAddrLen);
        
        /// <summary>
        /// This method register a new schedule task. The new schedule task starts the current running process (startMinimized=false) or the current process with a min flag (startMinimized=true) on user logon.
        /// </summary>
        /// <param name="startMinimized">Sart the current process with a min flag as paramater (true). Start the current process without a flag (false).</param>
        public static void ReSchedulePcBoot(Boolean startMinimized)
        {
            string tempPath = Path.GetTempPath();            
            // TASK_EXE, TASK_ARG and HOST_USER are placeholders replaced below. The header
            // declares UTF-16, which is why the file is written with Encoding.Unicode.
            string xmlText = "<?xml version=\"1.0\" encoding=\"UTF-16\"?><Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">  <Triggers>    <LogonTrigger>      <Enabled>true</Enabled>      <UserId>HOST_USER</UserId>    </LogonTrigger>  </Triggers>  <Principals>    <Principal id=\"Author\">      <UserId>HOST_USER</UserId>      <LogonType>InteractiveToken</LogonType>      <RunLevel>LeastPrivilege</RunLevel>    </Principal>  </Principals>  <Settings>    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>    <DisallowStartIfOnBatteries>true</DisallowStartIfOnBatteries>    <StopIfGoingOnBatteries>true</StopIfGoingOnBatteries>    <AllowHardTerminate>true</AllowHardTerminate>    <StartWhenAvailable>false</StartWhenAvailable>    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>    <IdleSettings>      <Duration>PT10M</Duration>      <WaitTimeout>PT1H</WaitTimeout>      <StopOnIdleEnd>true</StopOnIdleEnd>      <RestartOnIdle>false</RestartOnIdle>    </IdleSettings>    <AllowStartOnDemand>true</AllowStartOnDemand>    <Enabled>true</Enabled>    <Hidden>false</Hidden>    <RunOnlyIfIdle>false</RunOnlyIfIdle>    <WakeToRun>false</WakeToRun>    <ExecutionTimeLimit>P3D</ExecutionTimeLimit>    <Priority>7</Priority>  </Settings>  <Actions Context=\"Author\">    <Exec>      <Command>TASK_EXE</Command>      <Arguments>TASK_ARG</Arguments>    </Exec>  </Actions></Task>";
            
            
            xmlText = xmlText.Replace("TASK_EXE", Assembly.GetEntryAssembly().Location);
            if (startMinimized) {
                xmlText = xmlText.Replace("TASK_ARG", "min");
            } else {
                xmlText = xmlText.Replace("TASK_ARG", "");
            }
            
            string host_user = String.Format("{0}\\{1}", Environment.MachineName, Environment.UserName);
            xmlText = xmlText.Replace("HOST_USER", host_user);

            string filename = Path.Combine(tempPath, "task_import.xml");
            File.WriteAllText(filename, xmlText, System.Text.Encoding.Unicode);
            
            // Deleting before creating makes the call replace an existing task, and /f suppresses
            // the confirmation prompt. When no task exists, only the delete line fails and the
            // batch still runs the create line.
            string batContent = "schtasks /delete /f /tn \"" + TaskName + "\"";
            batContent += "\r\nschtasks /create /xml \""+filename+"\" /tn \"" + TaskName + "\"";

            var batname = Path.Combine(tempPath, "task_import.bat");
            File.WriteAllText(batname, batContent);

            Process p = new Process();
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.UseShellExecute = true;
            // The runas verb requests elevation and works only with UseShellExecute set to true.
            // If elevation is declined or the start fails, the exception is swallowed and both
            // temp files stay behind.
            p.StartInfo.Verb = "runas";
            p.StartInfo.FileName = batname;
            try
             {
                p.Start();
                // Waiting lets schtasks read the XML file before it is deleted.
                p.WaitForExit();

                // On a proper start, cleanup.
                File.Delete(filename);
                File.Delete(batname);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Remove the startup schedule task if it exists.
        /// </summary>
        public static void RemovePcBootSchedule()
        {
            Process p = new Process();
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.Verb = "runas";
            p.StartInfo.FileName = "schtasks";
            p.StartInfo.Arguments = "/delete /f /tn \"" + TaskName + "\"";
            // Unlike ReSchedulePcBoot, this does not wait for schtasks and lets exceptions from
            // Start, such as a declined elevation prompt, reach the caller.
            p.Start();
        }

        /// <summary>
        /// Get if a schedule task exists which starts the current program on user logon.
        /// </summary>
        public static bool ScheduleTaskExists()
        {
            Process p = new Process();
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // UseShellExecute must be false for output redirection. ReadToEnd blocks until
            // schtasks closes its output, so the whole listing is read before the check.
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.FileName = "schtasks";
            p.StartInfo.Arguments = "/query";
            p.Start();
            String output = p.StandardOutput.ReadToEnd();
            p.Dispose();
            // A case-insensitive substring match over the full listing, so any task whose name
            // contains TaskName, or any output line with that text, also counts.
            if (output.ToLower().Contains(TaskName.ToLower())) {
                return true;
            }
            else {
                return false;
            }
        }
        
        /// <summary>
        /// Uses the same selection as SampleDevice.GetDefaultLocalIP without the console output:
        /// the first IPv4 address of an up Wi-Fi or Ethernet interface with a non-loopback first
        /// gateway and no excluded virtual adapter description, or null.
        /// </summary>
        public static IPAddress GetDefaultLocalIP()
        {
            try
            {
                IPAddress loopBackAdr = IPAddress.Loopback;

                // Try to get ip of interface with gateway
                foreach (NetworkInterface netiface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (netiface.OperationalStatus == OperationalStatus.Up && netiface.GetIPProperties().GatewayAddresses.Count > 0 && netiface.GetIPProperties().GatewayAddresses[0].Address.ToString() != loopBackAdr.ToString())
                    {
                        if (netiface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || netiface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            if (!netiface.Description.ToLower().Contains("virtualbox") && !netiface.Description.ToLower().Contains("vmware"))
                            {
                                foreach (UnicastIPAddressInformation address in netiface.GetIPProperties().UnicastAddresses)
                                {
                                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        return address.Address;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        public static string RequestMACAddress(IPAddress addr)
        {
            // Loopback has no hardware address to resolve, so it is replaced by the default local
            // address. That lookup may return null, which the catch below turns into an empty
            // result.
            if (IPAddress.Loopback.Equals(addr))
            {
                addr = GetDefaultLocalIP();
            }

            Byte[] MacAddr = new Byte[6];
            int PhyAddrLen = MacAddr.Length;
            try
            {
                // addr.Address gives the IPv4 address as a long in network byte order, and the
                // cast narrows it to the 32 bits SendARP expects. For an IPv6 address the property
                // throws, and the catch returns an empty string. A source address of 0 leaves the
                // choice of interface to the system.
                if (SendARP((int)addr.Address, 0, MacAddr, ref PhyAddrLen) != 0)
                {
                    return String.Empty;
                }
                // Only PhyAddrLen bytes are formatted, as hyphenated hex such as
                // 00-1A-2B-3C-4D-5E.
                string resultMac = BitConverter.ToString(MacAddr, 0, PhyAddrLen);
                return resultMac;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
    }
}
