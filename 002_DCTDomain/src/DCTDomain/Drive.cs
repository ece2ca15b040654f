/*
 * Represents one drive in the tool and the link to it. It opens and closes a serial or Ethernet
 * connection through a CommunicationManager and a DriveCommunication, and builds the parameter and
 * monitor group tree that fits the drive model. It loads groups that are not yet loaded, uploads
 * and clears faults, and reads and writes item and process-data values. While communication
 * exists, a background thread calls GetMotorStatus whenever the drive is online in mode 1, and the
 * Get* methods return the values it caches. Changes reach the GUI through events: the tree
 * setters, each status poll and closing, PropertyChanged for the tab header and tooltip, and
 * WorkingStatusChangedEvent for the busy strings of each view.
 */
#region Using directives
using System;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using Serial;
using TcpIp;
using EMI;
using HMI;
using CommUtils;
using CommUtils.Buffer;
using RendaNia;
using RendaNia.EventReporting;
using DataLogger;
using FileHandler;
using DeviceScan;

#endregion

namespace DCTDomain
{
    /// <summary>
    /// Implements all required services to communicate and do all necessary actions to drive
    /// either micro, combi of mondeo drive.
    /// </summary>
    [Serializable()]
    public class Drive : INotifyPropertyChanged
    {
        #region Delegates

        /// <summary>
        /// Delegate method to update GUI components
        /// </summary>
        /// <param name="drive"></param>
        public delegate void DriveStatusChangedDelegate(Drive drive);

        /// <summary>
        /// Delegate method for root changing event
        /// </summary>
        /// <param name="newRoot"></param>
        public delegate void RootGroupChanged(ItemGroup newRoot);

        /// <summary>
        /// Delegate method for group ready event
        /// </summary>
        /// <param name="group"></param>
        public delegate void GroupReadyEventDelegate(ItemGroup group);

        /// <summary>
        /// Delegate method for updating workstatus information
        /// </summary>
        public delegate void WorkingStatusChangedDelegate();

        #endregion

        #region Private member variables

        /// <summary>
        /// Busy flags, one per working-status source that has storage. SetWorkingStatus writes them
        /// and GetWorkingStatus returns them together with the matching status strings declared
        /// further down. CloseCommunication resets the ParameterBrowser flag to false.
        /// </summary>
        private bool m_PBWorkingStatusBusy = false;
        private bool m_FDWorkingStatusBusy = false;
        private bool m_MonitorStatusBusy = false;
        private bool m_LLPStatusBusy = false;

        public MicroTextProvider MicroTexts = null;
        /// <summary>
        /// userID for permission checks
        /// </summary>
        private int m_userID = 0;

        /// <summary>
        /// Dertmines wether drive is in online mode or offline mode
        /// </summary>
        private bool m_online;

        /// <summary>
        /// Drive communication
        /// </summary>
        private DriveCommunication m_driveCommunication = null;

        /// <summary>
        /// root of parameter and monitor tree
        /// </summary>
        private ItemGroup m_rootItemGroup = null;


        /// <summary>
        /// root item group of fault tree
        /// </summary>
        private ItemGroup m_rootFaultGroup = null;

        /// <summary>
        /// Cached motor state, stored as the int value of the enums below and handed out unchanged
        /// by the Get* methods. Each starts at NotAvailable, which is enum value 0, and only
        /// GetMotorStatus changes it. Before the first successful poll every getter therefore
        /// reports NotAvailable.
        /// </summary>
        private int m_MotorDirection = (int)Directions.NotAvailable;
        private int m_MotorReady = (int)DriveReady.NotAvailable;
        private int m_MotorRunning = (int)DriveRunning.NotAvailable;
        private int m_MotorFault = (int)DriveFault.NotAvailable;
        /// <summary>
        /// Fault texts stay empty until a poll sees the fault bit. They are cleared again when a
        /// poll sees no fault (the ID text is only filled for Mondeo).
        /// </summary>
        private string m_MotorFaultCodeText = string.Empty;
        private string m_MotorFaultIDText = string.Empty;
        private int m_MotorAlarm = (int)DriveAlarm.NotAvailable;
        /// <summary>
        /// Stays null until a Mondeo poll parses the datalogger status value as a ushort. A value
        /// that fails to parse leaves the previous status in place.
        /// </summary>
        private DataLogger.DataLogger.DataLoggerStatus? m_dataloggerStatus = null;
        private int m_ControlPlace = (int)ControlPlace.NotAvailable;
        /// <summary>
        /// Reset to false on every Mondeo poll. It becomes true only when the control-place code is
        /// 6 and status bits 16 and 17 are both set.
        /// </summary>
        private bool m_PCcontrol = false;
        /// <summary>
        /// Speed reference in the units left after dividing the raw 32-bit value by 10000. Only the
        /// Mondeo branch of GetMotorStatus writes it, so for micro and twenty drives it keeps its
        /// last value.
        /// </summary>
        private double m_speedRef = 0;
        /// <summary>
        /// Raw status word from the last poll, kept between polls. A reply of unexpected length
        /// leaves the word unchanged, and the flags are then worked out again from the previous
        /// word.
        /// </summary>
        private uint m_statusword = 0;

        /// <summary>
        /// Static, so one count is shared by every Drive instance. Nothing in this class reads or
        /// changes it.
        /// </summary>
        public static int OpenedUserSetsCount = 0;

        /// <summary>
        /// Data logger instance
        /// </summary>
        private DLObjectInterface m_dataLogger = null;


        /// <summary>
        /// BackGroud worker for status
        /// </summary>
        private System.Threading.Thread m_statusUpdater = null;

        #region Private member variables from external classes

        /// <summary>
        /// Conversion tables for value conversion
        /// </summary>
        private ConvPairTables m_ConvPairTables = new ConvPairTables();

        /// <summary>
        /// Communication settings for serial port
        /// </summary>
        public CommunicationSettings m_commSettings = new CommunicationSettings();

        /// <summary>
        /// Communication instance
        /// </summary>
        private CommunicationManager m_communication = new CommunicationManager();

        /// <summary>
        /// Common item value converter
        /// </summary>
        private IECTypeConverter m_typeConverter = new IECTypeConverter();

        #endregion

        /// <summary>
        /// Downloaded items buffer
        /// </summary>
        private TDoubleBuffer<DLList> m_downloadItems = new TDoubleBuffer<DLList>();

        /// <summary>
        /// Both counts start at 1 and change only through the MonitoringCount and DataLoggerCount
        /// properties.
        /// </summary>
        private int m_monitoringCount = 1;
        private int m_dataloggerCount = 1;

        /// <summary>
        /// Timer preload for BackGround task update
        /// </summary>
        int m_timerSleepTimeMs = 1654;

        #endregion

        #region Events

        /// <summary>
        /// Drive root changing event
        /// </summary>
        public event RootGroupChanged RootGroupChangedEvent;

        /// <summary>
        /// Drive fault root changing event
        /// </summary>
        public event RootGroupChanged FaultGroupChangedEvent;

        /// <summary>
        /// GUI update event triggered upon background thread scheduling
        /// </summary>
        public event DriveStatusChangedDelegate DriveStatusChanged;

        /// <summary>
        /// GUI update event triggered upon background thread scheduling
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// GUI update event triggered when group is ready
        /// </summary>
        public event GroupReadyEventDelegate GroupReadyEvent;

        /// <summary>
        /// GUI update event for updating working status information
        /// </summary>
        public event WorkingStatusChangedDelegate WorkingStatusChangedEvent;



        #endregion

        #region Enumerations

        /// <summary>
        /// Chooses the request masks in UploadFaultsFromDrive. Its name also becomes the
        /// DefaultName of the uploaded fault group.
        /// </summary>
        public enum FaultType : int
        {
            All,
            Active,
            History
        }

        /// <summary>
        /// Each value selects one busy-flag and status-string pair in Get/SetWorkingStatus. UserSet
        /// and Compare have no storage and always read back as not busy with an empty string.
        /// </summary>
        public enum WorkingStatusSource : int
        {
            Undefined,
            ParameterBrowser,
            FaultDiagnostics,
            Monitor,
            UserSet,
            Compare,
            LLP
        }

        /// <summary>
        /// NotAvailable is listed first in this enum and the ones below, so it is value 0 and
        /// serves as the initial cached state.
        /// </summary>
        public enum Directions : int
        {
            NotAvailable,
            Clockwise,
            CounterClockwise
        }

        public enum DriveReady : int
        {
            NotAvailable,
            NotReady,
            Ready
        }

        public enum DriveRunning : int
        {
            NotAvailable,
            NotRunning,
            Running
        }

        public enum DriveFault : int
        {
            NotAvailable,
            NotFault,
            Fault
        }

        public enum DriveAlarm : int
        {
            NotAvailable,
            NotAlarm,
            Alarm
        }

        /// <summary>
        /// Filled from the top three bits of the Mondeo status word in GetMotorStatus. Micro and
        /// twenty polls always set NotAvailable.
        /// </summary>
        public enum ControlPlace : int
        {
            NotAvailable,
            PC,
            Fieldbus,
            Panel,
            IO
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Creates new drive object.
        /// </summary>
        public Drive(DriveProperties.DriveType driveType)
        {
            // Any failure while building the drive is rethrown as a plain Exception whose message
            // puts the original message after a fixed prefix.
            try
            {
                // Goes through the private RootGroup setter. No handler can be attached yet inside
                // the constructor, so no event fires.
                this.RootGroup = null;
                // set drive to offline state
                m_online = false;

                // DriveProperties is built from the drive type and the communication settings. Its
                // tab-header event then drives the asterisk logic below.
                m_driveProperties = new DriveProperties(driveType, m_commSettings);
                this.m_driveProperties.UpdateDriveTabHeaderEvent += new UpdateDriveTabHeaderEventDelegate(m_driveProperties_UpdateDriveTabHeaderEvent);
                // UpdateDriveNameEvent is raised on the TargetInfo type, not on an instance. Every
                // Drive created subscribes, and each one handles every raise.
                TargetInfo.UpdateDriveNameEvent += new UpdateDriveNameEventDelegate(TargetInfo_UpdateDriveNameEvent);

                // The special data type formatter is built over the conversion tables that
                // UploadTreeFromDrive clears before each tree build.
                m_SpecialDataTypeFormatManager = new SpecialDataTypeFormatManager(m_ConvPairTables);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to create new drive. " + e.Message);
            }
        }
    

        /// <summary>
        /// Update worker
        /// </summary>
        /// <param name="sender">Drive whose status is polled</param>
        private void statusUpdater_DoWork(object sender)
        {
            // The sender is the Drive passed to Thread.Start in StartStatusThread. If the cast
            // fails, the loop only sleeps.
            Drive drive = sender as Drive;
            // The loop has no exit condition. The thread ends only when CloseStatusThread aborts
            // it.
            while (true)
            {
                // The check is repeated every round. Going offline or leaving mode 1 pauses
                // polling but keeps the thread alive.
                if (drive != null && drive.IsOnline && drive.Mode == 1) // only HMI supported yet
                {

                    drive.GetMotorStatus();
                }
                

                // Sleeps after every round, whether or not a poll ran, so polls are at least
                // m_timerSleepTimeMs milliseconds apart.
                System.Threading.Thread.Sleep(m_timerSleepTimeMs);
            }
        }

        /// <summary>
        /// Updates the title of the TabPage to show wether the file is saved or not
        /// </summary>
        private void m_driveProperties_UpdateDriveTabHeaderEvent()
        {
            // Drives of type Drive are named from the connected device (see
            // TargetInfo_UpdateDriveNameEvent). The asterisk marking only applies to the other
            // types.
            if (m_driveProperties.Type == DriveProperties.DriveType.Drive) // updates happen only if the file is loaded from drive
                return;

            // Keeps at most one trailing asterisk while the file is modified and removes it once
            // it is not. Example: "Pump" becomes "Pump*", a second change leaves "Pump*", and
            // saving gives "Pump" again. Each rename goes through the DriveName setter and so
            // raises PropertyChanged.
            char asterisk = '*';
            //wether the information has changed and asterisk is not yet there
            if (m_driveProperties.FileModified)
            {
                // DriveName is indexed at its last character here and in the else branch, so it
                // must be non-empty when this handler runs.
                char lastChar = this.DriveName[this.DriveName.Length - 1];
                if (!lastChar.Equals(asterisk))
                    this.DriveName = this.DriveName + asterisk; // update to * otherwise
            }
            else // if the information hasn't changed
            {
                // character check for aterisk
                if (this.DriveName[this.DriveName.Length-1].Equals(asterisk)) // remove if asterisk is there
                    this.DriveName = this.DriveName.Substring(0,this.DriveName.Length-1);
            }
        }

        #region drive information update handler

        /// <summary>
        /// Drive information update method
        /// </summary>
        private void TargetInfo_UpdateDriveNameEvent()
        {

            // Only drives of type Drive take their name from the identification info held in the
            // communication settings. Names of the other types are left as they are.
            if (m_driveProperties.Type == DriveProperties.DriveType.Drive) // updates happen only if the file is loaded from drive
                this.DriveName = m_commSettings.Info.DriveName;
        }

        #endregion  



        /// <summary>
        /// Group ready event handler
        /// </summary>
        /// <param name="group"></param>
        private void GroupReadyEventHandler(ItemGroup group)
        {
            // Forwards DriveCommunication's GroupReadyEvent to this Drive's own subscribers.
            // Nothing is raised when none are attached.
            if (GroupReadyEvent != null)
                GroupReadyEvent(group);
        }

        /// <summary>
        /// Initializes new root group to be used in drag drop items
        /// </summary>
        public void InitializeNewRootGroupForDragDropItems()
        {
            // Replaces the whole tree with an empty root (module, table and index 0) through the
            // setter, so RootGroupChangedEvent fires. The root's GroupLoadedFromDrive flag is not
            // set here.
            RootGroup = new ItemGroup(this,0,0,0);
            RootGroup.DefaultName = "";

        }

        /// <summary>
        /// Reads item group/ root item from file
        /// </summary>
        /// <param name="rootGroup"></param>
        public void SetRootGroup(ItemGroup rootGroup)
        {

            // Assigns through the private setter, so RootGroupChangedEvent fires with the new
            // root, including when it is null.
            RootGroup = rootGroup;
        }

        /// <summary>
        /// Sets the root fault group
        /// </summary>
        /// <param name="rootGroup"></param>
        public void LoadFaultFile(ItemGroup rootGroup)
        {
            // Assigns through the private FaultGroup setter, so FaultGroupChangedEvent fires.
            FaultGroup = rootGroup;
        }


        /// <summary>
        /// Method for checking drive information
        /// </summary>
        /// <returns></returns>
        public TargetInfo CheckDriveInformation()
        {
            // Needs m_driveCommunication and its HMI channel, so it can only run after
            // CreateCommunication has built them. Otherwise the next line dereferences null.
            Console.WriteLine("Checking drive info..");
            //(IMPORTANT: needs COMM handles AFTER connecting!)
            IdentificationChecker checker = new IdentificationChecker(m_driveCommunication.HMICommunication);
            // The value is only a placeholder, since CheckIdentification replaces it through its
            // out parameter.
            IdentificationStructure driveIdInfo = new IdentificationStructure();
            // Both the identification check and the device lookup must succeed. If either fails,
            // control falls through to the empty TargetInfo at the end.
            if (checker.CheckIdentification(out driveIdInfo))
            {
                string deviceName = string.Empty;
                string applicationVersion = string.Empty;
                string T201Stamp = string.Empty;
                int driveIdentifier = 0;

                // Get the drive info
                if (checker.GetDriveInfo(DeviceList.SupportedDevices, checker.GetAsString(driveIdInfo.WelvoviaCode), driveIdInfo.DeviceType, out deviceName, out applicationVersion, out T201Stamp, out driveIdentifier))
                {

                    // Version details are read only after the device has been found in
                    // DeviceList.SupportedDevices, using the identifier that lookup returned.
                    DriveIdentification versionInfos = m_driveCommunication.GetDriveIdentificationInformation(driveIdentifier, driveIdInfo);
                    Console.WriteLine(versionInfos.ToString());
                    // The object initializer attaches the version details after construction, so
                    // they are part of the returned TargetInfo.
                    return new TargetInfo(driveIdentifier, deviceName, T201Stamp, applicationVersion, checker.GetAsString(driveIdInfo.WelvoviaCode), driveIdInfo.DeviceType) { VersionInfos = versionInfos };

                }

            }

            // Returned when identification or the device lookup fails, built with the
            // parameterless constructor.
            return new TargetInfo();
        }

        /// <summary>
        /// User sets don't want to load the tree on startup
        /// </summary>
        public bool DontLoadTreeAtStartUp { private get; set; }
        /// <summary>
        /// Uploads whole parameter and monitor group structure from drive including value update for all parameters.
        /// </summary>
        /// <returns> 
        /// true      - upload successful
        /// false     - upload failed
        /// </returns>
        public bool UploadTreeFromDrive(ref bool downloadWholeTreeStructure, bool useStoredInfo)
        {
            // Any exception while building or loading the tree is logged as a DRIVE1 tree-loading
            // event and reported as false.
            try
            {

                // Flash header base addresses given to the system and application groups below.
                // The fieldbus group gets none.
                uint flashbase = 0x00000300;
                uint flashbaseDC = 0x00006D00;
                // The table-list addresses stay null, and the counts stay 0, when the
                // communication settings give no module list RAM address. The groups built below
                // then receive null and 0.
                uint? appTableListAddress = null;
                ushort appTableCount = 0;
                uint? fieldBusTableListAddress = null;
                ushort fieldBusTableCount = 0;
                uint? systemTableListAddress = null;
                ushort systemTableCount = 0;
                // Clears the conversion tables before every build, so tables collected for a
                // previous tree are dropped even when the build later fails.
                m_ConvPairTables.ClearTables();
                switch (this.CommunicationSettings.Model)
                {
                    // An undefined model gets an empty root, already marked as loaded.
                    // LoadAllUnloadedGroups and CheckGroupLoadedStatus then treat it as complete.
                    case DriveModel.Undefined:
                        this.RootGroup = new ItemGroup(this, 0, 0, 0);
                        this.RootGroup.NoIndex = true;
                        this.RootGroup.GroupLoadedFromDrive = true;

                        return true;

                    // Builds a fixed skeleton: a root with system group 4 and apps group 70, and
                    // fieldbus group 45 only when a module list is present. Each of these gets two
                    // subgroups (table 90 and table 91), marked as not loaded so that the later
                    // load fetches them from the drive.
                    case DriveModel.Micro: case DriveModel.Twenty:
                        
                        #region Create micro/twenty root structure with virtual groups
                        
                        // remove handlers once again
                        m_driveCommunication.ClearCommunicationHandlers();

                        // The module list is read from the RAM address in the identification info.
                        // Its first three entries are used: index 0 for system, index 1 for apps
                        // and index 2 for fieldbus. The list must therefore hold at least three
                        // entries.
                        if (CommunicationSettings.Info.GetModuleListRAMAddress() != null)
                        {
                            ModuleList moduleList = this.m_driveCommunication.GetModuleList((uint)CommunicationSettings.Info.GetModuleListRAMAddress());
                            appTableListAddress = moduleList.ModuleListEntries[1].Address;
                            appTableCount = moduleList.ModuleListEntries[1].TableCount;
                            fieldBusTableListAddress = moduleList.ModuleListEntries[2].Address;
                            fieldBusTableCount = moduleList.ModuleListEntries[2].TableCount;
                            systemTableListAddress = moduleList.ModuleListEntries[0].Address;
                            systemTableCount = moduleList.ModuleListEntries[0].TableCount;
                        }

                        // NoIndex is set on every group built here, and the virtual groups keep
                        // GroupLoadedFromDrive at its default.
                        ItemGroup rootGroup = new ItemGroup(this, 0, 0, 0);
                        rootGroup.NoIndex = true;

                        ItemGroup systemGroup = new ItemGroup(this, 4, 0, 0);
                        // virtual root for system group
                        systemGroup.FlashHeaderBaseAddress = flashbase;
                        systemGroup.TableListBaseAddress = systemTableListAddress;
                        systemGroup.TableListTableCount = systemTableCount; 
                        systemGroup.NoIndex = true;
                        rootGroup.AddElement(systemGroup);

                        // Setting GroupLoadedFromDrive to false on each leaf subgroup is what
                        // makes LoadAllUnloadedGroups upload it later.
                        ItemGroup monitorSystemGroup = new ItemGroup(this, 4, 90, 0);
                        monitorSystemGroup.NoIndex = true;
                        systemGroup.AddElement(monitorSystemGroup);
                        monitorSystemGroup.GroupLoadedFromDrive = false;

                        ItemGroup parameterSystemGroup = new ItemGroup(this, 4, 91, 0);
                        parameterSystemGroup.NoIndex = true;
                        systemGroup.AddElement(parameterSystemGroup);
                        parameterSystemGroup.GroupLoadedFromDrive = false;

                        ItemGroup appsGroup = new ItemGroup(this, 70, 0, 0);
                        appsGroup.NoIndex = true;
                        appsGroup.FlashHeaderBaseAddress = flashbaseDC;
                        appsGroup.TableListBaseAddress = appTableListAddress;
                        appsGroup.TableListTableCount = appTableCount;
                        rootGroup.AddElement(appsGroup);

                        ItemGroup monitorAppGroup = new ItemGroup(this, 70, 90, 0);
                        monitorAppGroup.NoIndex = true;
                        appsGroup.AddElement(monitorAppGroup);
                        monitorAppGroup.GroupLoadedFromDrive = false;


                        ItemGroup parameterAppGroup = new ItemGroup(this, 70, 91, 0);
                        parameterAppGroup.NoIndex = true;
                        appsGroup.AddElement(parameterAppGroup);
                        parameterAppGroup.GroupLoadedFromDrive = false;

                        // The same null test as above decides whether the fieldbus group exists.
                        // Without a module list there are no fieldbus table addresses to give it.
                        if (CommunicationSettings.Info.GetModuleListRAMAddress() != null)
                        {
                            ItemGroup fieldBusGroup = new ItemGroup(this, 45, 0, 0);
                            fieldBusGroup.NoIndex = true;
                            fieldBusGroup.TableListBaseAddress = fieldBusTableListAddress;
                            fieldBusGroup.TableListTableCount = fieldBusTableCount;
                            //----------------------------------------------
                            // Tries to load the fieldbus if data for it is
                            // found from ModuleList structure
                            //----------------------------------------------
                            rootGroup.AddElement(fieldBusGroup);

                            ItemGroup monitorFbGroup = new ItemGroup(this, 45, 90, 0);
                            monitorFbGroup.NoIndex = true;
                            fieldBusGroup.AddElement(monitorFbGroup);
                            monitorFbGroup.GroupLoadedFromDrive = false;


                            ItemGroup parameterFbGroup = new ItemGroup(this, 45, 91, 0);
                            parameterFbGroup.NoIndex = true;
                            fieldBusGroup.AddElement(parameterFbGroup);
                            parameterFbGroup.GroupLoadedFromDrive = false;
                        }

                        // The root is assigned only once the skeleton is complete, so
                        // RootGroupChangedEvent handlers see all virtual groups.
                        RootGroup = rootGroup;

                        // DontLoadTreeAtStartUp is a one-shot flag. It skips loading once and
                        // resets itself, so the next call loads the groups.
                        if (DontLoadTreeAtStartUp)
                        {
                            DontLoadTreeAtStartUp = false; 
                        }
                        else
                        {
                            // Loading recurses from the new root and returns the result of the
                            // whole load.
                            return LoadUnloadedGroupsFromDrive(ref downloadWholeTreeStructure, useStoredInfo);
                        }


                        return true;

                        #endregion

                    // A Mondeo tree starts from a single root at module 4, table 100. Its contents
                    // come from the drive, not from a built skeleton.
                    case DriveModel.Mondeo:
                        #region Create Mondeo root structure with index 0

                        // Mondeo communication is initialised before the root group is created and
                        // uploaded.
                        m_driveCommunication.InitModeoCommunication();
                        this.RootGroup = new ItemGroup(this, 4, 100, 0);

                        // root index 0 doesn't exist
                        this.RootGroup.NoIndex = true;
                        // The root name comes from the micro definitions text for group "0", "0",
                        // since the root has no index of its own.
                        RootGroup.DefaultName = MicroDefinitionsManager.GetGroupText("0", "0");
                        this.RootGroup.GroupLoadedFromDrive = false;

                        // Same one-shot skip as for micro. Here it returns at once, leaving the
                        // root marked as not loaded.
                        if (DontLoadTreeAtStartUp)
                        {
                            DontLoadTreeAtStartUp = false;
                            return true;
                        }
                        else
                        {
                            // The root field is passed by ref, so the call can replace it
                            // directly. A replacement made this way bypasses the RootGroup setter
                            // and raises no RootGroupChangedEvent.
                            return m_driveCommunication.UploadGroupFromDrive(ref m_rootItemGroup, 4, 100, ref downloadWholeTreeStructure, useStoredInfo);
                        }

                        #endregion
                }
            }
            catch (Exception e)
            {
                // All failures share the DRIVE1 definition text. The exception message is appended
                // in the format EventDefinitionManager gives it.
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("DRIVE1") + EventDefinitionManager.FormatException(e.Message), m_driveName, DCTEvent.EventType.TreeLoading));
                return false;
            }
            // Reached only for a model that no case matches: the tree is left unchanged and true
            // is returned.
            return true;
        }

        /// <summary>
        /// Loads one item group from drive.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="downloadWholeTreeStructure"></param>
        /// <param name="UseStoredInfo"></param>
        /// <returns></returns>
        public bool LoadGroupFromDrive(ItemGroup group, ref bool downloadWholeTreeStructure, bool UseStoredInfo)
        {
            try
            {
                // The group's own module and table select what is uploaded. Being offline raises
                // an exception that the catch below turns into a logged DRIVE2 event and false.
                if (IsOnline)
                    return m_driveCommunication.UploadGroupFromDrive(ref group, group.Module, group.Table, ref downloadWholeTreeStructure, UseStoredInfo);
                else
                    throw new Exception("Communication offline.");
            }
            catch (Exception e)
            {
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("DRIVE2") + EventDefinitionManager.FormatException(e.Message), m_driveName, DCTEvent.EventType.TreeLoading));
                return false;
            }
        }



        /// <summary>
        /// Loads parameters and values from drive.
        /// </summary>
        public void LoadParametersAndValuesFromDrive()
        {
            // Forces a whole-tree load using stored info. The boolean result of the load is
            // discarded.
            bool downLoadWholeTreeStructure = true;
            LoadUnloadedGroupsFromDrive(ref downLoadWholeTreeStructure,true);
        }

        /// <summary>
        /// Loads all groups that are not yet loaded from drive.
        /// </summary>
        public bool LoadUnloadedGroupsFromDrive( ref bool downLoadWholeTreeStructure, bool UseStoredInfo)
        {
            // With no tree yet, the full upload path builds one and then loads it. Otherwise only
            // the missing groups of the existing tree are loaded.
            if (this.RootGroup == null)
                return UploadTreeFromDrive(ref downLoadWholeTreeStructure, UseStoredInfo);
            else
                return LoadAllUnloadedGroups(this.RootGroup, ref downLoadWholeTreeStructure,UseStoredInfo);
        }

        /// <summary>
        /// Load groups recursively 
        /// </summary>
        /// <param name="itemGroup"></param>
        /// <param name="downLoadWholeTreeStructure"></param>
        /// <returns></returns>
        public bool LoadAllUnloadedGroups(ItemGroup itemGroup, ref bool downLoadWholeTreeStructure, bool UseStoredInfo)
        {
            // When the flag is false, nothing is loaded and true is returned. The flag is passed
            // by ref through every call, so a callee that clears it stops the remaining traversal.
            if (downLoadWholeTreeStructure)// to avoid unnecessary stack usage
            {
                // An unloaded group is uploaded and its result is returned at once; its children
                // are not visited in this call. A loaded group is walked child by child instead.
                if (!itemGroup.GroupLoadedFromDrive)
                    return this.LoadGroupFromDrive(itemGroup, ref downLoadWholeTreeStructure, UseStoredInfo);
                // Only ItemGroup children are visited. The first failing subgroup makes the whole
                // walk return false and leaves later siblings unvisited.
                foreach (Element element in itemGroup.Children)
                {
                    if (element is ItemGroup)
                        if (!LoadAllUnloadedGroups((ItemGroup)element, ref downLoadWholeTreeStructure, UseStoredInfo))
                            return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Clears all active faults from drive.
        /// </summary>
        public void ClearActiveFaultsFromDrive()
        {
            try
            {
                // The fault-clear request depends on the drive model. A failure only logs a DRIVE3
                // event and does not propagate.
                m_driveCommunication.ClearActiveFaults(this.m_commSettings.Model);
            }
            catch (Exception e)
            {
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("DRIVE3") + EventDefinitionManager.FormatException(e.Message), m_driveName, DCTEvent.EventType.TreeLoading));
            }
        }

        /// <summary>
        /// Clears fault history from drive.
        /// </summary>
        public void ClearFaultHistoryFromDrive()
        {
            try
            {
                // Failures are logged as DRIVE4 events and swallowed, so the caller gets no
                // result.
                m_driveCommunication.ClearFaultHistory();
            }
            catch (Exception e)
            {
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("DRIVE4") + EventDefinitionManager.FormatException(e.Message), m_driveName, DCTEvent.EventType.TreeLoading));
            }

        }


        /// <summary>
        /// Uploads faults from drive.
        /// </summary>
        /// <param name="faults"></param>
        /// <param name="downloadWholeTreeStructure"></param>
        public void UploadFaultsFromDrive(FaultType faults, ref bool downloadWholeTreeStructure)
        {
            // Request type bits. With the combination below, ALL is 0x07.
            uint REQUEST_TYPE_ACTIVE = 0x01;
            uint REQUEST_TYPE_HISTORY = 0x02;
            uint REQUEST_TYPE_FAULTS_BITS = 0x04;
            uint REQUEST_TYPE_ALL = REQUEST_TYPE_ACTIVE | REQUEST_TYPE_HISTORY | REQUEST_TYPE_FAULTS_BITS;

            // Active-fault category bits. With the combination below, ALL is 0x1F, and every fault
            // type sends that value.
            uint ACTIVE_FAULTS = 0x01;
            uint ACTIVE_FAULTS_8BIT = 0x02;
            uint ACTIVE_FAULTS_USER = 0x04;
            uint ACTIVE_FAULTS_FIELDBUS = 0x08;
            uint ACTIVE_FAULTS_DATALOGGER = 0x10;
            uint ACTIVE_FAULTS_ALL = ACTIVE_FAULTS | ACTIVE_FAULTS_8BIT | ACTIVE_FAULTS_USER | ACTIVE_FAULTS_FIELDBUS | ACTIVE_FAULTS_DATALOGGER;
            try
            {
                uint requestType = 0;
                uint activeFaultType = 0;
                // Active sends request type 0x03, History sends 0x04 and All sends 0x07. The byte
                // casts keep these values because they are under 0xFF.
                switch (faults)
                {
                    case FaultType.Active:
                        requestType = (byte)(REQUEST_TYPE_ACTIVE | REQUEST_TYPE_HISTORY);
                        activeFaultType = (byte)ACTIVE_FAULTS_ALL;
                        break;

                    case FaultType.History:
                        requestType = (byte)REQUEST_TYPE_FAULTS_BITS;
                        activeFaultType = (byte)ACTIVE_FAULTS_ALL;
                        break;
                    case FaultType.All:
                        requestType = (byte)REQUEST_TYPE_ALL;
                        activeFaultType = (byte)ACTIVE_FAULTS_ALL;
                        break;
                }

                // Both values start at 0 and are filled in by ref by GetFaultHistoryAddress from
                // the two masks.
                ushort module = 0;
                ushort table = 0;
                m_driveCommunication.GetFaultHistoryAddress(ref module, ref table, requestType, activeFaultType);
                // The fault root is replaced with an empty group before the upload, so
                // FaultGroupChangedEvent handlers receive it before its contents arrive.
                FaultGroup = new ItemGroup(this, module, table, 0);
                FaultGroup.DefaultName = faults.ToString();
                // The fault root field is passed by ref and stored info is never used. A
                // replacement made inside the call raises no FaultGroupChangedEvent.
                m_driveCommunication.UploadGroupFromDrive(ref m_rootFaultGroup, module, table, ref downloadWholeTreeStructure, false);
            }
            catch (Exception e)
            {
                // Logged with the same DRIVE1 definition as tree loading. Nothing is returned, so
                // callers cannot tell that the upload failed.
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("DRIVE1") + EventDefinitionManager.FormatException(e.Message), m_driveName, DCTEvent.EventType.TreeLoading));
            }
        }

        /// <summary>
        /// stops background thread updates
        /// </summary>
        private void CloseStatusThread()
        {
            // Aborting the thread interrupts the sleep or poll in statusUpdater_DoWork. The field
            // is then cleared so that StartStatusThread can create a new thread.
            if(m_statusUpdater!=null)
                m_statusUpdater.Abort();
            m_statusUpdater = null;
        }

        /// <summary>
        /// Starts background thread for updates
        /// </summary>
        private void StartStatusThread()
        {

            // Does nothing if a thread already exists, so calling it again is harmless.
            if (m_statusUpdater == null)
            {
                m_statusUpdater = new System.Threading.Thread(statusUpdater_DoWork);
                // The thread gets the highest scheduling priority and a name made from DriveName
                // as it is at start time.
                m_statusUpdater.Priority = System.Threading.ThreadPriority.Highest;
                m_statusUpdater.Name = DriveName + " status updater";
                // Passing this gives the worker its Drive through the object parameter.
                m_statusUpdater.Start(this); // send reference to this class

            }
        }
        /// <summary>
        /// Opens communication to the drive.
        /// </summary>
        /// <returns>
        /// true      - communication creation succeeded
        /// false     - failed to create communication to drive
        /// </returns>
        public bool CreateCommunication()
        {

            // Only a return value of 1 from OpenCommunication counts as success. If an exception
            // skips the call, retVal stays 0 and the method reports failure.
            int retVal = 0;

            // Communication already exists..

            if (m_communication.CommunicationObject != null)
            {
                // Created by scanview - continue without recreating, but 
                // update communication settings to new DriveCommunication class
                
                if (m_communication.CommunicationCreatedByScanView)
                {
                    // reuse only over ethernet or for other drive models
                    if (m_commSettings.Media == CommunicationSettings.CommunicationType.Ethernet || m_commSettings.Info.DriveModelType != (int)DriveModel.Mondeo)
                    {
                        // The flag is cleared so that this reuse happens only once. A later call
                        // with the same communication object closes and reopens it.
                        m_communication.CommunicationCreatedByScanView = false;
                        
                        // The new DriveCommunication wraps the existing communication object. Its
                        // group-ready events are forwarded through GroupReadyEventHandler.
                        m_driveCommunication = new DriveCommunication(this, m_communication, m_userID);
                        m_driveCommunication.GroupReadyEvent += new DriveCommunication.GroupReadyEventDelegate(GroupReadyEventHandler);
                        
                        StartStatusThread();

                        return true;
                    }
                }

                // otherwise close and reopen
                CloseCommunication();

            }

            // The status thread starts before the link is opened. It stays idle until GoOnline has
            // been called and the communication mode is 1.
            StartStatusThread();
            try
            {
                object commSettings = null;

                #region Create comm settings

                // Serial
                if (m_commSettings.Media == CommunicationSettings.CommunicationType.Serial)
                {
                    commSettings = new SerialPortSettings();
                    ((SerialPortSettings)commSettings).BaudRate = m_commSettings.Baudrate;
                    ((SerialPortSettings)commSettings).PortName = m_commSettings.ComPort;
                }
                // Ethernet
                else if (m_commSettings.Media == CommunicationSettings.CommunicationType.Ethernet)
                {
                    // int.Parse throws on a non-numeric port string. The catch below turns that
                    // into a DRIVE5 event and a false result.
                    commSettings = new TCPCommSettings(m_commSettings.IP, int.Parse(m_commSettings.Port), 512, 2);
                }
                // Fails
                else
                {
                    // Media other than serial or Ethernet cannot be opened; the resulting
                    // exception is logged like any other.
                    throw new Exception("Invalid communication media!");
                }
                #endregion


                retVal = m_communication.OpenCommunication(commSettings);
                // The DriveCommunication is created whenever OpenCommunication returns without
                // throwing, even when it returns a value other than 1.
                m_driveCommunication = new DriveCommunication(this, m_communication, m_userID);
                m_driveCommunication.GroupReadyEvent += new DriveCommunication.GroupReadyEventDelegate(this.GroupReadyEventHandler);

            }
            catch (Exception e)
            {
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("DRIVE5") + EventDefinitionManager.FormatException(e.Message), m_driveName, DCTEvent.EventType.TreeLoading));
            }
            if (retVal == 1)
                return true;
            else
            {
                // After an exception, DRIVE5 is logged twice: once with the exception text and
                // once here without it.
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("DRIVE5"), m_driveName, DCTEvent.EventType.TreeLoading));
                return false;
            }

        }

        /// <summary>
        /// Closes drive communication
        /// </summary>
        private void CloseCommunication()
        {

            // Stops status polling before the link is torn down, so the poller stops reading
            // through communication that is being closed.
            CloseStatusThread();

            // The teardown runs only while a communication object exists. The working-status reset
            // and the event below run in every case.
            if (m_communication.CommunicationObject != null)
            {
                if (m_driveCommunication != null)
                {
                    // The tool interface is closed before the DriveCommunication itself.
                    m_driveCommunication.CloseToolIterface();
                    m_driveCommunication.Close();
                }

                // The datalogger connection is closed and its status polling stopped. The
                // m_dataLogger field itself is kept, so GetDataLoggerInstance keeps returning the
                // same object.
                if (m_dataLogger != null)
                {
                    m_dataLogger.CloseConnection();
                    m_dataLogger.StopStatusPolling();
                }
                m_communication.CloseCommunication();
            }

            // Marks the parameter browser as not busy with a null status string, which raises
            // WorkingStatusChangedEvent.
            SetWorkingStatus(WorkingStatusSource.ParameterBrowser, null, false);

            // Lets the GUI refresh the drive status after the link is closed.
            if (DriveStatusChanged != null)
                DriveStatusChanged(this);
        }

        /// <summary>
        /// Writes drive value from PC to drive.
        /// </summary>
        /// <param name="item">Item whose value is written to drive.</param>
        /// <param name="downloadByID">Is value downloaded by ID number</param>
        /// <param name="status">Communication status byte</param>
        /// <returns>
        /// true      - write operation succeeded
        /// false     - write operation failed
        /// </returns>
        public bool WriteValue(Item item, bool downloadByID, ref byte status)
        {
            // Short form that reports failures as events.
            return WriteValue(item, downloadByID, ref status, false);
        }

        /// <summary>
        /// When noErrorReport is true, failures return false without adding any event. Without a
        /// DriveCommunication, false is returned and no event is logged at all.
        /// </summary>
        public bool WriteValue(Item item, bool downloadByID, ref byte status, bool noErrorReport)
        {
            try
            {
                if (m_driveCommunication == null)
                    return false;

                // The status byte is passed by ref, so the caller receives the communication
                // status even when the write fails.
                if (m_driveCommunication.SetItemValueToDrive(item, downloadByID, ref status))
                {
                    return true;

                }
                else
                {
                    // The DRIVE6 event names the item by its index and ID.
                    if (!noErrorReport)
                        EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("DRIVE6") +
                                                      item.ItemIndex + ", ID: " + item.ItemID,
                                                      m_driveName,DCTEvent.EventType.TreeLoading));
                    return false;
                }
            }
            catch (Exception e)
            {
                if (!noErrorReport)
                    EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("DRIVE7") + EventDefinitionManager.FormatException(e.Message), m_driveName,DCTEvent.EventType.TreeLoading));
                return false;
            }
        }

        /// <summary>
        /// Reads drive value from drive if drive is online.
        /// </summary>
        /// <param name="item">Item whose value is read from drive.</param>
        /// <param name="updateVars">Should item variable container be updated after reading value.</param>
        /// <returns>
        /// true      - read operation succeeded
        /// false     - read operation failed
        /// </returns>
        public bool ReadValue(Item item, bool updateVars)
        {
            // No null guard here: CreateCommunication must already have built
            // m_driveCommunication.
            if (m_driveCommunication.GetItemValueFromDrive(item, updateVars))
            {
                return true;
            }
            else
            {
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("DRIVE8") +
                                                        item.ItemIndex + ", ID: " + item.ItemID,
                                                        m_driveName,DCTEvent.EventType.TreeLoading));

                return false;
            }
        }


        /// <summary>
        /// Read item value from drive for monitor. Reads the item value more often.
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool ReadValueToMonitor(int ID, ref string value)
        {
            object tempValue = null;
            // The ID is narrowed to ushort for the micro read. The raw value comes back as an
            // object and is turned into a string with Convert.ToString.
            if (m_driveCommunication.GetItemValueFromDriveForMicro((ushort)ID, ref tempValue))
            {
                value = Convert.ToString(tempValue); // micro value always string
                return true;
            }
            else
            {
                // Failure logs a DRIVE8 event naming only the ID and returns false. The value
                // passed in by ref is left as it was.
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("DRIVE8") +
                                                        ID,
                                                        m_driveName,DCTEvent.EventType.TreeLoading));

                return false;
            }
        }

        /// <summary>
        /// Read items value from drive for monitor. Reads the item value more often.
        /// </summary>
        /// <param name="items"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public bool ReadValuesToMonitor(List<clsMtr> items, ref List<string> values)
        {
            // The result is passed through unchanged. The values list is filled by ref, one entry
            // per requested clsMtr.
            if (m_driveCommunication.GetItemValuesFromDrive(items, ref values))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Changes drive to online mode.
        /// </summary>
        /// <returns>
        /// true      - gone online succesfully
        /// false     - online transaction failed
        /// </returns>
        public bool GoOnline()
        {
            // Going online only needs an existing communication object. It sets the flag and sends
            // nothing to the drive.
            if (!IsCommunicationCreated)
                return false;

            // This flag, together with mode 1, is what lets the background thread start polling.
            m_online = true;

            return true;
        }

        /// <summary>
        /// Changes drive to offline mode
        /// </summary>
        /// <returns>
        /// true      - gone offline succesfully
        /// false     - offline transaction failed
        /// </returns>
        public bool GoOffline()
        {
            // The flag is cleared before closing, so the poller skips further polls before its
            // thread is aborted. The method returns true in every case.
            m_online = false;
            CloseCommunication();
            return true;

        }

        /// <summary>
        /// Starts drive if the drive is online.
        /// </summary>
        /// <returns></returns>
        public bool StartDrive()
        {
            // A Mondeo drive gets the control word with the run bit; a micro drive is sent
            // nothing.
            if (this.IsOnline && IsCommunicationCreated)
                return CommunicationSettings.Model != DriveModel.Mondeo || WriteControlWord(true);
            else
                return false;
        }

        /// <summary>
        /// Stops the drive if drive is online.
        /// </summary>
        /// <returns></returns>
        public bool StopDrive()
        {
            // A Mondeo drive gets the control word without the run bit; a micro drive is sent
            // nothing.
            if (IsOnline && IsCommunicationCreated)
                return CommunicationSettings.Model != DriveModel.Mondeo || WriteControlWord(false);
            else
                return false;
        }

        /// <summary>
        /// Writes the Mondeo control word (process data 1) as DriveCommunication builds it: bit 0
        /// run, bit 1 the counterclockwise direction, bits 8 and 9 PC control.
        /// </summary>
        private bool WriteControlWord(bool run)
        {
            // Bits 8 and 9 are always set. Example: run with the cached direction counterclockwise
            // gives 0x0303, sent as the bytes 00 00 03 03. Stop with the direction clockwise gives
            // 0x0300, sent as 00 00 03 00.
            UInt32 controlWord = (1 << 8) | (1 << 9);
            if (run) controlWord |= (1 << 0);
            // The direction comes from the last status poll. If no poll has run yet, it is
            // NotAvailable and bit 1 stays clear.
            if (GetMotorDirection() == (int)Directions.CounterClockwise) controlWord |= (1 << 1);
            // The word is split most significant byte first.
            byte[] data = { (byte)(controlWord >> 24), (byte)(controlWord >> 16), (byte)(controlWord >> 8), (byte)controlWord };
            // One process data item at index 1 is written.
            return WriteProcessData(1, 1, data);
        }

        /// <summary>
        /// Coast stops drive if drive is online.
        /// </summary>
        /// <returns></returns>
        public bool CoastStopDrive()
        {
            // The result is just IsOnline. No command is written to the drive.
            if (IsOnline)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Gets the drive status, if the drive is online.
        /// </summary>
        /// <returns></returns>
        public bool GetMotorStatus()
        {
            // Polling only works in communication mode 1. Other modes return false and raise no
            // DriveStatusChanged.
            if (this.Mode != 1)
            {
                return false;
            }

            // statusBytes is filled by the model-specific read below. speedref is only turned into
            // m_speedRef in the Mondeo branch.
            byte[] statusBytes = null;
            UInt32 speedref = 0;
            byte iecType = 0;

            switch (this.CommunicationSettings.Model)
            {

                case DriveModel.Micro:
                case DriveModel.Twenty:
                    // If this read fails, the cached flags keep their previous values. The
                    // fault-text step below still runs, using the previous fault state.
                    if (m_driveCommunication.ReadMCControlStatus(ref iecType, ref statusBytes))
                    {
                        speedref = 0;

                        #region

                        // A 2-byte reply is combined high byte first. A reply of any other length
                        // leaves m_statusword unchanged, and the old word is decoded again.
                        if (statusBytes.Length == 2)
                        {
                            m_statusword = (UInt32)statusBytes[0] << 8;
                            m_statusword += (UInt32)statusBytes[1];
                        }
                        // Micro bits: 4 ready, 8 running, 32 clockwise, 1024 fault, 2048 alarm.
                        // Example: the bytes 04 0C give 0x040C, which decodes as ready, running,
                        // counterclockwise, fault and no alarm.
                        if ((m_statusword & 4) != 0)
                        {
                            m_MotorReady = (int)DriveReady.Ready;
                        }
                        else
                        {
                            m_MotorReady = (int)DriveReady.NotReady;
                        }

                        if ((m_statusword & 8) != 0)
                        {
                            m_MotorRunning = (int)DriveRunning.Running;
                        }
                        else
                        {
                            m_MotorRunning = (int)DriveRunning.NotRunning;
                        }

                        if ((m_statusword & 32) != 0)
                        {
                            m_MotorDirection = (int)Directions.Clockwise;
                        }
                        else
                        {
                            m_MotorDirection = (int)Directions.CounterClockwise;
                        }

                        if ((m_statusword & 1024) != 0)
                        {
                            m_MotorFault = (int)DriveFault.Fault;
                        }
                        else
                        {
                            m_MotorFault = (int)DriveFault.NotFault;
                        }

                        if ((m_statusword & 2048) != 0)
                        {
                            m_MotorAlarm = (int)DriveAlarm.Alarm;
                        }
                        else
                        {
                            m_MotorAlarm = (int)DriveAlarm.NotAlarm;
                        }

                    #endregion

                        // The micro status word carries no control place, so it is always reported
                        // as NotAvailable.
                        m_ControlPlace = (int)ControlPlace.NotAvailable;

                    }

                    // get fault if any
                    string faultCodeText = string.Empty;
                    // The fault code text is read only while the cached fault flag is set. If the
                    // read fails, the previous text is kept. The micro branch never sets the ID
                    // text.
                    if (m_MotorFault == (int)DriveFault.Fault)
                    {
                        if (m_driveCommunication.ReadActiveFaulCode(ref faultCodeText))
                        {
                            m_MotorFaultCodeText = faultCodeText;
                        }
                    }
                    else
                    {
                        m_MotorFaultCodeText = m_MotorFaultIDText = string.Empty;
                    }

                    break;

                // Mondeo status comes as two 4-byte process data words starting at index 1: the
                // status word, then the speed reference.
                case DriveModel.Mondeo:

                    if (this.ReadProcessData(1, 2, ref statusBytes))
                    {
                        #region

                        // Both words are assembled most significant byte first. Any length other
                        // than 8 keeps the previous status word and leaves speedref at 0, so
                        // m_speedRef becomes 0.
                        if (statusBytes.Length == 8)
                        {
                            #region
                            // At i == 3 the loop starts with the lowest byte and shifts each
                            // earlier byte 8 bits further. Example: status bytes C0 03 00 03 give
                            // 0xC0030003.
                            for (int i = 3; i >= 0; i--)
                            {
                                if (i == 3)
                                {
                                    m_statusword = (UInt32)statusBytes[i];
                                }
                                else
                                {
                                    m_statusword += (UInt32)statusBytes[i] << (3 - i) * 8;
                                }
                            }

                            // Same assembly for bytes 4 to 7. Example: 00 01 86 A0 gives 100000.
                            for (int i = 3; i >= 0; i--)
                            {
                                if (i == 3)
                                {
                                    speedref = (UInt32)statusBytes[i + 4];
                                }
                                else
                                {
                                    speedref += (UInt32)statusBytes[i + 4] << (3 - i) * 8;
                                }
                            }
                            #endregion
                        }

                        // Mondeo bits: 0x01 ready, 0x02 running, 0x04 clockwise, 0x08 fault, 0x10
                        // alarm. For 0xC0030003 this means ready, running, counterclockwise, no
                        // fault and no alarm.
                        if ((m_statusword & 0x01) != 0)
                        {
                            m_MotorReady = (int)DriveReady.Ready;
                        }
                        else
                        {
                            m_MotorReady = (int)DriveReady.NotReady;
                        }

                        if ((m_statusword & 0x02) != 0)
                        {
                            m_MotorRunning = (int)DriveRunning.Running;
                        }
                        else
                        {
                            m_MotorRunning = (int)DriveRunning.NotRunning;
                        }

                        if ((m_statusword & 0x04) != 0)
                        {
                            m_MotorDirection = (int)Directions.Clockwise;
                        }
                        else
                        {
                            m_MotorDirection = (int)Directions.CounterClockwise;
                        }

                        if ((m_statusword & 0x08) != 0)
                        {
                            m_MotorFault = (int)DriveFault.Fault;
                        }
                        else
                        {
                            m_MotorFault = (int)DriveFault.NotFault;
                        }

                        if ((m_statusword & 0x10) != 0)
                        {
                            m_MotorAlarm = (int)DriveAlarm.Alarm;
                        }
                        else
                        {
                            m_MotorAlarm = (int)DriveAlarm.NotAlarm;
                        }

                        #endregion

                        // The top three bits give the control-place code. Example: 0xC0030003
                        // masked with 0xE0000000 and shifted right by 29 gives 6.
                        UInt32 controlPlaceCode = (m_statusword & 0xE0000000) >> 29;

                        // PC control is worked out again on every poll and defaults to false.
                        m_PCcontrol = false;
                        switch (controlPlaceCode)
                        {
                            #region
                            case 4:
                                m_ControlPlace = (int)ControlPlace.Fieldbus;
                                break;
                            case 2:
                                m_ControlPlace = (int)ControlPlace.Panel;
                                break;
                            case 6:
                                // Code 6 always reports PC as the control place. PC control itself
                                // also needs bits 16 and 17 set; for 0xC0030003 both are set, so
                                // it becomes true.
                                if ((m_statusword & 0x010000) != 0 && (m_statusword & 0x020000) != 0)
                                {
                                    m_PCcontrol = true;
                                }

                                m_ControlPlace = (int)ControlPlace.PC;

                                break;
                            case 1:
                                m_ControlPlace = (int)ControlPlace.IO;
                                break;
                            default:
                                m_ControlPlace = (int)ControlPlace.NotAvailable;
                                break;
                            #endregion
                        }

                        // The raw speed value is divided by 10000. Example: 100000 becomes 10.0.
                        m_speedRef = (double)speedref / 10000;

                        List<string> results = new List<string>();
                        List<clsMtr> mtrs = new List<clsMtr>();
                        // With a fault, three values are read in one request, and the results are
                        // used by position: fault code, fault ID and datalogger status. Their
                        // order must match the order in which mtrs is filled.
                        if (m_MotorFault == (int)DriveFault.Fault)
                        {
                            #region
                            // get fault if any
                            mtrs.Add(new clsMtr(31, 79, 9));
                            mtrs.Add(new clsMtr(31, 79, 8));
                            mtrs.Add(new clsMtr(10, 79, 1));
                            // On a failed read, the previous fault texts and datalogger status
                            // stay cached.
                            if (m_driveCommunication.ReadMultipleValuesFromDrive(mtrs, ref results))
                            {
                                m_MotorFaultCodeText = results[0];
                                m_MotorFaultIDText = results[1];

                                //get drivers status for datalogger
                                ushort tempDataLoggerStatus = 0;
                                // The datalogger status changes only when the returned text parses
                                // as a ushort.
                                if (ushort.TryParse(results[2], out tempDataLoggerStatus))
                                {
                                    m_dataloggerStatus = new DataLogger.DataLogger.DataLoggerStatus(tempDataLoggerStatus);
                                }

                            }
                            #endregion
                        }
                        else// altered after table ID's has been changed
                        {
                            #region
                            // Without a fault, only the datalogger status value is requested, so
                            // it sits at position 0 of results.
                            mtrs.Add(new clsMtr(10, 79, 1));
                            if (m_driveCommunication.ReadMultipleValuesFromDrive(mtrs, ref results))
                            {
                                ushort tempDataLoggerStatus = 0;
                                if (ushort.TryParse(results[0], out tempDataLoggerStatus))
                                {
                                    m_dataloggerStatus = new DataLogger.DataLogger.DataLoggerStatus(tempDataLoggerStatus);
                                }

                            }

                            // The fault texts are cleared whenever no fault is reported, whether
                            // or not the read above succeeded.
                            m_MotorFaultCodeText = m_MotorFaultIDText = string.Empty;

                            #endregion
                        }

                    }

                    break;
            }

            // Raised after every poll in mode 1, even when the read failed or the model matched no
            // case. When the background thread calls this method, the handlers run on that thread.
            if (DriveStatusChanged != null)
                DriveStatusChanged(this);

            // True means only that a poll was tried in mode 1. It does not mean the drive
            // answered.
            return true;

        }


        /// <summary>
        /// Writes process data to drive
        /// </summary>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool WriteProcessData(byte index, byte count, byte[] data)
        {
            // Returns false without a DriveCommunication, so writing before CreateCommunication
            // has no effect.
            if (m_driveCommunication == null)
                return false;

            return m_driveCommunication.WriteProcessData(index, count, data);
        }

        /// <summary>
        /// Reads process data from drive
        /// </summary>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool ReadProcessData(byte index, byte count, ref byte[] data)
        {
            // Same guard as for writing. On false, data is left as the caller passed it.
            if (m_driveCommunication == null)
                return false;

            return m_driveCommunication.ReadProcessData(index, count, ref data);
        }

        /// <summary>
        /// Returns cached motor status
        /// </summary>
        /// <returns></returns>
        public int GetMotorDirection()
        {
            // This and the getters below return values cached by GetMotorStatus and do no I/O, so
            // they show the state as of the last poll.
            return m_MotorDirection;
        }

        /// <summary>
        /// Returns cached datalogger status
        /// </summary>
        /// <returns></returns>
        public DataLogger.DataLogger.DataLoggerStatus? GetDataLoggerStatus ()
        {
            // Null until a Mondeo poll has parsed a datalogger status.
            return m_dataloggerStatus;
        } 

        /// <summary>
        /// Returns cached motor status
        /// </summary>
        /// <returns></returns>
        public int GetMotorReady()
        {
            return m_MotorReady;
        }

        /// <summary>
        /// Returns cached motor status
        /// </summary>
        /// <returns></returns>
        public int GetMotorRunning()
        {
            return m_MotorRunning;
        }

        /// <summary>
        /// Returns cached motor status
        /// </summary>
        /// <returns></returns>
        public int GetFault()
        {
            return m_MotorFault;
        }

        /// <summary>
        /// fault code text
        /// </summary>
        /// <returns></returns>
        public string GetFaultCodeText()
        {
            return m_MotorFaultCodeText;
        }

        /// <summary>
        /// Fault ID text
        /// </summary>
        /// <returns></returns>
        public string GetFaultIDText()
        {
            return m_MotorFaultIDText;
        }


        /// <summary>
        /// Returns cached motor status
        /// </summary>
        /// <returns></returns>
        public int GetAlarm()
        {
            return m_MotorAlarm;
        }

        /// <summary>
        /// Returns cached motor status
        /// </summary>
        /// <returns></returns>
        public double GetSpeedReference()
        {
            return m_speedRef;
        }

        /// <summary>
        /// Reset drive fault
        /// </summary>
        /// <returns></returns>
        public bool ResetDrive()
        {
            // Sends the fault reset of the drive model (ClearActiveFaultsFromDrive) and always
            // returns true.
            ClearActiveFaultsFromDrive();
            return true;

        }


        /// <summary>
        /// Returns cached motor status
        /// </summary>
        /// <returns></returns>
        public int GetControlPlace()
        {
            return m_ControlPlace;
        }

        /// <summary>
        /// Returns cached motor status
        /// </summary>
        /// <returns></returns>
        public bool GetPCControl()
        {
            return m_PCcontrol;
        }

        /// <summary>
        /// Returns cached motor status
        /// </summary>
        /// <returns></returns>
        public UInt32 GetStatusWord()
        {
            return m_statusword;
        }

        /// <summary>
        /// Returns drive name.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return DriveName;
        }

        #endregion

        #region Workingstatus

        /// <summary>
        /// Returns the busy flag of the chosen source and hands back its status string by ref.
        /// Undefined, UserSet, Compare and unknown values give an empty string and false.
        /// </summary>
        public bool GetWorkingStatus(WorkingStatusSource source, ref string statusString)
        {
            // The output is emptied first, so sources without storage always return an empty
            // string.
            statusString = "";
            switch (source)
            {
                case WorkingStatusSource.Undefined:
                    return false;

                case WorkingStatusSource.ParameterBrowser:
                    statusString = m_PBWorkingStatusString;
                    return m_PBWorkingStatusBusy;

                case WorkingStatusSource.FaultDiagnostics:
                    statusString = m_FDWorkingStatusString;
                    return m_FDWorkingStatusBusy;

                case WorkingStatusSource.Monitor:
                    statusString = m_MonitorStatusString;
                    return m_MonitorStatusBusy;

                case WorkingStatusSource.LLP:
                    statusString = m_LLPStatusString;
                    return m_LLPStatusBusy;

                case WorkingStatusSource.UserSet:
                    statusString = "";
                    return false;

                case WorkingStatusSource.Compare:
                    statusString = "";
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Stores the string and the busy flag for the target source and then raises
        /// WorkingStatusChangedEvent. UserSet and Compare are ignored but still raise the event.
        /// </summary>
        public void SetWorkingStatus(WorkingStatusSource destination, string statusString, bool StatusBusy)
        {
            try
            {

                switch (destination)
                {
                    // The exception for Undefined is caught by the empty catch below, so nothing
                    // is stored and no event is raised.
                    case WorkingStatusSource.Undefined:
                        throw new Exception("Destination source not defined.");

                    case WorkingStatusSource.ParameterBrowser:
                        m_PBWorkingStatusString = statusString;
                        m_PBWorkingStatusBusy = StatusBusy;
                        break;

                    case WorkingStatusSource.FaultDiagnostics:
                        m_FDWorkingStatusString = statusString;
                        m_FDWorkingStatusBusy = StatusBusy;
                        break;

                    case WorkingStatusSource.LLP:
                        m_LLPStatusString = statusString;
                        m_LLPStatusBusy = StatusBusy;
                        break;

                    case WorkingStatusSource.Monitor:
                        m_MonitorStatusString = statusString;
                        m_MonitorStatusBusy = StatusBusy;
                        break;

                }

                // Exceptions thrown by event handlers are also swallowed by the catch below.
                if (WorkingStatusChangedEvent != null)
                    WorkingStatusChangedEvent();


            }
            catch (Exception)
            {


            }

        }

        #endregion

        #region Properties

        /// <summary>
        /// RootGroup must be set: a null root is dereferenced in CheckGroupLoadedStatus.
        /// </summary>
        private bool IsRootGroupCompletelyLoaded()
        {
            return CheckGroupLoadedStatus(RootGroup);
        }

        private bool CheckGroupLoadedStatus(ItemGroup itemGroup)
        {

            // A group counts as loaded only if it and every nested ItemGroup below it are marked
            // as loaded. The walk stops at the first unloaded one.
            if (!itemGroup.GroupLoadedFromDrive)
                return false;
            foreach (Element child in itemGroup.Children)
            {
                if (child is ItemGroup)
                    if (!CheckGroupLoadedStatus((ItemGroup)child))
                        return false;
            }
            return true;
        }

        private string GetDriveTabHeader()
        {

            return m_driveName;
        }

        private string GetDriveTabTooltip()
        {
            StringBuilder sb = new StringBuilder();

            // Add file settings only if not equal
            if (!m_driveName.Equals(m_commSettings.Info.DriveName))
            {
                sb.AppendLine(m_driveName);
            }

            // Info.DriveName is compared without a null check, so it must not be null. m_driveName
            // starts as an empty string.
            if (!m_commSettings.Info.DriveName.Equals(string.Empty))
            {
                sb.AppendLine(m_commSettings.Info.DriveName);
            }

            if (m_commSettings.Info.DriveType != null && !m_commSettings.Info.DriveType.Equals(string.Empty))
            {
                sb.AppendLine(m_commSettings.Info.DriveType);
            }

            if (m_commSettings.Info.Brand != null && !m_commSettings.Info.Brand.Equals(string.Empty))
            {
                sb.AppendLine(m_commSettings.Info.Brand);
            }

            if (m_commSettings.Media != CommunicationSettings.CommunicationType.Unknown)
            {
                sb.AppendLine(m_commSettings.Media.ToString());
            }

            // Only Ethernet adds the IP and only serial adds the baud rate, and each only when it
            // is set.
            switch (m_commSettings.Media)
            {
                case CommunicationSettings.CommunicationType.Ethernet:

                    if (!m_commSettings.IP.Equals(String.Empty))
                    {
                        sb.AppendLine(m_commSettings.IP);
                    }

                    break;

                case CommunicationSettings.CommunicationType.Serial:
                    if (m_commSettings.Baudrate != 0)
                    {
                        sb.AppendLine(m_commSettings.Baudrate.ToString());
                    }
                    break;

                case CommunicationSettings.CommunicationType.Unknown:
                    break;
            }


            // The device string is added with Append, not AppendLine, so it is the last text with
            // no line break after it.
            if (!m_commSettings.Device.Equals( string.Empty))
            {
                sb.Append(m_commSettings.Device);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Raises PropertyChanged with the given name. Nothing happens when no handler is attached.
        /// </summary>
        private void NotifyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }


        /// <summary>
        /// String for PB - working status bar
        /// </summary>
        string m_PBWorkingStatusString = string.Empty;

        /// <summary>
        /// String for FD - working status bar
        /// </summary>
        string m_FDWorkingStatusString = string.Empty;

        /// <summary>
        /// String for Monitor - working status bar
        /// </summary>
        string m_MonitorStatusString = string.Empty;

        /// <summary>
        /// String for LLP - working status bar
        /// </summary>
        string m_LLPStatusString = string.Empty;

        /// <summary>
        /// Determines whether all groups of the root tree are loaded
        /// </summary>
        public bool RootGroupCompletelyLoaded { get { return IsRootGroupCompletelyLoaded(); } }

        /// <summary>
        /// Drive name
        /// </summary>
        private string m_driveName = string.Empty;

        /// <summary>
        /// Return header name for tab control.
        /// </summary>
        public string FullDriveTabHeader
        {
            get { return GetDriveTabHeader(); }
        }

        /// <summary>
        /// Headers longer than 23 characters are cut to 20 characters plus "...". Example: a
        /// 25-character name becomes 23 characters, while a name of exactly 23 characters is shown
        /// as it is.
        /// </summary>
        public string DriveTabHeader
        {
            get
            {
                // For now, the count is 20
                string header = GetDriveTabHeader();
                if (header.Length > 23)
                {
                    header = header.Substring(0, 20) + "...";
                }
                return header;
            }
        }

        public string DriveTabTooltip
        {
            get { return GetDriveTabTooltip(); }
        }

        public bool IsOnline
        {
            get { return m_online; }
        }

        public string DriveName
        {
            get
            {
                return m_driveName;
            }
            // Setting the name raises PropertyChanged for DriveTabHeader and DriveTabTooltip, the
            // two properties built from it. No notification is raised for DriveName itself.
            set
            {
                m_driveName = value;
                NotifyChanged("DriveTabHeader");
                NotifyChanged("DriveTabTooltip");
            }
        }

        /// <summary>
        /// Returns drive.root.
        /// </summary>
        public ItemGroup RootGroup
        {
            get { return m_rootItemGroup; }

            // Every assignment raises RootGroupChangedEvent, even when the value is null or
            // unchanged.
            private set
            {
                m_rootItemGroup = value;
                if (RootGroupChangedEvent != null)
                    RootGroupChangedEvent(value);
            }
        }

        /// <summary>
        /// Root of fault tree
        /// </summary>
        public ItemGroup FaultGroup
        {
            get { return m_rootFaultGroup; }

            private set
            {
                // Every assignment raises FaultGroupChangedEvent with the new fault root.
                m_rootFaultGroup = value;

                if (FaultGroupChangedEvent != null)
                    FaultGroupChangedEvent(value);


            }
        }

        public CommunicationSettings CommunicationSettings
        {
            get { return m_commSettings; }
        }

        /// <summary>
        /// True as soon as a communication object exists, whether it was opened here or by scan
        /// view.
        /// </summary>
        public bool IsCommunicationCreated
        {
            get
            {
                if (m_communication.CommunicationObject != null)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Returns communication mode.
        /// </summary>
        /// <returns></returns>
        public int Mode
        {
            // Asked from the CommunicationManager on every read. Status polling only runs when
            // this returns 1.
            get
            {
                return m_communication.GetCommunicationMode();
            }
        }

        /// <summary>
        /// Replacing the tables here does not rebuild the SpecialDataTypeFormatManager made in the
        /// constructor.
        /// </summary>
        public ConvPairTables ConvPairTableStorage
        {
            get { return m_ConvPairTables; }
            set { m_ConvPairTables = value; }
        }

        /// <summary>
        /// DownLoad items buffer for thread safe downloading
        /// </summary>
        public DLList DownloadItemsBuffer
        {
            get
            {
                // Each read takes the next list from the active read buffer. When that is
                // exhausted, Update is called once and the read is retried, so null can still come
                // back when nothing was queued.
                DLList returnValue = m_downloadItems.ActiveReadBuffer.Next();
                if (returnValue == null)
                {
                    m_downloadItems.Update();
                    returnValue = m_downloadItems.ActiveReadBuffer.Next();
                }
                return returnValue;
            }
            set
            {
                // Assigning appends the list to the write buffer; it does not replace what is
                // already queued.
                m_downloadItems.ActiveWriteBuffer.Add(value);
            }
        }

        /// <summary>
        /// DriveProperties such as settings and modified status
        /// </summary>
        /// 
        private DriveProperties m_driveProperties;
        public DriveProperties DriveProperties
        { get { return m_driveProperties; } }


        /// <summary>
        /// Drive communication
        /// </summary>
        public DriveCommunication DriveCommunication
        {
            get { return m_driveCommunication; }
        }

        public int MonitoringCount
        {
            get { return m_monitoringCount; }
            set { m_monitoringCount = value; }
        }
        public int DataLoggerCount
        {
            get { return m_dataloggerCount; }
            set { m_dataloggerCount = value; }
        }

        /// <summary>
        /// Returns Datalogger object
        /// </summary>
        /// <returns></returns>
        public DLObjectInterface GetDataLoggerInstance()
        {
            // The datalogger is fetched lazily, as instance 1 from DriveCommunication, and then
            // kept. It stays null until a DriveCommunication exists.
            if (m_dataLogger == null && m_driveCommunication != null)
            {
                m_dataLogger = m_driveCommunication.GetDataLoggerInstance(1);
            }
            return m_dataLogger;
        }

        private SpecialDataTypeFormatManager m_SpecialDataTypeFormatManager;
        /// <summary>
        /// Created in the constructor from the conversion tables and replaceable through this
        /// property.
        /// </summary>
        public SpecialDataTypeFormatManager SDTFormatManager
        {
            get { return m_SpecialDataTypeFormatManager; }
            set { m_SpecialDataTypeFormatManager = value; }
        }

        /// <summary>
        /// Exposes the underlying CommunicationManager that CreateCommunication and
        /// CloseCommunication open and close.
        /// </summary>
        public CommunicationManager CommunicationManager
        {
            get { return m_communication; }
        }

        #endregion
    }
}
