using System;
using System.Runtime.InteropServices;

namespace App.ShellInterop
{
    /// <summary>
    /// The Task Scheduler 2.0 COM interfaces (taskschd.h) under the names DowngradeBoot/BootTaskScheduler.cs
    /// calls them by. Only the slots it calls are named; the others are vtable gaps. Windows only.
    /// </summary>
    public static class ShellComInterfaces
    {
        /// <summary>ITaskService: GetFolder, NewTask, Connect.</summary>
        [ComImport, Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface IComFactory
        {
            ITaskFolderItem FindChild([MarshalAs(UnmanagedType.BStr)] string path);
            void _VtblGap1_1();
            ITaskDefinitionItem OpenChildContainer(uint flags);
            void ExecuteCommand([MarshalAs(UnmanagedType.Struct)] object serverName, [MarshalAs(UnmanagedType.Struct)] object user,
                [MarshalAs(UnmanagedType.Struct)] object domain, [MarshalAs(UnmanagedType.Struct)] object password);
        }

        /// <summary>ITaskFolder: GetTask, DeleteTask, RegisterTaskDefinition.</summary>
        [ComImport, Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface ITaskFolderItem
        {
            void _VtblGap1_6();
            [return: MarshalAs(UnmanagedType.Interface)]
            object GetTask([MarshalAs(UnmanagedType.BStr)] string path);
            void _VtblGap2_1();
            void DeleteTask([MarshalAs(UnmanagedType.BStr)] string name, int flags);
            void _VtblGap3_1();
            [return: MarshalAs(UnmanagedType.Interface)]
            object RegisterTaskDefinition([MarshalAs(UnmanagedType.BStr)] string path, ITaskDefinitionItem definition, int flags,
                [MarshalAs(UnmanagedType.Struct)] object userId, [MarshalAs(UnmanagedType.Struct)] object password,
                TaskRunLevel logonType, [MarshalAs(UnmanagedType.Struct)] object sddl);
        }

        /// <summary>ITaskDefinition: RegistrationInfo, Triggers, Settings, Principal, Actions.</summary>
        [ComImport, Guid("F5BC8FC5-536D-4F77-B852-FBC1356FDEB6"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface ITaskDefinitionItem
        {
            IRegistrationItem GetDescriptor();
            void _VtblGap1_1();
            ITriggerItems GetItems();
            void _VtblGap2_1();
            ITaskSettingsItem GetMetadata();
            void _VtblGap3_3();
            IPrincipalItem GetChildren();
            void _VtblGap4_1();
            IActionItems GetSettings();
        }

        /// <summary>IRegistrationInfo: Description.</summary>
        [ComImport, Guid("416D8B73-CB41-4EA1-805C-9BE9A5AC4A74"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface IRegistrationItem
        {
            string Description { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }
        }

        /// <summary>IPrincipal: UserId, LogonType, RunLevel.</summary>
        [ComImport, Guid("D98D51E5-C9B4-496A-A9C1-18980261CF0F"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface IPrincipalItem
        {
            void _VtblGap1_5();
            void SetIdentifier([MarshalAs(UnmanagedType.BStr)] string userId);
            void _VtblGap2_1();
            void SetIcon(TaskRunLevel logonType);
            void _VtblGap3_3();
            void SetState(TaskLogonType runLevel);
        }

        /// <summary>ITaskSettings: MultipleInstances, StopIfGoingOnBatteries, DisallowStartIfOnBatteries.</summary>
        [ComImport, Guid("8FD4711D-2D02-4C8C-87E3-EFF699DE127E"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface ITaskSettingsItem
        {
            void _VtblGap1_7();
            void SetMultipleInstances(TaskInstancesPolicy policy);
            void _VtblGap2_1();
            void SetIsReadOnly([MarshalAs(UnmanagedType.VariantBool)] bool stopIfGoingOnBatteries);
            void _VtblGap3_1();
            void SetIsVisible([MarshalAs(UnmanagedType.VariantBool)] bool disallowStartIfOnBatteries);
        }

        /// <summary>ITriggerCollection: Create.</summary>
        [ComImport, Guid("85DF5081-1B24-4F32-878A-D9D14DF4CB77"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface ITriggerItems
        {
            void _VtblGap1_3();
            [return: MarshalAs(UnmanagedType.Interface)]
            object Create(TaskTriggerType type);
        }

        /// <summary>IActionCollection: Create.</summary>
        [ComImport, Guid("02820E19-7B98-4ED2-B2E8-FDCCCEFF619B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface IActionItems
        {
            void _VtblGap1_5();
            [return: MarshalAs(UnmanagedType.Interface)]
            object Create(TaskActionType type);
        }

        /// <summary>IExecAction: Path, Arguments, WorkingDirectory.</summary>
        [ComImport, Guid("4C3D624D-FD6B-49A3-B9B7-09CB3CD3F047"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        public interface IStringPropertySet
        {
            void _VtblGap1_4();
            void SetPath([MarshalAs(UnmanagedType.BStr)] string path);
            void _VtblGap2_1();
            void SetComment([MarshalAs(UnmanagedType.BStr)] string arguments);
            void _VtblGap3_1();
            void SetAuthor([MarshalAs(UnmanagedType.BStr)] string workingDirectory);
        }

        /// <summary>TASK_LOGON_TYPE.</summary>
        public enum TaskRunLevel
        {
            TASK_LOGON_SERVICE_ACCOUNT = 5
        }

        /// <summary>TASK_RUNLEVEL_TYPE.</summary>
        public enum TaskLogonType
        {
            TASK_RUNLEVEL_HIGHEST = 1
        }

        public enum TaskInstancesPolicy
        {
            TASK_INSTANCES_IGNORE_NEW = 2
        }

        public enum TaskTriggerType
        {
            TASK_TRIGGER_BOOT = 8
        }

        public enum TaskActionType
        {
            TASK_ACTION_EXEC = 0
        }
    }
}
