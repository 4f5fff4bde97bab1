using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Common.WindowServiceActions
{
    /// <summary>
    /// Raw advapi32 P/Invoke for service operations that ServiceController does not expose:
    /// creating, reading and changing the configuration, and setting the account.
    /// </summary>
    public class WindowsServiceHelper
    {
        #region enumerations
        enum SCManagerAccess : int
        {
            GENERIC_ALL = 0x10000000
        }

        enum ServiceAccess : int
        {
            SERVICE_QUERY_CONFIG = 0x00000001,
            SERVICE_CHANGE_CONFIG = 0x00000002,
            STANDARD_RIGHTS_REQUIRED = 0xF0000,
            SERVICE_START = 0x00000010,
            SERVICE_STOP = 0x00000020,
            SERVICE_PAUSE_CONTINUE = 0x00000040,
            SERVICE_INTERROGATE = 0x00000080,
            SERVICE_QUERY_STATUS = 0x00000004,
            SERVICE_ENUMERATE_DEPENDENTS = 0x00000008,
            SERVICE_USER_DEFINED_CONTROL = 0x00000100,

            /// <summary>
            /// These share the enum only as constant holders; several have the same value as access
            /// flags, so they must never be combined with them as flags.
            /// </summary>
            SERVICE_AUTO_START = 0x00000002,
            SC_MANAGER_CREATE_SERVICE = 0x00000002,
            SERVICE_WIN32_OWN_PROCESS = 0x00000010,
            SERVICE_ERROR_NORMAL = 0x00000001
        }
        #endregion

        #region structure
        /// <summary>
        /// The field order and types must match the native QUERY_SERVICE_CONFIG layout, because
        /// PtrToStructure copies it field by field.
        /// </summary>
        private struct QueryServiceConfigStruct
        {
            public readonly int serviceType;
            public readonly int startType;
            public readonly int errorControl;
            public IntPtr binaryPathName;
            public IntPtr loadOrderGroup;
            public readonly int tagID;
            public IntPtr dependencies;
            public IntPtr startName;
            public IntPtr displayName;
        }

        private struct Service_Config_Description
        {
            public String description;
        }

        public struct ServiceInfo
        {
            public String binaryPathName;
            public String dependencies;
            public String displayName;
            public int errorControl;
            public String loadOrderGroup;
            public int serviceType;
            public String startName;
            public int startType;
            public int tagID;
        }
        #endregion

        #region dll_import
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenSCManager([MarshalAs(UnmanagedType.LPTStr)] string machineName, [MarshalAs(UnmanagedType.LPTStr)] string databaseName, Int32 desiredAccess);


        [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, [MarshalAs(UnmanagedType.LPTStr)] string serviceName, Int32 desiredAccess);


        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int ChangeServiceConfig(
            IntPtr service,
            int serviceType,
            int startType,
            int errorControl,
            [MarshalAs(UnmanagedType.LPTStr)] string binaryPathName,
            [MarshalAs(UnmanagedType.LPTStr)] string loadOrderGroup,
            IntPtr tagID,
            [MarshalAs(UnmanagedType.LPTStr)] string dependencies,
            [MarshalAs(UnmanagedType.LPTStr)] string startName,
            [MarshalAs(UnmanagedType.LPTStr)] string password,
            [MarshalAs(UnmanagedType.LPTStr)] string displayName);


        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int QueryServiceConfig(
            IntPtr service,
            IntPtr queryServiceConfig,
            int bufferSize,
            ref int bytesNeeded);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName,
      int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName,
      string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll")]
        private static extern void CloseServiceHandle(IntPtr SCHANDLE);

        [DllImport("advapi32.dll")]
        private static extern bool ChangeServiceConfig2(
            IntPtr SC_HANDLE,
            int dwInfoLevel,
            IntPtr description);
        [DllImport("advapi32.dll")]
        private static extern int StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);

        [DllImport("kernel32.dll")]
        static extern int GetLastError();

        [DllImport("advapi32.dll")]
        private static extern int DeleteService(IntPtr SVHANDLE);


        /// <summary>
        /// A second overload of the same entry point, using uint sizes and an out parameter.
        /// Overload resolution picks it by argument types.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", CharSet = CharSet.Unicode, ExactSpelling = false,
            CallingConvention = CallingConvention.Winapi, SetLastError = true)]
        public static extern bool QueryServiceConfig(IntPtr hService, IntPtr intPtrQueryConfig, UInt32 cbBufSize,
        out UInt32 pcbBytesNeeded);
        #endregion

        /// <summary>
        /// The Win32 constant SERVICE_NO_CHANGE is 0xFFFFFFFF, not 0xFFFF.
        /// </summary>
        private const int SERVICE_NO_CHANGE = 0xFFFF;
        /// <summary>
        /// Reads the local service's configuration. A null name throws NullReferenceException from
        /// Equals, and an empty name throws before any handle is opened.
        /// </summary>
        public static ServiceInfo GetServiceInfo(string ServiceName)
        {
            if (ServiceName.Equals(""))
                throw new NullReferenceException("ServiceName must contain a valid service name.");



            IntPtr scman = OpenSCManager(".", null, (Int32)SCManagerAccess.GENERIC_ALL);
            // A null handle means failure.
            if (scman == IntPtr.Zero)
                throw new Win32Exception();

            IntPtr svc = OpenService(scman, ServiceName, (Int32)ServiceAccess.SERVICE_QUERY_CONFIG);
            if (svc == IntPtr.Zero)
                throw new NullReferenceException();


            // The first call with a zero-size buffer only asks for the required size; it fails
            // with ERROR_INSUFFICIENT_BUFFER and fills bytesNeeded.
            int bytesNeeded = 5;
            QueryServiceConfigStruct queryServiceConfigStruct = new QueryServiceConfigStruct();
            IntPtr ptr = Marshal.AllocCoTaskMem(0);
            if (0 == QueryServiceConfig(svc, ptr, 0, ref bytesNeeded) && bytesNeeded == 0)
                throw new Win32Exception();

            // The second call fills a buffer of the reported size. The strings it points to live
            // inside this block, so they must be copied before it is freed.
            Marshal.FreeCoTaskMem(ptr);
            ptr = Marshal.AllocCoTaskMem(bytesNeeded);
            if (0 == QueryServiceConfig(svc, ptr, bytesNeeded, ref bytesNeeded))
            {
                Marshal.FreeCoTaskMem(ptr);
                throw new Win32Exception();
            }

            queryServiceConfigStruct.binaryPathName = IntPtr.Zero;
            queryServiceConfigStruct.dependencies = IntPtr.Zero;
            queryServiceConfigStruct.displayName = IntPtr.Zero;
            queryServiceConfigStruct.loadOrderGroup = IntPtr.Zero;
            queryServiceConfigStruct.startName = IntPtr.Zero;
            queryServiceConfigStruct = (QueryServiceConfigStruct)Marshal.PtrToStructure(ptr,
            typeof(QueryServiceConfigStruct));
            ServiceInfo serviceInfo = new ServiceInfo();
            // PtrToStringAuto reads Unicode here, matching CharSet.Auto on the import; a null
            // pointer gives null.
            serviceInfo.binaryPathName = Marshal.PtrToStringAuto(queryServiceConfigStruct.binaryPathName);
            serviceInfo.dependencies = Marshal.PtrToStringAuto(queryServiceConfigStruct.dependencies);
            serviceInfo.displayName = Marshal.PtrToStringAuto(queryServiceConfigStruct.displayName);
            serviceInfo.loadOrderGroup = Marshal.PtrToStringAuto(queryServiceConfigStruct.loadOrderGroup);
            serviceInfo.startName = Marshal.PtrToStringAuto(queryServiceConfigStruct.startName);
            serviceInfo.errorControl = queryServiceConfigStruct.errorControl;
            serviceInfo.serviceType = queryServiceConfigStruct.serviceType;
            serviceInfo.startType = queryServiceConfigStruct.startType;
            serviceInfo.tagID = queryServiceConfigStruct.tagID;
            Marshal.FreeCoTaskMem(ptr);
            CloseServiceHandle(svc);
            CloseServiceHandle(scman);
            return serviceInfo;
        }

        /// <summary>
        /// Same as the local overload but on serverName; OpenSCManager accepts "\\\\host" or null
        /// for the local machine.
        /// </summary>
        public static ServiceInfo GetServiceInfo(string serverName, string ServiceName)
        {
            if (ServiceName.Equals(""))
                throw new NullReferenceException("ServiceName must contain a valid service name.");



            IntPtr scman = OpenSCManager(serverName, null, (Int32)SCManagerAccess.GENERIC_ALL);
            if (scman == IntPtr.Zero)
                throw new Win32Exception();

            IntPtr svc = OpenService(scman, ServiceName, (Int32)ServiceAccess.SERVICE_QUERY_CONFIG);
            if (svc == IntPtr.Zero)
                throw new NullReferenceException();


            int bytesNeeded = 5;
            QueryServiceConfigStruct queryServiceConfigStruct = new QueryServiceConfigStruct();
            IntPtr ptr = Marshal.AllocCoTaskMem(0);
            if (0 == QueryServiceConfig(svc, ptr, 0, ref bytesNeeded) && bytesNeeded == 0)
                throw new Win32Exception();

            Marshal.FreeCoTaskMem(ptr);
            ptr = Marshal.AllocCoTaskMem(bytesNeeded);
            if (0 == QueryServiceConfig(svc, ptr, bytesNeeded, ref bytesNeeded))
            {
                Marshal.FreeCoTaskMem(ptr);
                throw new Win32Exception();
            }

            queryServiceConfigStruct.binaryPathName = IntPtr.Zero;
            queryServiceConfigStruct.dependencies = IntPtr.Zero;
            queryServiceConfigStruct.displayName = IntPtr.Zero;
            queryServiceConfigStruct.loadOrderGroup = IntPtr.Zero;
            queryServiceConfigStruct.startName = IntPtr.Zero;
            queryServiceConfigStruct = (QueryServiceConfigStruct)Marshal.PtrToStructure(ptr,
            typeof(QueryServiceConfigStruct));
            ServiceInfo serviceInfo = new ServiceInfo();
            serviceInfo.binaryPathName = Marshal.PtrToStringAuto(queryServiceConfigStruct.binaryPathName);
            serviceInfo.dependencies = Marshal.PtrToStringAuto(queryServiceConfigStruct.dependencies);
            serviceInfo.displayName = Marshal.PtrToStringAuto(queryServiceConfigStruct.displayName);
            serviceInfo.loadOrderGroup = Marshal.PtrToStringAuto(queryServiceConfigStruct.loadOrderGroup);
            serviceInfo.startName = Marshal.PtrToStringAuto(queryServiceConfigStruct.startName);
            serviceInfo.errorControl = queryServiceConfigStruct.errorControl;
            serviceInfo.serviceType = queryServiceConfigStruct.serviceType;
            serviceInfo.startType = queryServiceConfigStruct.startType;
            serviceInfo.tagID = queryServiceConfigStruct.tagID;
            Marshal.FreeCoTaskMem(ptr);
            CloseServiceHandle(svc);
            CloseServiceHandle(scman);
            return serviceInfo;
        }

        /// <summary>
        /// Returns the display name of the first service whose logon account matches, ignoring
        /// case, or an empty string when none does. It queries every service's configuration, so
        /// one unreadable service throws.
        /// </summary>
        public static string GetServiceWithThisUserAccount(string serverName,string userPrincipalName)
        {
            string serviceName = string.Empty;
            ServiceController[] services = ServiceController.GetServices(serverName);
            foreach (ServiceController service in services)
            {
                string servName = service.ServiceName;
                var serviceInfo = GetServiceInfo(serverName, servName);
                if (string.Compare(serviceInfo.startName, userPrincipalName,true) == 0)
                {
                    serviceName = service.DisplayName;
                    break;
                }
            }
            return serviceName;
        }

        public static List<string> GetServicesWithThisUserAccount(string serverName, string userPrincipalName)
        {
            List<string> serviceNames = new List<string>();
            ServiceController[] services = ServiceController.GetServices(serverName);
            foreach (ServiceController service in services)
            {
                string servName = service.ServiceName;
                var serviceInfo = GetServiceInfo(serverName, servName);
                if (string.Compare(serviceInfo.startName, userPrincipalName, true) == 0)
                {
                    serviceNames.Add(service.DisplayName);
                }
            }
            return serviceNames;
        }

        /// <summary>
        /// Matches on display name, not service name. It still reads every config until the match,
        /// so a failure on an earlier service aborts the search.
        /// </summary>
        public static string GetServiceUserPrincipalName(string serverName, string serviceDisplayName)
        {
            string userPrincipalName = string.Empty;
            ServiceController[] services = ServiceController.GetServices(serverName);
            foreach (ServiceController service in services)
            {
                string servName = service.ServiceName;
                var serviceInfo = GetServiceInfo(serverName, servName);
                if (string.Compare(service.DisplayName, serviceDisplayName, true) == 0)
                {
                    userPrincipalName = serviceInfo.startName;
                    break;
                }
            }
            return userPrincipalName;
        }

        /// <summary>
        /// Rewrites the whole configuration with the values just read and a new logon account.
        /// Reading and writing are separate steps, so a change made in between is overwritten.
        /// </summary>
        public static void ChangeAccount(string ServiceName, string Username, string Password)
        {
            ServiceInfo serviceInfo = GetServiceInfo(ServiceName);

            IntPtr scman = OpenSCManager(".", null, (Int32)SCManagerAccess.GENERIC_ALL);
            if (scman == IntPtr.Zero)
                throw new Win32Exception();

            IntPtr svc = OpenService(scman, ServiceName, (Int32)ServiceAccess.SERVICE_CHANGE_CONFIG);
            if (svc == IntPtr.Zero)
                throw new Win32Exception();

            // ChangeServiceConfig returns zero on failure, and Win32Exception then picks up the
            // last error. Null dependencies leave the service's dependency list as it is.
            try
            {
                if (ChangeServiceConfig(svc,
                serviceInfo.serviceType,
                serviceInfo.startType,
                serviceInfo.errorControl,
                serviceInfo.binaryPathName,
                serviceInfo.loadOrderGroup,
                IntPtr.Zero,
                null,
                Username,
                Password,
                serviceInfo.displayName) == 0)
                    throw new Win32Exception();
            }
            finally
            {
                CloseServiceHandle(svc);
                CloseServiceHandle(scman);
            }
        }
        /// <summary>
        /// The type, start and error values are passed back unchanged; null strings leave those
        /// settings as they are. Only the binary path changes.
        /// </summary>
        public static void ChangeServiceExecutablePath(string serviceName, string newExecutablePath)
        {
            ServiceInfo serviceInfo = GetServiceInfo(serviceName);

            IntPtr scman = OpenSCManager(".", null, (Int32)SCManagerAccess.GENERIC_ALL);
            if (scman == IntPtr.Zero)
                throw new Win32Exception();

            IntPtr svc = OpenService(scman, serviceName, (Int32)ServiceAccess.SERVICE_CHANGE_CONFIG);
            if (svc == IntPtr.Zero)
                throw new Win32Exception();

            try
            {
                if (ChangeServiceConfig(svc,
                serviceInfo.serviceType,
                serviceInfo.startType,
                serviceInfo.errorControl,
                newExecutablePath,
                null,
                IntPtr.Zero,
                null,
                null, null,
                null) == 0)
                    throw new Win32Exception();
            }
            finally
            {
                CloseServiceHandle(svc);
                CloseServiceHandle(scman);
            }
        }

        /// <summary>
        /// Creates an auto-start service that runs in its own process and sets its description.
        /// A null user name runs it as LocalSystem. Returns false when the manager or the create
        /// call fails.
        /// </summary>
        public static bool InstallService(string serviceExePath, string serviceName, string serviceDisplayName, string username, string password, string serviceDescription)
        {
            IntPtr scman = OpenSCManager(".", null, (Int32)ServiceAccess.SC_MANAGER_CREATE_SERVICE);
            if (scman == IntPtr.Zero)
                return false;
            try
            {
                IntPtr svc = CreateService(scman, serviceName, serviceDisplayName, (Int32)SCManagerAccess.GENERIC_ALL,
                    (Int32)ServiceAccess.SERVICE_WIN32_OWN_PROCESS, (Int32)ServiceAccess.SERVICE_AUTO_START,
                    (Int32)ServiceAccess.SERVICE_ERROR_NORMAL, serviceExePath, null, 0, null, username, password);
                if (svc == IntPtr.Zero)
                    return false;
                // SERVICE_CONFIG_DESCRIPTION is info level 1.
                IntPtr description = Marshal.AllocHGlobal(Marshal.SizeOf<Service_Config_Description>());
                Marshal.StructureToPtr(new Service_Config_Description { description = serviceDescription }, description, false);
                ChangeServiceConfig2(svc, 1, description);
                Marshal.FreeHGlobal(description);
                CloseServiceHandle(svc);
                return true;
            }
            finally
            {
                CloseServiceHandle(scman);
            }
        }

        /// <summary>
        /// Marks the service for deletion; returns false when it cannot be opened or deleted.
        /// </summary>
        public static bool UnInstallService(string serviceName)
        {
            IntPtr scman = OpenSCManager(".", null, (Int32)SCManagerAccess.GENERIC_ALL);
            if (scman == IntPtr.Zero)
                return false;
            try
            {
                IntPtr svc = OpenService(scman, serviceName, (Int32)ServiceAccess.STANDARD_RIGHTS_REQUIRED);
                if (svc == IntPtr.Zero)
                    return false;
                int deleted = DeleteService(svc);
                CloseServiceHandle(svc);
                return deleted != 0;
            }
            finally
            {
                CloseServiceHandle(scman);
            }
        }

        /// <summary>
        /// A stopped service is only started. A failure to stop or start is thrown to the caller.
        /// The waits have no timeout.
        /// </summary>
        public static void RestartService(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running);
        }
    }
}
