/*
 * Builds and maintains the in-memory parameter tree of one drive, reads and writes its live
 * values, and keeps the helpers that talk to it. Every table lookup goes through
 * m_dataTableInterface, the current table source. SetMicroCommunication, InitModeoCommunication
 * and SetFileCommunication each replace that source, so the right one must be chosen before a
 * group, item or attribute is uploaded. UploadGroupFromDrive walks a menu table row by row to
 * create items, sub-groups and attributes. FindCorrectAttributeValue follows module/table/row
 * links until it reaches a constant, text or variable row. Tool-interface requests share one
 * handle kept alive by a 10 ms watchdog, and Close stops loading, stops the timer and saves the
 * used packages on a new thread.
 */
using System;
using System.Threading;
using System.Data;
using System.Collections.Generic;
using DeviceScan;
using CommUtils;
using CommInterfaces;
using FileHandler;
using EMI;
using HMI;
using DataLogger;

namespace DCTDomain
{
    #region DriveCommunication class
    /// <summary>
    /// Holds the per-drive state: the handler lists, the current table source, the tool-interface
    /// session and the abort flag. The static Debug and HMIDebug switches are shared by every
    /// instance, and Mondeo-model drives take a separate branch from the other models almost
    /// everywhere.
    /// </summary>
    [Serializable]
    public class DriveCommunication
    {
        #region constructors
        /// <summary>
        /// Prefix given to attribute names built from Mondeo menu-table columns.
        /// FindCorrectAttributeValue strips it before matching names, so "MenuVar" is handled like
        /// "Var".
        /// </summary>
        private const string m_attributeMenuText = "Menu";
        /// <summary>
        /// Static, so turning it on affects every drive. It gates the EMI error events, the
        /// open-tool success event, the close-tool failure event and the save-failure event in
        /// SaveUsedFiles.
        /// </summary>
        public static bool Debug { get; set; }
        /// <summary>
        /// Static switch, separate from Debug. It gates frame logging, HMI debug text, the
        /// StoreDebugInfo traces and DebugPrint.
        /// </summary>
        public static bool HMIDebug { get; set; }

        #region DriveCommunication class constructor
        /// <summary>
        /// Keeps the drive and the user ID and starts the tool-interface watchdog. Only when the
        /// manager already has a communication object does it hook that object's frame, debug and
        /// link-error events and build the message interface and an initial Mondeo table handler.
        /// Without that object, m_HMI, m_extMsgIntf and m_dataTableInterface stay null. The handler
        /// made here becomes the current source but is not stored in m_MondeoCom; only
        /// InitModeoCommunication sets that field, and SaveUsedFiles checks it.
        /// </summary>
        public DriveCommunication(Drive parentDrive, CommunicationManager Communication, int userID)
        {
            m_drive = parentDrive;
            m_userID = userID;

            // The tool-interface watchdog ticks every 10 ms from construction until Close. Each
            // tick adds 10 to m_TItimerCount.
            m_TItimerCallback = new TimerCallback(TITimerEvent);
            m_TItimer = new Timer(m_TItimerCallback);
            m_TItimer.Change(0, 10);

            if (Communication.CommunicationObject != null)
            {
                m_HMI = Communication.CommunicationObject;
                m_HMI.FrameReceivedEvent += new HMI.HMIMain.HMIFrameEventHandler(m_HMI_FrameReceivedEvent);
                m_HMI.FrameSentEvent += new HMI.HMIMain.HMIFrameEventHandler(m_HMI_FrameSentEvent);
                m_HMI.DebugInfoEvent += new HMI.HMIMain.HMIDebugInfoEventHandler(m_HMI_DebugInfoEvent);
                m_extMsgIntf = new ExternalMessageInterface2(Communication.CommunicationObject);
                m_extMsgIntf.ErrorReceivedEvent += new EMI.ExternalMessageInterface.EMIErrorEventHandler(EMIErrorHandler);
                int currentLangNumber = 0;
                // A missing or non-numeric language number leaves currentLangNumber at 0 instead
                // of throwing.
                int.TryParse(m_drive.CommunicationSettings.Info.MondeoVersionInfos.CurrentLanguageNumber, out currentLangNumber);
                m_dataTableInterface = new MondeoCommunicationHandler(m_extMsgIntf, userID, currentLangNumber);
                // Link errors are reported as minor faults through CommLinkObject_ErrorInfoEvent
                // and AddEvent, so they are dropped once loading is aborted.
                Communication.CommunicationObject.CommLinkObject.ErrorInfoEvent += new ErrorEventDelegate(CommLinkObject_ErrorInfoEvent);
            }
        }
        #endregion DriveCommunication class constructor
        #endregion constructors

        #region public fields
        /// <summary>
        /// UploadGroupFromDrive raises this for each group just before its table is fetched. It
        /// runs synchronously on the loading thread, so subscribers see the group before its new
        /// children exist.
        /// </summary>
        public delegate void GroupReadyEventDelegate(ItemGroup group);
        public event GroupReadyEventDelegate GroupReadyEvent;

        /// <summary>
        /// Status byte codes. Only UnknownError is assigned in this class, by SetItemValueToDrive
        /// when the value read back differs from the value written.
        /// </summary>
        public enum WriteValueStatus
        {
            OK = 0,
            ParameterLocked = 13,
            OutOfLimits = 75,
            UnknownError = 255
        }
        #endregion public fields

        #region private fields
        private CommUtils.IECTypeConverter m_typeConverter = new IECTypeConverter();
        private Drive m_drive;
        private ExternalMessageInterface2 m_extMsgIntf;
        private HMI.HMIMain m_HMI;
        /// <summary>
        /// The table source that every upload and lookup reads from. SetMicroCommunication,
        /// InitModeoCommunication and SetFileCommunication replace it, so whichever ran last
        /// decides where GetDataTable and GetDataTableRow are served from.
        /// </summary>
        private IDataTables m_dataTableInterface;

        /// <summary>
        /// Cache for GetModuleList; ClearCommunicationHandlers clears it.
        /// </summary>
        private ModuleList m_moduleList;
        /// <summary>
        /// One handler per table list or flash header address. SetMicroCommunication reuses these
        /// handlers and SaveUsedFiles saves their files. RemoveCommunicationHandler locks this list
        /// while it removes an entry.
        /// </summary>
        private List<MicroCommunicationHandler> m_MicroCommunicationHandlers = new List<MicroCommunicationHandler>();
        /// <summary>
        /// One handler per VCX package, matched by SetFileCommunication.
        /// </summary>
        private List<VCXCommunicationHandler> m_FileCommunicationHandlers = new List<VCXCommunicationHandler>();
        /// <summary>
        /// The micro handler that SetMicroCommunication chose last. GetVarValueFromMicro reads RAM
        /// through it.
        /// </summary>
        private MicroCommunicationHandler m_MicroCom;
        /// <summary>
        /// Set only by InitModeoCommunication. SaveUsedFiles uses its packages and file list when
        /// there are no micro handlers.
        /// </summary>
        private MondeoCommunicationHandler m_MondeoCom;

        private TimerCallback m_TItimerCallback;
        private Timer m_TItimer;
        /// <summary>
        /// Whether a tool-interface handle is believed open. The watchdog clears it after the
        /// timeout, and any failed tool request clears it too, so the next request reopens the
        /// interface.
        /// </summary>
        private bool m_TIOnline = false;
        /// <summary>
        /// Milliseconds since the last tool request, in steps of 10. OpenToolInterface resets it to
        /// 0.
        /// </summary>
        private int m_TItimerCount = 0;
        /// <summary>
        /// Handle returned by OpenTool. Every tool request passes it until the interface is
        /// reopened.
        /// </summary>
        private byte m_TIHandle = 0;
        private int m_TITimeout = 4900;

        private int m_userID;
        /// <summary>
        /// While true, the Mondeo branch of UploadGroupFromDrive defers variable reads.
        /// GetValueFromVarTable only records each variable's coordinates, and GetValuesFromVarTable
        /// then fetches all of a group's values in one GetVariables call.
        /// </summary>
        private bool m_loadAllVarsAtOnce = true;

        /// <summary>
        /// Set by Close or through AbortLoading. While it is set, item uploads and item-attribute
        /// uploads return early and AddEvent drops every event.
        /// </summary>
        private bool m_abortLoading = false;

        /// <summary>
        /// Static running count of the variables fetched by successful batch reads in
        /// GetValuesFromVarTable, shared by all instances.
        /// </summary>
        private static int m_varCounter = 0;
        #endregion private fields

        /// <summary>
        /// Stores the packages used in this session. When micro handlers exist, a handler that has
        /// a package saves it as-is, and the remaining handlers are gathered into one new VCG
        /// package built from the drive identification. Otherwise, once InitModeoCommunication has
        /// run, the Mondeo application and system packages are saved. If either of them is missing,
        /// a new VCG package holding all Mondeo files is built. Errors are swallowed and reported
        /// only with Debug on.
        /// </summary>
        public void SaveUsedFiles()
        {
            try
            {
                // The micro and Mondeo paths are exclusive: a drive with any micro handler never
                // reaches the Mondeo branch.
                if (m_MicroCommunicationHandlers.Count > 0)
                {
                    List<MicroCommunicationHandler> unUsedModules = new List<MicroCommunicationHandler>();
                    foreach (MicroCommunicationHandler mch in m_MicroCommunicationHandlers)
                    {
                        // A handler whose package was found by FindSupportingFile saves that
                        // package. Handlers without one are gathered for the new package built
                        // below.
                        if (mch.FileCommunication != null)
                        {
                            RendaNia.VCX_VCG.PackageManager.SavePackage(mch.FileCommunication);
                        }
                        else
                        {
                            unUsedModules.Add(mch);
                        }
                    }

                    // All gathered modules share one VCG package and one identification object.
                    // Each module type fills in its own identification fields below.
                    if (unUsedModules.Count > 0)
                    {
                        RendaNia.VCX_VCG.PackageWrapper result = new RendaNia.VCX_VCG.PackageWrapper();
                        FileHandler.VCGIdentification initInfo = new VCGIdentification();
                        initInfo.MCode = m_drive.CommunicationSettings.Info.MCode;
                        initInfo.DeviceType = m_drive.CommunicationSettings.Info.DeviceType;
                        result.VCGFile = new VCG(initInfo);

                        foreach (MicroCommunicationHandler mch in unUsedModules)
                        {
                            // Handlers that read no files add nothing.
                            if (mch.FileList.Count > 0)
                            {
                                // Each case needs every identification field of its module type.
                                // If any field is missing, continue skips the module entirely,
                                // because continue inside a switch continues the enclosing
                                // foreach. For example, an FB handler with FB3 empty adds neither
                                // a folder nor files.
                                switch (mch.Module)
                                {
                                    case MicroModuleType.APPL:
                                        if (m_drive.CommunicationSettings.Info.MicroVersionInfos.MicroAppId != null
                                            && m_drive.CommunicationSettings.Info.MicroVersionInfos.ApplicationID != string.Empty
                                            && m_drive.CommunicationSettings.Info.MicroVersionInfos.ApplicationRevision != string.Empty)
                                        {
                                            initInfo.MicroAppId = m_drive.CommunicationSettings.Info.MicroVersionInfos.MicroAppId;
                                            initInfo.ApplicationID = m_drive.CommunicationSettings.Info.MicroVersionInfos.ApplicationID;
                                            initInfo.ApplicationRevision = m_drive.CommunicationSettings.Info.MicroVersionInfos.ApplicationRevision;
                                        }
                                        else
                                            continue;
                                        break;

                                    case MicroModuleType.API:
                                        if (m_drive.CommunicationSettings.Info.MicroVersionInfos.APISWID == string.Empty
                                            || m_drive.CommunicationSettings.Info.MicroVersionInfos.APISWVersion == string.Empty)
                                            continue;

                                        initInfo.APISWID = m_drive.CommunicationSettings.Info.MicroVersionInfos.APISWID;
                                        initInfo.APISWVersion = m_drive.CommunicationSettings.Info.MicroVersionInfos.APISWVersion;
                                        break;

                                    case MicroModuleType.FB:
                                        if (m_drive.CommunicationSettings.Info.MicroVersionInfos.FB1 == string.Empty
                                            || m_drive.CommunicationSettings.Info.MicroVersionInfos.FB2 == string.Empty
                                            || m_drive.CommunicationSettings.Info.MicroVersionInfos.FB3 == string.Empty
                                            || m_drive.CommunicationSettings.Info.MicroVersionInfos.FB4 == string.Empty
                                            || m_drive.CommunicationSettings.Info.MicroVersionInfos.FB5 == string.Empty)
                                            continue;

                                        initInfo.FB1 = m_drive.CommunicationSettings.Info.MicroVersionInfos.FB1;
                                        initInfo.FB2 = m_drive.CommunicationSettings.Info.MicroVersionInfos.FB2;
                                        initInfo.FB3 = m_drive.CommunicationSettings.Info.MicroVersionInfos.FB3;
                                        initInfo.FB4 = m_drive.CommunicationSettings.Info.MicroVersionInfos.FB4;
                                        initInfo.FB5 = m_drive.CommunicationSettings.Info.MicroVersionInfos.FB5;
                                        break;
                                }
                                // The folder name is the handler's actual table list base address
                                // in decimal, and each file is keyed by its VBN ID inside that
                                // folder. A module whose type matches none of the three cases also
                                // reaches this point, with no identification fields added.
                                result.VCGFile.IdentificationInfo.ModuleFolderList.Add(new ModuleFolderPair(mch.Module, mch.ActualTableListBaseAddress.ToString()));
                                foreach (SessionFile session in mch.FileList.Values)
                                {
                                    // The cast requires every session file to be a VBNFile.
                                    // Otherwise the exception is caught below and the remaining
                                    // modules are not saved, though packages already saved by the
                                    // first loop stay saved.
                                    result.VCGFile.AddFile(
                                        mch.ActualTableListBaseAddress.ToString(),
                                        ((VBNFile)session.File).ID.ToString(),
                                        session.File);
                                }
                            }
                        }

                        // Nothing is written when every gathered module was skipped or empty.
                        if (result.VCGFile.FileCount > 0)
                        {
                            RendaNia.VCX_VCG.PackageManager.SavePackage(result);
                        }
                    }
                }
                else if (m_MondeoCom != null)
                {
                    // Each flag marks a Mondeo package that was not found, so a new package has to
                    // be built for that part.
                    bool saveApplicationFiles = false;
                    bool saveSystemSWFile = false;
                    if (m_MondeoCom.ApplicationFileCommunication != null)
                    {
                        RendaNia.VCX_VCG.PackageManager.SavePackage(m_MondeoCom.ApplicationFileCommunication);
                    }
                    else
                    {
                        saveApplicationFiles = true;
                    }

                    if (m_MondeoCom.SystemSWFileCommunication != null)
                    {
                        RendaNia.VCX_VCG.PackageManager.SavePackage(m_MondeoCom.SystemSWFileCommunication);
                    }
                    else
                    {
                        saveSystemSWFile = true;
                    }

                    if (saveApplicationFiles || saveSystemSWFile)
                    {
                        RendaNia.VCX_VCG.PackageWrapper result = new RendaNia.VCX_VCG.PackageWrapper();
                        FileHandler.VCGIdentification initInfo = new VCGIdentification();
                        initInfo.MCode = m_drive.CommunicationSettings.Info.MCode;
                        initInfo.DeviceType = m_drive.CommunicationSettings.Info.DeviceType;

                        // A null DefineVDB cancels the application part, and an empty package ID
                        // together with an empty version cancels the system part. When both parts
                        // are cancelled, nothing is saved even though files are added below.
                        if (saveApplicationFiles)
                        {
                            initInfo.DefineVDB = m_drive.CommunicationSettings.Info.MondeoVersionInfos.DefineVDB;
                            if (initInfo.DefineVDB == null)
                                saveApplicationFiles = false;
                        }
                        if (saveSystemSWFile)
                        {
                            initInfo.UUID = m_drive.CommunicationSettings.Info.MondeoVersionInfos.UUID;
                            initInfo.SWPackageID = m_drive.CommunicationSettings.Info.MondeoVersionInfos.SWPackageID;
                            initInfo.SWPackageVersion = m_drive.CommunicationSettings.Info.MondeoVersionInfos.SWPackageVersion;
                            if (initInfo.SWPackageID == string.Empty && initInfo.SWPackageVersion == string.Empty)
                                saveSystemSWFile = false;
                        }

                        result.VCGFile = new VCG(initInfo);

                        // Every Mondeo file is added, keyed by block number and file ID, whichever
                        // part is being saved.
                        foreach (UInt16 block in m_MondeoCom.FileList.Keys)
                        {
                            foreach (string ID in m_MondeoCom.FileList[block].Keys)
                            {
                                result.VCGFile.AddFile(block.ToString(), ID, m_MondeoCom.FileList[block][ID].File);
                            }
                        }

                        if (saveApplicationFiles || saveSystemSWFile)
                        {
                            if (result.VCGFile.FileCount > 0)
                            {
                                RendaNia.VCX_VCG.PackageManager.SavePackage(result);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Reported straight to the event storage instead of through AddEvent. Close sets
                // m_abortLoading before this runs, so AddEvent would drop the event.
                if (Debug)
                {
                    RendaNia.EventReporting.EventStorage.AddEvent(
                    new RendaNia.EventReporting.DCTEvent("Failed to save used VCX/VCG packages. " + exc.Message, RendaNia.EventReporting.DCTEvent.EventType.MINOR_FAULT));
                }
            }
        }

        /// <summary>
        /// Stops further loading, stops the watchdog and saves the packages without waiting. The
        /// abort flag is set first, so uploads running on other threads leave at their next check.
        /// The save thread is a default foreground thread, so the process stays alive until saving
        /// ends. After Close, AddEvent reports nothing.
        /// </summary>
        public void Close()
        {
            m_abortLoading = true;
            // Disposing the timer stops the ticks. m_TIOnline is left as it was, and no CloseTool
            // request is sent.
            m_TItimer.Dispose();

            Thread savePackageThread = new Thread(new ThreadStart(SaveUsedFiles));

            savePackageThread.Start();
        }

        /// <summary>
        /// Lets callers stop or resume uploads. Clearing the flag also lets AddEvent report events
        /// again.
        /// </summary>
        public bool AbortLoading
        {
            get
            {
                return m_abortLoading;
            }
            set
            {
                m_abortLoading = value;
            }
        }


        #region AddEvent

        /// <summary>
        /// Drops events while loading is aborted. This also silences every fault and trace event
        /// raised through this method after Close.
        /// </summary>
        private void AddEvent(RendaNia.EventReporting.DCTEvent newEvent)
        {
            if (!m_abortLoading)
                RendaNia.EventReporting.EventStorage.AddEvent(newEvent);
        }

        #endregion AddEvent

        /// <summary>
        /// Returns a new data-logger interface for the given number on each call. Each one shares
        /// this drive's message interface.
        /// </summary>
        public DLObjectInterface GetDataLoggerInstance(byte number)
        {
            return new DLObjectInterface(number, m_extMsgIntf);
        }

        #region private functions
        /// <summary>
        /// Runs on a thread-pool thread every 10 ms. It only clears the online flag and does not
        /// close the handle. The counter keeps rising until OpenToolInterface resets it.
        /// </summary>
        private void TITimerEvent(object state)
        {
            // After 4900 ms, which is 490 ticks, without a call to OpenToolInterface, the
            // interface is considered closed and the next request reopens it.
            // Added atomically, so a reset by a request at the same moment is not overwritten.
            if (Interlocked.Add(ref m_TItimerCount, 10) >= m_TITimeout)
                m_TIOnline = false;
        }
        /// <summary>
        /// Reads a file from the drive by its path and returns null when the read reports failure.
        /// A new FileActions is built on each call.
        /// </summary>
        private byte[] GetFile(string filePath)
        {
            FileActions fileHandler = new FileActions(m_extMsgIntf);
            byte[] file = null;

            if (fileHandler.GetFile(filePath, out file))
                return file;

            return null;
        }

        /// <summary>
        /// Compares two arrays byte by byte. Arrays of different lengths return false at once, two
        /// empty arrays are equal, and a null argument throws.
        /// </summary>
        bool CompareArrays(byte[] first, byte[] second)
        {
            if (first.Length != second.Length)
                return false;

            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                    return false;
            }

            return true;

        }

        /// <summary>
        /// A row is hidden when its Attributes column parses as an integer with bit 0 set, so "1"
        /// or "3" hides it and "2" does not. A missing column or a non-numeric value leaves the row
        /// visible.
        /// </summary>
        private bool VisibleToDCT(DataRow row)
        {
            foreach (DataColumn column in row.Table.Columns)
            {
                if (column.ColumnName.Equals("Attributes"))
                {
                    int value = 0;
                    if (int.TryParse(row[column].ToString(), out value) && (value & 1) != 0)
                        return false;
                }
            }
            return true;
        }

        #endregion private functions

        #region public functions
        #region UploadGroupFromDrive
        /// <summary>
        /// Starts a group load with a new session ID. Every recursive group, item and attribute
        /// read in this load shares that ID.
        /// </summary>
        public bool UploadGroupFromDrive(ref ItemGroup rootGroup, int moduleID, int tableID, ref bool downloadWholeTreeStructure, bool UseStoredInfo)
        {
            return UploadGroupFromDrive(ref rootGroup, moduleID, tableID, ref downloadWholeTreeStructure, UseStoredInfo, Guid.NewGuid());
        }
        /// <summary>
        /// Loads one menu table into rootGroup. When downloadWholeTreeStructure is true, it then
        /// loads each visible sub-group depth-first. Non-Mondeo drives read a letter-coded menu;
        /// Mondeo drives read menu columns paired with _MODULE and _TABLE columns. Items and
        /// attributes are attached as they load and sub-groups are appended after them, so a
        /// failure returns false with the group partly filled. Any exception is reported as a minor
        /// fault and returns false.
        /// </summary>
        private bool UploadGroupFromDrive(ref ItemGroup rootGroup, int moduleID, int tableID, ref bool downloadWholeTreeStructure, bool UseStoredInfo, Guid sessionID)
        {
            try
            {
                // Recursive calls receive the stored-info choice made here, including when it is
                // forced off below, so a whole subtree under 111/110 is read without stored info.
                bool usedStoredInfo = UseStoredInfo;

                //if group is 111 110 then the stored values should not be used.
                // if rootGroup has parent 111 110 root group then the stored value should not be used.
                if ((moduleID == 111 && tableID == 110)
                       || rootGroup.HasParentWithModuleTableNumber(111, 110))
                {
                    usedStoredInfo = false;
                }


                List<ItemGroup> tempSubGroupList = new List<ItemGroup>();

                if (m_drive.CommunicationSettings.Model != DriveModel.Mondeo)
                {
                    // Non-Mondeo drives choose a handler by the group's module: 4 is APPL, 70 is
                    // API, 45 is FB and any other module is UNDEFINED. SetMicroCommunication makes
                    // that handler the current table source, which must happen before GetDataTable
                    // below.
                    MicroModuleType moduleType = MicroModuleType.UNDEFINED;
                    switch (rootGroup.Module)
                    {
                        case 4:
                            moduleType = MicroModuleType.APPL;
                            break;
                        case 70:
                            moduleType = MicroModuleType.API;
                            break;
                        case 45:
                            moduleType = MicroModuleType.FB;
                            break;
                    }

                    SetMicroCommunication(rootGroup.FlashHeaderBaseAddress, rootGroup.TableListBaseAddress, rootGroup.TableListTableCount, moduleType);
                }

                StoreDebugInfo(string.Format("Loading group M{0} T{1} from drive. Using stored info = {2}", moduleID, tableID, usedStoredInfo));
                // Subscribers are called before the table is read, so the group has no new
                // children yet.
                if (GroupReadyEvent != null)
                    GroupReadyEvent(rootGroup);

                // The raw menu table is kept on the group.
                DataTable groupTable = m_dataTableInterface.GetDataTable(moduleID, tableID, usedStoredInfo, sessionID);
                rootGroup.DataTable = groupTable;

                string cellValue = string.Empty;
                string module = string.Empty;
                string table = string.Empty;
                ItemGroup childGroup = null;
                Item childItem = null;
                int counter = 0;
                Element element = null;

                if (m_drive.CommunicationSettings.Model != DriveModel.Mondeo)
                {
                    // Each non-Mondeo menu row has a Letter byte and a Var number. A row whose
                    // Letter does not parse as a byte is skipped silently. A Letter that parses
                    // but is not handled throws, and the whole load ends with false.
                    foreach (DataRow row in groupTable.Rows)
                    {
                        element = null;
                        byte letter = 0;

                        if (byte.TryParse(row["Letter"].ToString(), out letter))
                        {
                            // The byte is taken as a character code, so 80 becomes 'P' and 86
                            // becomes 'V'.
                            char letterChar = Convert.ToChar(letter);

                            ItemAttribute typeAttr = new ItemAttribute(m_drive, 0, 0, 0, "Letter");
                            typeAttr.Value = letterChar;

                            // Rows marked '-', 'P' and 'S' load an item from table 1, and 'V' rows
                            // load one from table 2. Each item is in the group's module at the row
                            // given by Var. A Var of 0 creates a concealed placeholder item
                            // instead of reading the drive.
                            switch (letterChar)
                            {
                                case '-':
                                    {
                                        if (Convert.ToInt32(row["Var"]) == 0)
                                        {
                                            element = AddHiddenItemToGroup(ref rootGroup, rootGroup.Module, 1, Convert.ToInt32(row["Var"]));
                                        }
                                        else
                                        {
                                            element = UploadItemFromDrive(ref rootGroup, rootGroup.Module, 1, Convert.ToInt32(row["Var"]), usedStoredInfo, sessionID);
                                        }
                                    }
                                    break;
                                case 'P':
                                    {
                                        if (Convert.ToInt32(row["Var"]) == 0)
                                        {
                                            element = AddHiddenItemToGroup(ref rootGroup, rootGroup.Module, 1, Convert.ToInt32(row["Var"]));
                                        }
                                        else
                                        {
                                            element = UploadItemFromDrive(ref rootGroup, rootGroup.Module, 1, Convert.ToInt32(row["Var"]), usedStoredInfo, sessionID);
                                        }
                                    }
                                    break;
                                case 'S':
                                    {
                                        if (Convert.ToInt32(row["Var"]) == 0)
                                        {
                                            element = AddHiddenItemToGroup(ref rootGroup, rootGroup.Module, 1, Convert.ToInt32(row["Var"]));
                                        }
                                        else
                                        {
                                            element = UploadItemFromDrive(ref rootGroup, rootGroup.Module, 1, Convert.ToInt32(row["Var"]), usedStoredInfo, sessionID);
                                        }
                                    }
                                    break;
                                case 'V':
                                    {
                                        if (Convert.ToInt32(row["Var"]) == 0)
                                        {
                                            element = AddHiddenItemToGroup(ref rootGroup, rootGroup.Module, 2, Convert.ToInt32(row["Var"]));
                                        }
                                        else
                                        {
                                            element = UploadItemFromDrive(ref rootGroup, rootGroup.Module, 2, Convert.ToInt32(row["Var"]), usedStoredInfo, sessionID);
                                        }
                                    }
                                    break;
                                case 'M':
                                    {
                                        // An 'M' row makes a sub-group in the same module whose
                                        // table number is Var. It is marked unloaded and is added
                                        // to the tree only after the loop.
                                        childGroup = new ItemGroup(m_drive, rootGroup.Module, Convert.ToInt32(row["Var"]), 0);
                                        if (row.Table.Columns.Contains("OptVar"))
                                        {
                                            if (Convert.ToInt32(row["OptVar"]) != 0)
                                            {
                                                // A non-zero OptVar links to module 0, table 80. The
                                                // stored-info flag is the one forced off for 111/110.
                                                UploadAttributeFromDrive(childGroup, 0, 80, Convert.ToInt32(row["OptVar"]), "OptVar", usedStoredInfo, sessionID);
                                            }
                                        }
                                        tempSubGroupList.Add(childGroup);
                                        childGroup.GroupLoadedFromDrive = false;
                                        element = childGroup;
                                    }
                                    break;
                                default:
                                    {
                                        // discard the item if unknown Letter value
                                        throw new Exception("Unknown Letter " + Convert.ToChar(Convert.ToByte(row["Letter"])) + " in Menu table.");
                                    }
                            }

                            // The text index is copied as a plain attribute value and is not
                            // resolved here.
                            if (row.Table.Columns.Contains("TextIndex"))
                            {
                                ItemAttribute textAttr = new ItemAttribute(m_drive, 0, 0, 0, "TextIndex");
                                textAttr.Value = row["TextIndex"].ToString();

                                if (element != null)
                                    element.AddElement(textAttr);
                            }

                            // The letter attribute is added last. A null element means an item
                            // upload failed or was aborted, and the group load stops with false.
                            if (element != null)
                                element.AddElement(typeAttr);
                            else
                            {
                                //failed to upload the menu table element
                                return false;
                            }

                        }
                    }

                    // add groups to the end of the root group children.
                    foreach (ItemGroup group in tempSubGroupList)
                        rootGroup.AddElement(group);
                    // The flag is set before the children are visited. The recursion below checks
                    // only child.Visible and downloadWholeTreeStructure, not this flag.
                    rootGroup.GroupLoadedFromDrive = true;

                    foreach (Element child in rootGroup.Children)
                    {
                        // Depth-first walk: each visible sub-group loads fully before the next one
                        // starts, and the first failure stops the walk with false.
                        // downloadWholeTreeStructure is passed by reference but is not changed
                        // here.
                        if (downloadWholeTreeStructure && child is ItemGroup && child.Visible)
                        {
                            childGroup = (ItemGroup)child;
                            if (!UploadGroupFromDrive(ref childGroup, childGroup.Module, childGroup.Table, ref downloadWholeTreeStructure, usedStoredInfo, sessionID))
                            {
                                return false; // failed
                            }
                        }
                    }

                    // Hidden sub-groups are never fetched. Marking them loaded records that
                    // nothing is left to load for them.
                    foreach (Element child in rootGroup.Children)
                    {
                        if ((child is ItemGroup) && (!child.Visible))
                        {
                            ((ItemGroup)child).GroupLoadedFromDrive = true;
                        }
                    }
                }
                else
                {
                    // Each Mondeo menu row is read column by column. A value column X may come
                    // with X_MODULE and X_TABLE columns, which are read together with it. The
                    // companion columns themselves and a column named "0" are skipped. childGroup
                    // and childItem are reset for each row, so attributes attach only to the
                    // element created by the same row's Var column.
                    foreach (DataRow row in groupTable.Rows)
                    {
                        childGroup = null;
                        childItem = null;

                        // go through all the menu cells in the row
                        foreach (DataColumn dataColumn in groupTable.Columns)
                        {
                            if (!dataColumn.ColumnName.ToString().Contains("_MODULE") && !dataColumn.ColumnName.ToString().Contains("_TABLE"))
                            {
                                cellValue = row[dataColumn].ToString();

                                if (dataColumn.ColumnName.ToString() != "0")
                                {
                                    // if the column has _MODULE or TABLE columns, store the into module and table variables
                                    if (groupTable.Columns.Contains(dataColumn.ColumnName.ToString() + "_MODULE"))
                                    {
                                        module = row[dataColumn.ColumnName.ToString() + "_MODULE"].ToString();
                                    }
                                    if (groupTable.Columns.Contains(dataColumn.ColumnName.ToString() + "_TABLE"))
                                    {
                                        table = row[dataColumn.ColumnName.ToString() + "_TABLE"].ToString();
                                    }

                                    // if the value in _MODULE column is 0, then the value is located in the same module where our menu cell was found...
                                    // so we'll set the module variable to the module number of our menu cell.
                                    if (module == "0")
                                    {
                                        module = moduleID.ToString();
                                    }

                                    // The Var column decides what the row creates, so it must come
                                    // before the attribute columns in the table. A column read
                                    // before Var finds both childGroup and childItem null and is
                                    // dropped.
                                    if (dataColumn.ColumnName.ToString() == "Var") // we've found our data in var table...
                                    {
                                        // make a group item if column actual var value is 0
                                        if (cellValue == "0")
                                        {
                                            // Var_MODULE and Var_TABLE give the sub-group's
                                            // coordinates. Empty text in either makes
                                            // Convert.ToInt32 throw, and the catch below ends the
                                            // load with false.
                                            childGroup = new ItemGroup(m_drive, Convert.ToInt32(module), Convert.ToInt32(table), 0);

                                            if (childGroup != null) // store child groups in tmp group list, because we can't add elements to root while foreach processing...
                                                tempSubGroupList.Add(childGroup);

                                            // don't upload if var value is 0, not downloadable, 
                                            // or protection for this user is on for this table
                                            if (WelvoviaDefinitions.IsDownloadableTable(Convert.ToInt32(table), Convert.ToInt32(module)) == false
                                                || VisibleToDCT(row) == false
                                                || table == "0")
                                                childGroup.GroupLoadedFromDrive = true;
                                            else
                                                childGroup.GroupLoadedFromDrive = false;
                                        }
                                        else
                                        {
                                            // upload item
                                            childItem = UploadItemFromDrive(ref rootGroup, Convert.ToInt32(module), Convert.ToInt32(table), Convert.ToInt32(cellValue), usedStoredInfo, sessionID);
                                            // UploadItemFromDrive has already added the item to
                                            // rootGroup. A null result stops the load with false,
                                            // and any items added earlier stay in the tree.
                                            if (childItem == null)
                                            {
                                                // Failed to upload item.
                                                return false;
                                            }
                                        }
                                    }
                                    else // dataColumn != "Var"
                                    {
                                        // skip the element if module, row, or table is 0
                                        if (module != string.Empty && table != string.Empty)
                                        {
                                            // module is -1 or 65535, row & table are converted into 32 bit type.
                                            if (module == "-1" || module == "65535")
                                            {
                                                // Both parts must fit in Int16, or Convert.ToInt16
                                                // throws. Only the value's low 16 bits are kept:
                                                // table 2 with value 5 gives 131072 + 5 = 131077,
                                                // and table 2 with value -1 gives 131072 + 65535 =
                                                // 196607.
                                                Int16 rowT = Convert.ToInt16(table);
                                                Int16 rowV = Convert.ToInt16(cellValue);

                                                Int32 merged = rowT << 16;
                                                merged += rowV & 0xffff;

                                                cellValue = Convert.ToString(merged);

                                                // Group attributes keep the plain column name on
                                                // this path, while item attributes get the Menu
                                                // prefix.
                                                if (childGroup != null)
                                                {
                                                    ItemAttribute attr = new ItemAttribute(m_drive, moduleID, tableID, counter, dataColumn.ColumnName.ToString());
                                                    attr.Value = cellValue;
                                                    childGroup.AddElement(attr);
                                                }
                                                else if (childItem != null)
                                                {
                                                    ItemAttribute attr = new ItemAttribute(m_drive, moduleID, tableID, counter, m_attributeMenuText + dataColumn.ColumnName.ToString());
                                                    attr.Value = cellValue;
                                                    childItem.AddElement(attr);
                                                }
                                            }
                                            // the attribute has module, table and row values set.
                                            else if (table != "0" && cellValue != "0")
                                            {
                                                // A non-zero table and value are followed through
                                                // FindCorrectAttributeValue. When either is "0", the
                                                // column adds nothing.
                                                if (childGroup != null)
                                                    UploadAttributeFromDrive(childGroup, Convert.ToInt32(module), Convert.ToInt32(table), Convert.ToInt32(cellValue), dataColumn.ColumnName.ToString(), usedStoredInfo, sessionID);
                                                else if (childItem != null)
                                                    UploadAttributeFromDrive(childItem, Convert.ToInt32(module), Convert.ToInt32(table), Convert.ToInt32(cellValue), m_attributeMenuText + dataColumn.ColumnName.ToString(), usedStoredInfo, sessionID);
                                            }
                                        }
                                        else if (childGroup != null)
                                        {
                                            // Columns without both companions are stored as
                                            // literal values, with the Menu prefix for groups and
                                            // items alike.
                                            ItemAttribute attr = new ItemAttribute(m_drive, moduleID, tableID, counter, m_attributeMenuText + dataColumn.ColumnName.ToString());
                                            attr.Value = cellValue;
                                            childGroup.AddElement(attr);
                                        }
                                        else if (childItem != null)
                                        {
                                            ItemAttribute attr = new ItemAttribute(m_drive, moduleID, tableID, counter, m_attributeMenuText + dataColumn.ColumnName.ToString());
                                            attr.Value = cellValue;
                                            childItem.AddElement(attr);
                                        }
                                    }

                                    // clear all variables before they're reused in the next loop
                                    // clear col, mod and table for re-use
                                    cellValue = string.Empty;
                                    // Without this reset, a later column with no companions would
                                    // inherit this column's module and table.
                                    table = string.Empty;
                                    module = string.Empty;
                                }
                            }
                        }


                        // counter numbers every row, including rows that add nothing. It becomes
                        // the row number of the attributes created from literal cells.
                        counter++; // set item's (or group's) row value.

                    }// done one row ....


                    // Batch read of the root's current children plus the attributes of each
                    // non-attribute child. Sub-groups created in this call are not in the tree
                    // yet, because they are appended only afterwards, so their attributes are not
                    // part of the batch. Children already present from earlier loads are included
                    // as well.
                    if (m_loadAllVarsAtOnce)
                    {
                        List<Element> elementsToRead = new List<Element>();
                        elementsToRead.AddRange(rootGroup.Children);

                        // Load variable values at once.
                        // Add the attributes of the child items
                        foreach (Element child in rootGroup.Children.FindAll(delegate(Element e) { return !(e is ItemAttribute); }))
                        {
                            elementsToRead.AddRange(child.Children.FindAll(delegate(Element e) { return (e is ItemAttribute); }));
                        }
                        // Send one message to get variable values.
                        GetValuesFromVarTable(elementsToRead);
                    }

                    // add groups to the end of the root group children.
                    foreach (ItemGroup group in tempSubGroupList)
                        rootGroup.AddElement(group);
                    rootGroup.GroupLoadedFromDrive = true;

                    foreach (Element child in rootGroup.Children)
                    {
                        if (downloadWholeTreeStructure && child is ItemGroup && child.Visible)
                        {
                            childGroup = (ItemGroup)child;
                            if (!UploadGroupFromDrive(ref childGroup, childGroup.Module, childGroup.Table, ref downloadWholeTreeStructure, usedStoredInfo, sessionID))
                            {
                                return false; // failed
                            }
                        }
                    }

                    foreach (Element child in rootGroup.Children)
                    {
                        if ((child is ItemGroup) && (!child.Visible))
                        {
                            ((ItemGroup)child).GroupLoadedFromDrive = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // The event carries the failing module and table. After an abort, AddEvent drops
                // it.
                AddEvent(new RendaNia.EventReporting.DCTEvent(
                    RendaNia.EventDefinitionManager.GetDefinitionText("COMM15") + " (M=" + moduleID + ", T=" + tableID + ")" +
                    RendaNia.EventDefinitionManager.FormatException(exc.Message),
                m_drive.DriveName,
                RendaNia.EventReporting.DCTEvent.EventType.MINOR_FAULT));
                return false;
            }

            return true;
        }
        #endregion UploadGroupFromDrive
        /// <summary>
        /// Builds the value-to-text pair table for a module and table once per drive and stores it
        /// in ConvPairTableStorage; a table already stored returns at once. Errors are reported as
        /// minor faults and nothing is stored, so a later call tries again.
        /// </summary>
        private void UploadConvPairTableFromDrive(int moduleID, int tableID, bool UseStoredInfo, Guid sessionID)
        {
            try
            {
                ConvPairTable cpt = new ConvPairTable(moduleID, tableID);
                // GetConvPairTable returns true when the table is already cached, and the new cpt
                // is then discarded.
                if (m_drive.ConvPairTableStorage.GetConvPairTable(moduleID, tableID, ref cpt))
                    return;

                DataTable convPairValueTable = null;

                convPairValueTable = m_dataTableInterface.GetDataTable(moduleID, tableID, UseStoredInfo, sessionID);

                if (m_drive.CommunicationSettings.Model != DriveModel.Mondeo)
                {
                    // Non-Mondeo tables hold the text directly in their Value and Text columns and
                    // have no visible-lock value.
                    foreach (DataRow row in convPairValueTable.Rows)
                    {
                        cpt.AddPair(
                            Convert.ToInt32(row["Value"]),
                            Convert.ToString(row["Text"]),
                            string.Empty);
                    }
                    m_drive.ConvPairTableStorage.AddConvPairTable(cpt);
                }
                else
                {
                    // Mondeo tables hold only a reference to each text, so the text is fetched
                    // into an added TextValue column.
                    convPairValueTable.Columns.Add("TextValue");
                    // get all corresponding strings
                    foreach (DataRow row in convPairValueTable.Rows)
                    {
                        string textValue = string.Empty;
                        // Rows that link to module 0, table 0 are skipped and keep a null
                        // TextValue. Convert.ToString turns that null into an empty text when the
                        // pair is built.
                        if (row["Text_MODULE"].ToString() == "0" && row["Text_TABLE"].ToString() == "0")
                        {
                            continue;
                        }

                        if (row["Text_MODULE"].ToString() == "0")
                            row["Text_MODULE"] = moduleID.ToString();

                        // Reads the Text cell of the referenced row as a string. On failure,
                        // TextValue stays null and the pair gets an empty text.
                        if (m_extMsgIntf.GetCellAsString(m_userID, Convert.ToInt32(row["Text_MODULE"]), Convert.ToInt32(row["Text_TABLE"]), Convert.ToInt32(row["Text"]), "Text", ref textValue))
                        {
                            row["TextValue"] = textValue;
                        }
                    }

                    // VisibleLockValue is either the VisibleLock number itself, when its table is
                    // "0", or the live value of the linked variable. Without a VisibleLock column,
                    // every row is skipped and all pairs get an empty lock value.
                    convPairValueTable.Columns.Add("VisibleLockValue");
                    // get all corresponding strings
                    foreach (DataRow row in convPairValueTable.Rows)
                    {

                        //if Visiblelock column is not found, skip this row.
                        if (!row.Table.Columns.Contains("VisibleLock"))
                            continue;

                        string visibleLockValue = string.Empty;
                        if (row["VisibleLock_MODULE"].ToString() == "0")
                            row["VisibleLock_MODULE"] = moduleID.ToString();

                        if (row["VisibleLock_TABLE"].ToString() == "0")
                        {
                            row["VisibleLockValue"] = row["VisibleLock"];
                            continue;
                        }

                        // Only tables 80 and 79 are read. GetValueFromVarTableAsString returns
                        // false for any other table, and the lock value then stays empty.
                        if (GetValueFromVarTableAsString(ref visibleLockValue, Convert.ToInt32(row["VisibleLock_MODULE"]), Convert.ToInt32(row["VisibleLock_TABLE"]), Convert.ToInt32(row["VisibleLock"]), UseStoredInfo, sessionID))
                        {
                            row["VisibleLockValue"] = visibleLockValue;
                        }
                    }

                    // create the conv pair table
                    foreach (DataRow row in convPairValueTable.Rows)
                    {
                        cpt.AddPair(
                            Convert.ToInt32(row["Value"]),
                            Convert.ToString(row["TextValue"]),
                            Convert.ToString(row["VisibleLockValue"]));
                    }
                    m_drive.ConvPairTableStorage.AddConvPairTable(cpt);

                }
            }
            catch (Exception exc)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(
                    RendaNia.EventDefinitionManager.GetDefinitionText("COMM16") + " (M=" + moduleID + ", T=" + tableID + ")"
                    + RendaNia.EventDefinitionManager.FormatException(exc.Message),
                    m_drive.DriveName,
                RendaNia.EventReporting.DCTEvent.EventType.MINOR_FAULT));
            }
        }
        /// <summary>
        /// Resolves the Format attribute at the given row and registers the text of its last child
        /// named Text with SDTFormatManager, or an empty string when there is none. Resolving a
        /// Format can load further pair tables and format strings, so this can recurse through
        /// FindCorrectAttributeValue.
        /// </summary>
        private void UploadSpecialFormatStringFromDrive(int moduleID, int tableID, int rowID, bool UseStoredInfo, Guid sessionID)
        {
            try
            {
                string formatString = "";
                ItemAttribute attribute = new ItemAttribute(m_drive, moduleID, tableID, rowID, "Format");
                if (FindCorrectAttributeValue(ref attribute, moduleID, tableID, rowID, attribute.Name, 0, UseStoredInfo, sessionID))
                {
                    foreach (Element child in attribute.Children)
                    {
                        // Every child is cast to AttributeValue. A child of another element type
                        // throws, and the exception is reported as a minor fault.
                        if (((AttributeValue)child).Name.Equals("Text"))
                        {
                            formatString = (string)((AttributeValue)child).Value;
                        }
                    }
                }

                m_drive.SDTFormatManager.AddFormatterString(moduleID, tableID, rowID, formatString);
            }
            catch (Exception exc)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(
                    RendaNia.EventDefinitionManager.GetDefinitionText("COMM17") + " (M=" + moduleID + ", T=" + tableID + ", R=" + rowID + ")" +
                    RendaNia.EventDefinitionManager.FormatException(exc.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.MINOR_FAULT));
            }
        }

        /// <summary>
        /// Works like the format-string loader, but resolves a Text attribute and registers the
        /// result with AddFormatterText.
        /// </summary>
        private void UploadSpecialFormatTextFromDrive(int moduleID, int tableID, int rowID, bool UseStoredInfo, Guid sessionID)
        {
            try
            {
                string text = "";
                ItemAttribute attribute = new ItemAttribute(m_drive, moduleID, tableID, rowID, "Text");
                if (FindCorrectAttributeValue(ref attribute, moduleID, tableID, rowID, attribute.Name, 0, UseStoredInfo, sessionID))
                {
                    foreach (Element child in attribute.Children)
                    {
                        if (((AttributeValue)child).Name.Equals("Text"))
                        {
                            text = (string)((AttributeValue)child).Value;
                        }
                    }
                }

                m_drive.SDTFormatManager.AddFormatterText(moduleID, tableID, rowID, text);
            }
            catch (Exception exc)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(
                    RendaNia.EventDefinitionManager.GetDefinitionText("COMM18") + " (M=" + moduleID + ", T=" + tableID + ", R=" + rowID + ")" +
                     RendaNia.EventDefinitionManager.FormatException(exc.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.MINOR_FAULT));
            }
        }

        /// <summary>
        /// Creates an item for one table row, adds one attribute per column, appends the item to
        /// rootGroup and returns it. It returns null when loading is aborted before or between
        /// columns, or when any exception occurs; the item is then not added. Non-Mondeo rows link
        /// a column through a companion XTable column, and Mondeo rows through X_MODULE and X_TABLE
        /// columns.
        /// </summary>
        private Item UploadItemFromDrive(ref ItemGroup rootGroup, int moduleID, int tableID, int rowID, bool UseStoredInfo, Guid sessionID)
        {
            try
            {
                if (m_abortLoading)
                    return null;

                string colUnit = string.Empty;
                string tableUnit = string.Empty;
                string moduleUnit = string.Empty;
                string valueUnit = string.Empty;

                DataRow item = m_dataTableInterface.GetDataTableRow(moduleID, tableID, rowID, UseStoredInfo, sessionID);

                Item newItem = new Item(m_drive, moduleID, tableID, rowID);
                // parse through the columns and upload LUT values and attributes...
                if (m_drive.CommunicationSettings.Model != DriveModel.Mondeo)
                {
                    foreach (DataColumn dataRowColumn in item.Table.Columns)
                    {
                        if (m_abortLoading)
                            return null;

                        // if the column has table columns, load LUT and skip rest of the columns.
                        // except use VarTable when var value is 0
                        if (item.Table.Columns.Contains(dataRowColumn.ColumnName + "Table"))
                        {
                            // A companion value of 255 sends the column on to the plain attribute
                            // code below. Any other value resolves the column from module 0, the
                            // companion's table and this column's value; for example, column Unit
                            // with UnitTable 80 and value 12 reads M0 T80 R12. The XTable column
                            // itself is later stored as a plain attribute.
                            if (Convert.ToInt16(item[dataRowColumn.ColumnName + "Table"]) == 255)
                            {
                                // continue to attribute handling
                            }
                            else
                            {
                                UploadAttributeFromDrive(newItem, 0, Convert.ToInt32(item[dataRowColumn.ColumnName + "Table"]), Convert.ToInt32(item[dataRowColumn]), dataRowColumn.ColumnName.ToString(), UseStoredInfo, sessionID);
                                continue;
                            }
                        }
                        else
                        {
                            // A UnitCPVar of 0 adds nothing; any other value is resolved from M0
                            // T80 at that row. A value outside the Int16 range makes
                            // Convert.ToInt16 throw, and the item upload fails.
                            if (dataRowColumn.ColumnName.ToString() == "UnitCPVar")
                            {
                                if (Convert.ToInt16(item["UnitCPVar"]) == 0)
                                {
                                    continue;
                                }

                                UploadAttributeFromDrive(newItem, 0, 80, Convert.ToInt32(item["UnitCPVar"]), dataRowColumn.ColumnName.ToString(), UseStoredInfo, sessionID);
                                continue;
                            }
                        }

                        // jump here from if..
                        ItemAttribute columnAttr = new ItemAttribute(m_drive, moduleID, tableID, rowID, dataRowColumn.ColumnName.ToString());

                        // Let's add some VLUT/ConvPair to db if we have found UnitX attribute in table...
                        if (dataRowColumn.ColumnName.ToString() == "UnitText" || dataRowColumn.ColumnName.ToString() == "UnitTextIndex")
                        {
                            if (item.Table.Columns.Contains("UnitCPVar"))
                            {
                                if (Convert.ToInt16(item["UnitCPVar"]) != 0)
                                {
                                    UploadConvPairTableFromDrive(moduleID, Convert.ToInt16(item["UnitTextIndex"]), UseStoredInfo, sessionID);
                                }
                            }
                            AttributeValue textAttr = new AttributeValue(m_drive, moduleID, tableID, rowID, "Text", item[dataRowColumn].ToString());
                            columnAttr.AddElement(textAttr);
                        }
                        else
                        {
                            columnAttr.Value = item[dataRowColumn].ToString();
                        }

                        newItem.AddElement(columnAttr);
                    }
                    rootGroup.AddElement(newItem);
                    return newItem;
                }
                else
                {
                    foreach (DataColumn dataRowColumn in item.Table.Columns)
                    {
                        if (m_abortLoading)
                            return null;

                        // colUnit holds the previous column's name. It decides below whether the
                        // stored module and table belong to this column.
                        if (item.Table.Columns.IndexOf(dataRowColumn) != 0) //0 means that there is no preceding column
                            colUnit = item.Table.Columns[item.Table.Columns.IndexOf(dataRowColumn) - 1].ColumnName;

                        if (dataRowColumn.ColumnName.ToString().Contains("_MODULE"))// if the column has _MODULE columns, set as module
                        {
                            moduleUnit = item[dataRowColumn].ToString(); //setting moduleUnit to module value from _MODULE column
                            continue;
                        }
                        else if (dataRowColumn.ColumnName.ToString().Contains("_TABLE"))// if the column has _TABLE columns, set as table
                        {
                            tableUnit = item[dataRowColumn].ToString(); //setting tableUnit to table value from _TABLE column

                            // if it's LUT table, we must forcibly create an attribute that links to the LUT table.
                            if (dataRowColumn.ColumnName.ToString().Contains("ConvPairTable")
                                || dataRowColumn.ColumnName.ToString().Contains("UnitConvPair")
                                || dataRowColumn.ColumnName.ToString().Contains("ActStateConvPair"))
                            {
                                if (tableUnit != "0")
                                {
                                    if (moduleUnit == "0")
                                        moduleUnit = moduleID.ToString();

                                    ItemAttribute convPairAttr = new ItemAttribute(m_drive, Convert.ToInt32(moduleUnit), Convert.ToInt32(tableUnit), 0, dataRowColumn.ColumnName.ToString().Substring(0, dataRowColumn.ColumnName.ToString().Length - 6));
                                    convPairAttr.Value = 0; //force LUT to zero, get's updated when communication start
                                    newItem.AddElement(convPairAttr);
                                    UploadConvPairTableFromDrive(Convert.ToInt32(moduleUnit), Convert.ToInt32(tableUnit), UseStoredInfo, sessionID);
                                }

                                valueUnit = tableUnit = moduleUnit = "";
                            }
                            continue;
                        }
                        else
                        {
                            valueUnit = item[dataRowColumn].ToString(); //setting valueUnit to value value from dataRowColumn
                        }

                        // The module and table are kept only when the previous column's name
                        // contains this column's name, as when Min_TABLE directly precedes Min.
                        // Companions placed after the value column, or separated from it, are
                        // discarded. The test is a substring match, so OptVar_TABLE directly
                        // before Var would also be kept.
                        if (!colUnit.Contains(dataRowColumn.ColumnName))
                            tableUnit = moduleUnit = string.Empty;

                        if (dataRowColumn.ColumnName.ToString() != "0")
                        {
                            if (moduleUnit == "0")
                            {
                                moduleUnit = moduleID.ToString();
                            }

                            // skip the element if module, row, or table is 0
                            if (moduleUnit != string.Empty && tableUnit != string.Empty)
                            {
                                // module is -1 or 65535, row & table are converted into 32 bit type.
                                if (moduleUnit == "-1" || moduleUnit == "65535")
                                {
                                    ItemAttribute columnAttr = new ItemAttribute(m_drive, moduleID, tableID, rowID, dataRowColumn.ColumnName.ToString());

                                    try
                                    {
                                        int rowT = Convert.ToInt32(tableUnit);
                                        int rowV = Convert.ToInt32(valueUnit);


                                        // Builds the same 32-bit form as the menu table. With
                                        // tableUnit 3 and valueUnit 10 the result is 196608 + 10 =
                                        // 196618. Only the low 16 bits of the value survive the
                                        // mask.
                                        Int32 merged = rowT << 16;
                                        merged += rowV & 0xffff;

                                        valueUnit = Convert.ToString(merged);

                                        columnAttr.Value = valueUnit;
                                    }
                                    catch (Exception exc)
                                    {
                                        // A conversion failure is reported, and the attribute is
                                        // still added with the value "Error".
                                        AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM19") + dataRowColumn.ColumnName.ToString() + RendaNia.EventDefinitionManager.FormatException(exc.Message),
                                        m_drive.DriveName,
                                        RendaNia.EventReporting.DCTEvent.EventType.MINOR_FAULT));
                                        columnAttr.Value = "Error";
                                    }

                                    // Only a merged value of 255 or less parses as a byte, which
                                    // requires the table part to be 0. So table 0 with value 3
                                    // gives "3" and loads special format 3, while numbers of 10 or
                                    // more load nothing.
                                    if (columnAttr.Name == "Format")
                                    {
                                        byte specialFormatNumber;
                                        if (byte.TryParse(columnAttr.Value.ToString(), out specialFormatNumber))
                                        {
                                            if (specialFormatNumber < 10)
                                            {
                                                LoadSpecialFormatHandler(specialFormatNumber);
                                            }
                                        }
                                    }

                                    newItem.AddElement(columnAttr);

                                }
                                else if (tableUnit != "0" && valueUnit != "")
                                {
                                    // A linked column is resolved through
                                    // FindCorrectAttributeValue with its module, table and row. A
                                    // table of "0" or an empty value adds nothing.
                                    UploadAttributeFromDrive(newItem, Convert.ToInt32(moduleUnit), Convert.ToInt32(tableUnit), Convert.ToInt32(valueUnit), dataRowColumn.ColumnName.ToString(), UseStoredInfo, sessionID);
                                }
                            }
                            else
                            {
                                // A column with no kept companions stores its own cell text as the
                                // value.
                                ItemAttribute columnAttr = new ItemAttribute(m_drive, moduleID, tableID, rowID, dataRowColumn.ColumnName.ToString());
                                columnAttr.Value = valueUnit;
                                if (columnAttr.Name == "Format")
                                {
                                    byte specialFormatNumber;
                                    if (byte.TryParse(columnAttr.Value.ToString(), out specialFormatNumber))
                                    {
                                        if (specialFormatNumber < 10)
                                        {
                                            LoadSpecialFormatHandler(specialFormatNumber);
                                        }
                                    }
                                }
                                newItem.AddElement(columnAttr);
                            }

                            valueUnit = tableUnit = moduleUnit = string.Empty;
                        }
                    }
                    rootGroup.AddElement(newItem);
                    return newItem;
                }
            }
            catch (Exception exc)
            {
                // Reported as a minor fault with the row's coordinates. The null result tells
                // UploadGroupFromDrive to stop.
                AddEvent(new RendaNia.EventReporting.DCTEvent(
                    RendaNia.EventDefinitionManager.GetDefinitionText("COMM20") + " (M=" + moduleID + ", T=" + tableID + ", R=" + rowID + ")" +
                    RendaNia.EventDefinitionManager.FormatException(exc.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.MINOR_FAULT));
                return null;
            }
        }

        /// <summary>
        /// Resolves a linked attribute and adds it to parent under the given name. An abort stops
        /// item attributes but not group attributes. A failed resolution is reported as a major
        /// fault and nothing is added, so the caller carries on without the attribute. A Format
        /// value below 10 also loads its special format handler.
        /// </summary>
        private void UploadAttributeFromDrive(Element parent, int moduleID, int tableID, int rowID, string name, bool UseStoredInfo, Guid sessionID)
        {
            if (m_abortLoading && !(parent is ItemGroup))
                return;

            string type = string.Empty;
            if (parent is ItemGroup)
                type = "group";
            else if (parent is Item)
                type = "item ID" + ((Item)parent).ItemID;
            else
                type = "element";

            // The trace text appears only with HMIDebug on.
            StoreDebugInfo("Loading attribute to " + type
                + ", M" + parent.Module
                + ", T" + parent.Table
                + ", R" + parent.Row
                + ", from M" + moduleID.ToString()
                + ", T" + tableID.ToString()
                + ", R" + rowID.ToString()
                + ", name " + name + ".");

            try
            {
                ItemAttribute attribute = new ItemAttribute(m_drive, moduleID, tableID, rowID, name);

                if (!FindCorrectAttributeValue(ref attribute, moduleID, tableID, rowID, name, 0, UseStoredInfo, sessionID))
                {
                    throw new Exception("Failed to find attribute.");
                }

                byte specialFormatNumber;
                if (attribute.Name == "Format")
                {
                    // A Format resolved from a text table carries its text in child elements and
                    // can leave Value null, in which case no handler is loaded.
                    if (attribute.Value != null)
                    {
                        if (byte.TryParse(attribute.Value.ToString(), out specialFormatNumber))
                        {
                            if (specialFormatNumber < 10)
                            {
                                LoadSpecialFormatHandler(specialFormatNumber);
                            }
                        }
                    }
                }
                parent.AddElement(attribute);
            }
            catch (Exception exc)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(
                        RendaNia.EventDefinitionManager.GetDefinitionText("COMM21")
                        + "(" + type + ", M=" + parent.Module + ", T=" + parent.Table + ", R=" + parent.Row + ") "
                        + RendaNia.EventDefinitionManager.FormatException(exc.Message),
                        m_drive.DriveName,
                        RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
            }
        }

        /// <summary>
        /// Follows module/table/row links until it reaches the row that holds the value, filling
        /// attribute along the way. Variable-like names on tables 80 or 79 are read as variables,
        /// and text names on text tables as text rows. Anything else is judged by the row's shape:
        /// a Value column marks a constant, a text table gives a text row, and otherwise
        /// Var_MODULE, Var_TABLE and Var point onward. The name is the same at every hop, so the
        /// special cases apply wherever the chain lands.
        /// </summary>
        private bool FindCorrectAttributeValue(ref ItemAttribute attribute, int moduleID, int tableID, int rowID, string name, int circularCounter, bool UseStoredInfo, Guid sessionID)
        {
            try
            {
                // At most eight hops: calls with counters 0 to 7 are followed, and the call with
                // counter 8 throws. Each level then wraps that exception in its own message.
                if (circularCounter >= 8)
                {
                    throw new Exception("Circular reference found from M" + moduleID + " T" + tableID + " R" + rowID + " name " + name + ".");
                }

                // The Menu prefix is removed only for this match; the attribute keeps its full
                // name.
                switch (name.Replace(m_attributeMenuText, ""))
                {
                    case "Format":
                        // Format value is hard coded in a text cell, therefor it must be parsed by it's module table row coordinates instead of the column name value
                        if (WelvoviaDefinitions.IsTextTable(tableID))
                        {
                            if (GetValueFromTextTable(ref attribute, moduleID, tableID, rowID, UseStoredInfo, sessionID))
                            {
                                if (attribute.Children.Count > 0)
                                {
                                    string formatString = ((AttributeValue)attribute.Children[0]).Value.ToString();
                                    // Each rule may link pair tables, one text row and further
                                    // format rows, and every one of them is loaded before this
                                    // returns. A text row with no children still returns true.
                                    FormatRuleManager ruleManager = new FormatRuleManager(m_drive.SDTFormatManager, formatString);

                                    foreach (FormatRule rule in ruleManager.Rules)
                                    {
                                        int tempModule = 0;
                                        int tempTable = 0;
                                        int tempRow = 0;

                                        // Links are numbered from 1 up to the amount and are
                                        // visited from the highest number down.
                                        for (int j = rule.ConvPairLinkAmount; j > 0; j--)
                                        {
                                            rule.GetConvPairLink(j, ref tempModule, ref tempTable);
                                            UploadConvPairTableFromDrive(tempModule, tempTable, UseStoredInfo, sessionID);
                                        }

                                        if (rule.GetTextLink(ref tempModule, ref tempTable, ref tempRow))
                                        {
                                            UploadSpecialFormatTextFromDrive(tempModule, tempTable, tempRow, UseStoredInfo, sessionID);
                                        }

                                        for (int j = rule.FormatLinkAmount; j > 0; j--)
                                        {
                                            rule.GetFormatLink(j, ref tempModule, ref tempTable, ref tempRow);
                                            UploadSpecialFormatStringFromDrive(tempModule, tempTable, tempRow, UseStoredInfo, sessionID);
                                        }
                                    }
                                }
                                return true;
                            }
                            return false;
                        }
                        // A Format on table 80 or 79 is read as a variable. On any other table
                        // that is not a text table, it falls through to the generic steps below.
                        if ((tableID == 80) || (tableID == 79))
                        {
                            return GetValueFromVarTable(ref attribute, moduleID, tableID, rowID, UseStoredInfo, sessionID);
                        }
                        break;
                    // handle
                    case "Var":
                    case "OptVar":
                    case "UnitCPVar":
                    case "VisibleLock":
                    case "ActualState":
                    case "Conceal":
                    case "Min":
                    case "Max":
                        // The listed names on tables 80 or 79 are read as variables. On any other
                        // table they fall through to the generic steps.
                        if ((tableID == 80) || (tableID == 79))
                        {
                            return GetValueFromVarTable(ref attribute, moduleID, tableID, rowID, UseStoredInfo, sessionID);
                        }
                        break;
                    case "Text":
                    // Text names on a text table read the text row. On other tables they fall
                    // through as well.
                    case "UnitText":
                        // TEXT and Format based handling
                        if (WelvoviaDefinitions.IsTextTable(tableID))
                        {
                            return GetValueFromTextTable(ref attribute, moduleID, tableID, rowID, UseStoredInfo, sessionID);
                        }
                        break;
                }

                DataRow row = m_dataTableInterface.GetDataTableRow(moduleID, tableID, rowID, UseStoredInfo, sessionID);

                // if this table is a constant...
                if (IsConstTable(row))
                {
                    return ParseValueFromConstTable(ref attribute, moduleID, tableID, rowID, row);
                }
                else if (WelvoviaDefinitions.IsTextTable(tableID))
                {
                    return GetValueFromTextTable(ref attribute, moduleID, tableID, rowID, UseStoredInfo, sessionID);
                }
                else
                {
                    string var_module = string.Empty;
                    string var_table = string.Empty;
                    string var = string.Empty;

                    // iterate through the columns to get the new module T and R
                    foreach (DataColumn column in row.Table.Columns)
                    {
                        if (column.ColumnName == "Var_MODULE")
                        {
                            var_module = row[column].ToString();
                        }
                        else if (column.ColumnName == "Var_TABLE")
                        {
                            var_table = row[column].ToString();
                        }
                        else if (column.ColumnName == "Var")
                        {
                            var = row[column].ToString();
                        }
                    }

                    // if the new coordinates are 0, 0, 0 then this is a constant
                    if (var_module == string.Empty || (var_module == "0" && var_table == "0"))
                    {
                        attribute.Value = var;
                        return true;
                    }
                    else if (var_module == "-1" || var_module == "65535")
                    {
                        // read 32 bit attribute values..
                        int rowT = 0;
                        int rowV = 0;
                        try
                        {
                            rowT = Convert.ToInt32(var_table);
                            rowV = Convert.ToInt32(var);
                        }
                        catch (Exception exc)
                        {
                            AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM19") + name + RendaNia.EventDefinitionManager.FormatException(exc.Message),
                            m_drive.DriveName,
                            RendaNia.EventReporting.DCTEvent.EventType.MINOR_FAULT));
                            attribute.Value = "Error";
                            return false;
                        }

                        // This is the same 32-bit form as elsewhere, but here the table part is
                        // converted with Convert.ToInt32. Table 1 with Var 7 gives 65536 + 7 =
                        // 65543.
                        Int32 merged = rowT << 16;
                        merged += rowV & 0xffff;

                        attribute.Value = merged.ToString();

                        return true;
                    }
                    else
                    {
                        // Module "0" means the current module. For example, a MenuMin at M5 T200
                        // R3 whose row has Var_MODULE 0, Var_TABLE 80 and Var 12 continues at M5
                        // T80 R12, where the Min case reads the variable.
                        if (var_module == "0")
                            var_module = moduleID.ToString();

                        return FindCorrectAttributeValue(ref attribute, Convert.ToInt32(var_module), Convert.ToInt32(var_table), Convert.ToInt32(var), name, circularCounter + 1, UseStoredInfo, sessionID);
                    }
                }
            }
            catch (Exception exc)
            {
                // Each level wraps the inner message, so a failure deep in the chain carries one
                // prefix per hop.
                throw new Exception("Could not find attribute value M" + moduleID + " T" + tableID + " R" + rowID + " name " + name + ". " + exc.Message);
            }
        }

        private bool IsConstTable(DataRow row)
        {
            foreach (DataColumn dataColumn in row.Table.Columns)
            {
                if (dataColumn.ColumnName == "Value")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills attribute from a constant row. Every column becomes a child, then the live value
        /// is tried, with the table's stored Value as the fallback, so every path returns true
        /// unless an exception occurs. Unlike the var and text readers, it does not call SetMTR, so
        /// the attribute keeps the coordinates it was created with.
        /// </summary>
        private bool ParseValueFromConstTable(ref ItemAttribute attribute, int moduleID, int tableID, int rowID, DataRow row)
        {
            foreach (DataColumn dataColumn in row.Table.Columns)
            {
                AttributeValue attr = new AttributeValue(m_drive, moduleID, tableID, rowID, dataColumn.ColumnName.ToString(), row[dataColumn].ToString());
                attribute.AddElement(attr);
            }

            byte[] raw = null;
            // A special type is fetched raw, sized by its format info. If that fails, the ordinary
            // read below is tried.
            if (m_typeConverter.IsSpecialType(Convert.ToInt32(row["Type"]))
                && GetItemValueAsArrayForSpecialType(moduleID, tableID, rowID, Convert.ToInt32(row["Type"]), ref raw))
            {
                attribute.Value = raw;
                return true;
            }

            // The read size comes from the row's IEC type. A failed read or conversion falls
            // through to the stored value.
            if (m_extMsgIntf.GetParameterValue(m_userID, moduleID, tableID, rowID, m_typeConverter.GetIECSize(Convert.ToInt32(row["Type"])), ref raw))
            {
                string value = string.Empty;
                if (m_typeConverter.ConvertToType(raw, Convert.ToInt32(row["Type"]), ref value))
                {
                    attribute.Value = value;
                    return true;
                }
            }


            attribute.Value = row["Value"].ToString();
            StoreDebugInfo("Const M" + moduleID.ToString() + ", T" + tableID.ToString() + ", R" + rowID.ToString() + ", value " + attribute.Value + ".");
            return true;
        }

        /// <summary>
        /// Reads a variable's current value as text. Only tables 80 and 79 are allowed; other
        /// tables return false without reading. The row supplies the IEC type, and
        /// GetItemValueAsString supplies the live value.
        /// </summary>
        private bool GetValueFromVarTableAsString(ref string value, int moduleID, int tableID, int rowID, bool UseStoredInfo, Guid sessionID)
        {
            int type = 0;
            int address = 0;

            if (tableID != 80 && tableID != 79)
            {
                return false;
            }

            DataRow row = m_dataTableInterface.GetDataTableRow(moduleID, tableID, rowID, UseStoredInfo, sessionID);
            type = Convert.ToInt32(row["Type"]);
            address = Convert.ToInt32(row["Address"]);

            if (GetItemValueAsString(moduleID, tableID, rowID, type, ref value))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Points attribute at the variable row, copies every column in as a child and, unless
        /// reads are deferred, stores the live value. On Mondeo drives in batch mode it returns
        /// once the children are added, and GetValuesFromVarTable supplies the value later.
        /// Otherwise a failed read throws. Non-Mondeo drives read RAM at the row's Address through
        /// m_MicroCom.
        /// </summary>
        private bool GetValueFromVarTable(ref ItemAttribute attribute, int moduleID, int tableID, int rowID, bool UseStoredInfo, Guid sessionID)
        {
            string value = string.Empty;
            // SetMTR moves the attribute to the variable's own coordinates. GetValuesFromVarTable
            // later uses those coordinates to select it as a table 80 or 79 entry.
            attribute.SetMTR(moduleID, tableID, rowID);

            int type = 0;
            int address = 0;

            DataRow row = m_dataTableInterface.GetDataTableRow(moduleID, tableID, rowID, UseStoredInfo, sessionID);

            foreach (DataColumn dataColumn in row.Table.Columns)
            {
                AttributeValue attr = new AttributeValue(m_drive, moduleID, tableID, rowID, dataColumn.ColumnName.ToString(), row[dataColumn].ToString());
                attribute.AddElement(attr);
            }

            // The Type and Address columns are required; a row without them throws.
            type = Convert.ToInt32(row["Type"]);
            address = Convert.ToInt32(row["Address"]);

            if (m_drive.CommunicationSettings.Model == DriveModel.Mondeo)
            {
                if (m_loadAllVarsAtOnce)
                {
                    return true;
                }
                if (!m_typeConverter.IsSpecialType(type))
                {
                    string valueStr = "";
                    if (GetItemValueAsString(moduleID, tableID, rowID, type, ref valueStr))
                    {
                        attribute.Value = valueStr;
                    }
                    else
                    {
                        throw new Exception("Could not load value from var table row M" + moduleID + " T" + tableID + " R" + rowID + ", IECType " + type + ".");
                    }
                }
                else
                {
                    byte[] raw = null;
                    if (GetItemValueAsArrayForSpecialType(moduleID, tableID, rowID, type, ref raw))
                    {
                        attribute.Value = raw;
                    }
                    else
                    {
                        throw new Exception("Could not load special type value from var table row M" + moduleID + " T" + tableID + " R" + rowID + ", IECType " + type + ".");
                    }
                }
            }
            else
            {
                // The type and address are cast without range checks, so the Type column must fit
                // in a byte and Address in a UInt16.
                attribute.Value = GetVarValueFromMicro((byte)type, (UInt16)address);

            }
            StoreDebugInfo("Var M" + moduleID.ToString() + ", T" + tableID.ToString() + ", R" + rowID.ToString() + ", value " + value + ".");
            return true;
        }

        /// <summary>
        /// Fetches the values of the listed variable attributes with one GetVariables call. Only
        /// ItemAttributes in tables 80 and 79 are used. mtrs and attrs are built in the same order,
        /// so result index i belongs to attrs[i]. An empty selection returns without any call.
        /// </summary>
        private void GetValuesFromVarTable(List<Element> attributes)
        {
            List<clsMtr> mtrs = new List<clsMtr>();
            List<ItemAttribute> attrs = new List<ItemAttribute>();

            foreach (Element elem in attributes)
            {
                if (elem is ItemAttribute)
                {
                    if (elem.Table == 80 || elem.Table == 79) //if table is var/status
                    {
                        mtrs.Add(new clsMtr(elem.Module, elem.Table, elem.Row));
                        attrs.Add((ItemAttribute)elem);
                    }
                }
            }

            if (attrs.Count == 0)
            {
                return;
            }

            List<IECDataTypes> types = new List<IECDataTypes>();
            List<byte[]> values = new List<byte[]>();
            // When the batch call fails, each attribute is read on its own using its stored Type.
            // A value that still cannot be read is left as it was.
            if (m_extMsgIntf.GetVariables(mtrs, out types, out values) == false)
            {
                for (int i = 0; i < mtrs.Count; i++)
                {
                    if (!m_typeConverter.IsSpecialType(attrs[i].Type))
                    {
                        string valueStr = "";
                        if (GetItemValueAsString(attrs[i].Module, attrs[i].Table, attrs[i].Row, attrs[i].Type, ref valueStr))
                        {
                            attrs[i].Value = valueStr;
                        }
                    }
                    else
                    {
                        byte[] raw = null;
                        if (GetItemValueAsArrayForSpecialType(attrs[i].Module, attrs[i].Table, attrs[i].Row, attrs[i].Type, ref raw))
                        {
                            attrs[i].Value = raw;
                        }
                    }
                }
            }
            else
            {
                // On success, the types returned by the drive decide the conversion. A special
                // type keeps its raw bytes, after its format info is loaded and cached. A failed
                // conversion leaves the old value.
                for (int i = 0; i < mtrs.Count; i++)
                {
                    if (!m_typeConverter.IsSpecialType((int)types[i]))
                    {
                        string valueStr = string.Empty;
                        if (m_typeConverter.ConvertToType(values[i], (int)types[i], ref valueStr))
                        {
                            attrs[i].Value = valueStr;
                        }
                    }
                    else
                    {
                        LoadSpecialDataTypeInfo((int)types[i]);
                        attrs[i].Value = values[i];

                    }
                }
                // Counted only when the batch call succeeds.
                m_varCounter += mtrs.Count;
            }
        }

        /// <summary>
        /// Reads the variable's IEC size in bytes at the RAM address and converts them; any failure
        /// throws. The read goes through m_MicroCom, which is whichever handler
        /// SetMicroCommunication chose last.
        /// </summary>
        private string GetVarValueFromMicro(byte IECType, UInt16 address)
        {
            byte[] data = null;
            string value = string.Empty;
            if (m_MicroCom.ReadMicroRam(address, (UInt16)m_typeConverter.GetIECSize(IECType), ref data))
            {
                if (m_typeConverter.ConvertToType(data, IECType, ref value))
                {
                    return value;
                }
            }
            throw new Exception("Could not load value from memory.");
        }

        /// <summary>
        /// Points attribute at the text row and copies every column in as a child. It returns true
        /// or throws, and Value itself is not set.
        /// </summary>
        private bool GetValueFromTextTable(ref ItemAttribute attribute, int moduleID, int tableID, int rowID, bool UseStoredInfo, Guid sessionID)
        {
            attribute.SetMTR(moduleID, tableID, rowID);

            DataRow row = m_dataTableInterface.GetDataTableRow(moduleID, tableID, rowID, UseStoredInfo, sessionID);

            foreach (DataColumn dataColumn in row.Table.Columns)
            {
                AttributeValue attr = new AttributeValue(m_drive, moduleID, tableID, rowID, dataColumn.ColumnName.ToString(), row[dataColumn].ToString());
                attribute.AddElement(attr);
            }

            return true;
        }

        /// <summary>
        /// Opens the tool interface when it is offline; otherwise it only resets the watchdog
        /// count. Every request made within 4900 ms of the previous one therefore keeps the same
        /// handle. A failed open is reported and returns false, and m_TIOnline stays false, so the
        /// next call tries again.
        /// </summary>
        private bool OpenToolInterface()
        {
            byte status = 0;
            if (m_TIOnline == false)
            {
                if (!m_extMsgIntf.OpenTool(ref m_TIHandle, ref status))
                {
                    AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM3"), m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.MINOR_FAULT));
                    return false;
                }
                else
                {
                    // The count is reset before the flag is set, so a tick that falls between the
                    // two lines cannot see the old high count and clear the flag just set.
                    m_TItimerCount = 0;
                    m_TIOnline = true;
                    if (Debug)
                        AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM4"), m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.INFORMATION));

                    return true;
                }
            }
            else
            {
                m_TItimerCount = 0;
                return true;
            }
        }

        /// <summary>
        /// Closes the handle only when it is believed open. On success the flag clears and an
        /// information event is added. On failure the flag stays set and the handle stays in use.
        /// When already offline, it returns true without sending a request.
        /// </summary>
        public bool CloseToolIterface()
        {
            if (m_TIOnline == true)
            {
                byte status = 0;
                if (m_extMsgIntf.CloseTool(m_TIHandle, ref status))
                {
                    m_TIOnline = false;
                    AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM5"), m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.INFORMATION));
                    return true;
                }
                else
                {
                    if (Debug)
                        AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM6"), m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
                    return false;
                }
            }
            else
                return true;
        }

        #region GetFaultHistoryAddress
        /// <summary>
        /// Opens the tool interface or keeps it alive, asks the drive to update its fault history
        /// with the two masks, and returns through module and table where that history can be read.
        /// Any failure marks the interface offline, so the next request reopens it, and the status
        /// byte is appended to the event text.
        /// </summary>
        public bool GetFaultHistoryAddress(ref UInt16 module, ref UInt16 table, UInt32 mask1, UInt32 mask2)
        {
            try
            {
                // Open tool interface
                if (OpenToolInterface() == false)
                    return false;

                byte status = 0;
                StoreDebugInfo("Getting fault info address. Mask1 " + mask1 + " Mask2 " + mask2);
                if (m_extMsgIntf.UpdateFaultHistory(m_TIHandle, mask1, mask2, ref status, ref module, ref table) == false)
                {
                    m_TIOnline = false;
                    AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM7") + status.ToString(), m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
                    return false;
                }
                StoreDebugInfo("Fault history address MTR" + module.ToString() + " " + table.ToString());
                return true;
            }
            catch (Exception e)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM8") + RendaNia.EventDefinitionManager.FormatException(e.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
            }
            m_TIOnline = false;
            return false;
        }
        #endregion GetFaultHistoryAddress

        #region ClearActiveFaults
        /// <summary>
        /// Chooses the reset method by the model passed in, not by this drive's settings. Twenty
        /// and Micro write the reset variable directly, while Mondeo goes through process data. Any
        /// other model throws; the exception is caught and reported, and the method returns false.
        /// </summary>
        public bool ClearActiveFaults(DriveModel model)
        {
            bool reset = false;
            try
            {
                switch (model)
                {
                    case DriveModel.Twenty:
                    case DriveModel.Micro:
                        reset = ResetActiveFaults();
                        break;
                    case DriveModel.Mondeo:
                        {
                            reset = InitializePCControlAndResetActiveFaults();
                        }
                        break;
                    default:
                        throw new Exception("Drive model not defined.");
                }
            }
            catch (Exception e)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM9") + RendaNia.EventDefinitionManager.FormatException(e.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
            }

            return reset;
        }
        #endregion ClearActiveFaults

        /// <summary>
        /// Writes the control word twice through process data slot 1, one second apart: first the
        /// current state, then the same bits plus bit 2. For example, running clockwise under PC
        /// control sets bits 0, 8 and 9, giving 0x301, sent as 00 00 03 01; the second word is
        /// 0x305, sent as 00 00 03 05. A failed first write is only reported, while a failed second
        /// write returns false. The caller is blocked for the full second.
        /// </summary>
        private bool InitializePCControlAndResetActiveFaults()
        {
            UInt32 controlWord = 0;
            byte valueCount = 1;  // different count when multiple drive model of same type is to be supported.

            // Bit 0 is set while the drive runs and bit 1 while it turns counterclockwise. Bits 8
            // and 9 are both set while the PC holds control.
            if (m_drive.GetMotorRunning() == (int)Drive.DriveRunning.Running) controlWord |= (1 << 0);
            if (m_drive.GetMotorDirection() == (int)Drive.Directions.CounterClockwise) controlWord |= (1 << 1);
            if (m_drive.GetPCControl()) controlWord |= (1 << 8) | (1 << 9);

            byte[] dataToWrite = new byte[valueCount * 4];

            // Big-endian order: index i is shifted right by (3 - i) * 8 bits, so index 3 gets the
            // low byte and index 0 the high byte.
            for (int i = 3; i >= 0; i--)
            {
                if (i == 3)
                    dataToWrite[i] = (byte)controlWord;
                else
                    dataToWrite[i] = (byte)(controlWord >> ((3 - i) * 8));
            }

            if (WriteProcessData(1, valueCount, dataToWrite) == false)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM11"), m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
            }

            System.Threading.Thread.Sleep(1000);

            // controlWord keeps every bit of the first write, the direction bit included. These
            // checks can only add bits, so a state that ended during the wait stays set.
            if (m_drive.GetMotorRunning() == (int)Drive.DriveRunning.Running) controlWord |= (1 << 0);
           
            if (m_drive.GetPCControl()) controlWord |= (1 << 8) | (1 << 9);

            controlWord |= (1 << 2);    // Set fault status to true.

            dataToWrite = new byte[valueCount * 4];

            for (int i = 3; i >= 0; i--)
            {
                if (i == 3)
                    dataToWrite[i] = (byte)controlWord;
                else
                    dataToWrite[i] = (byte)(controlWord >> ((3 - i) * 8));
            }

            if (WriteProcessData(1, valueCount, dataToWrite) == false)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM11"), m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a control word holding only the running bit, with bits 8 and 9 clear. It uses the
        /// same slot and byte order as InitializePCControlAndResetActiveFaults, so a running drive
        /// gets 00 00 00 01. A failed write is only reported.
        /// </summary>
        private void ClosePCControl()
        {
            UInt32 controlWord = 0;
            byte valueCount = 1;  // different count when multiple drive model of same type is to be supported.

            if (m_drive.GetMotorRunning() == (int)Drive.DriveRunning.Running) controlWord |= (1 << 0);

            controlWord &= ~(((UInt32)1 << 8) | ((UInt32)1 << 9)); // disable pc control

            byte[] dataToWrite = new byte[valueCount * 4];

            for (int i = 3; i >= 0; i--)
            {
                if (i == 3)
                    dataToWrite[i] = (byte)controlWord;
                else
                    dataToWrite[i] = (byte)(controlWord >> ((3 - i) * 8));
            }

            if (WriteProcessData(1, valueCount, dataToWrite) == false)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM11"), m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
            }
        }

        #region ClearFaultHistory
        /// <summary>
        /// Clears the drive's fault history through the tool interface. A failed request or an
        /// exception marks the interface offline and returns false. Only exceptions are reported,
        /// not a failed request.
        /// </summary>
        public bool ClearFaultHistory()
        {
            try
            {
                // Open tool interface
                if (OpenToolInterface() == false)
                    return false;

                byte status = 0;
                if (m_extMsgIntf.ClearFaultHistory(m_TIHandle, ref status) == false)
                {
                    m_TIOnline = false;
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM10") + RendaNia.EventDefinitionManager.FormatException(e.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
            }
            // request failed for some reason.
            m_TIOnline = false;
            return false;
        }
        #endregion ClearFaultHistory

        #region WriteProcessData
        /// <summary>
        /// Writes count process-data values starting at index through the tool interface. Any
        /// failure marks the interface offline, so the next request opens it again.
        /// </summary>
        public bool WriteProcessData(byte index, byte count, byte[] data)
        {
            try
            {
                // Open tool interface
                if (OpenToolInterface() == false)
                    return false;

                byte status = 0;
                if (m_extMsgIntf.WritePD(m_TIHandle, index, count, data, ref status) == false)
                {
                    m_TIOnline = false;
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM11") + RendaNia.EventDefinitionManager.FormatException(e.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
            }
            // request failed for some reason.
            m_TIOnline = false;
            return false;
        }
        #endregion WriteProcessData

        #region ReadProcessData
        /// <summary>
        /// Reads count process-data values starting at index into data through the tool interface,
        /// with the same offline-on-failure rule as WriteProcessData.
        /// </summary>
        public bool ReadProcessData(byte index, byte count, ref byte[] data)
        {
            try
            {
                // Open tool interface
                if (OpenToolInterface() == false)
                    return false;

                byte status = 0;
                if (m_extMsgIntf.ReadPD(m_TIHandle, index, count, ref data, ref status) == false)
                {
                    m_TIOnline = false;
                    return false;
                }
                return true;
            }
            catch (Exception exc)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM12") + RendaNia.EventDefinitionManager.FormatException(exc.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
            }
            // request failed for some reason.
            m_TIOnline = false;
            return false;
        }
        #endregion ReadProcessData

        #region ReadMCControlStatus
        /// <summary>
        /// Reads the variable directly through the message interface without opening the tool
        /// interface.
        /// </summary>
        public bool ReadMCControlStatus(ref byte IECType, ref byte[] data)
        {
            return m_extMsgIntf.ReadVariable(0, 629, 0, ref IECType, ref data);
        }
        #endregion ReadMCControlStatus

        /// <summary>
        /// Reads the active-fault variable and converts it by the type the drive reports. The raw
        /// bytes are swapped before conversion, as in the other direct variable reads in this
        /// class.
        /// </summary>
        public bool ReadActiveFault(ref string value)
        {
            Byte type = 0;
            byte[] raw = null;

            if (m_extMsgIntf.ReadVariable(0, 21, 0, ref type, ref raw))
            {
                Endianness endianness = new Endianness();
                raw = endianness.SwapBytes(raw);

                if (m_typeConverter.ConvertToType(raw, (int)type, ref value))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Works like ReadActiveFault, but reads system variable 27.
        /// </summary>
        public bool ReadAPIFirmwareInterface(ref string value)
        {
            Byte type = 0;
            byte[] raw = null;

            if (m_extMsgIntf.ReadSystemVariable(27, ref type, ref raw))
            {
                Endianness endianness = new Endianness();
                raw = endianness.SwapBytes(raw);

                if (m_typeConverter.ConvertToType(raw, (int)type, ref value))
                    return true;
            }

            return false;
        }

        public bool ReadActiveFaulCode(ref string value)
        {
            Byte type = 0;
            byte[] raw = null;

            if (m_extMsgIntf.ReadVariable(0, 383, 0, ref type, ref raw))
            {
                Endianness endianness = new Endianness();
                raw = endianness.SwapBytes(raw);

                if (m_typeConverter.ConvertToType(raw, (int)type, ref value))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the single byte 1 through WriteVariable(0, 23). ClearActiveFaults uses this for
        /// Twenty and Micro drives.
        /// </summary>
        public bool ResetActiveFaults()
        {
            byte[] raw = { 1 };
            return m_extMsgIntf.WriteVariable(0, 23, raw);
        }

        #region Get/SetItemValue
        /// <summary>
        /// Reads a parameter with this user's ID, sized by the IEC type, and converts it to text.
        /// Returns false when either the read or the conversion fails.
        /// </summary>
        public bool GetItemValueAsString(int moduleID, int tableID, int rowID, int IECtype, ref string value)
        {
            byte[] raw = null;
            int size = m_typeConverter.GetIECSize(IECtype);

            if (m_extMsgIntf.GetParameterValue(this.m_userID, moduleID, tableID, rowID, size, ref raw))
            {
                if (m_typeConverter.ConvertToType(raw, IECtype, ref value))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads raw bytes for a special type, sized by its format info, which is loaded and cached
        /// on first use. Calling it with a non-special type throws.
        /// </summary>
        public bool GetItemValueAsArrayForSpecialType(int moduleID, int tableID, int rowID, int IECtype, ref byte[] value)
        {
            if (m_typeConverter.IsSpecialType(IECtype))
            {
                int size = LoadSpecialDataTypeInfo(IECtype).Size;

                if (m_extMsgIntf.GetParameterValue(this.m_userID, moduleID, tableID, rowID, size, ref value))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
                throw new Exception("Only use GetItemValueAsArray with Special types!");
        }

        /// <summary>
        /// Returns a special IEC type's format info, loading it on first use; Micro drives throw.
        /// Types 12 to 15 share the info of type 1022. The type number is the table read. Tables
        /// 950 to 1023 come from module 304, with their text at M171 T440 row 1024 - type. Other
        /// tables come from module 4, with their text at M4 T440 row type - 1023. For example, type
        /// 1012 reads M304 T1012 and its text at M171 T440 R12.
        /// </summary>
        private SpecialDataTypeFormatInfo LoadSpecialDataTypeInfo(int IECtype)
        {
            try
            {
                if (m_drive.CommunicationSettings.Model == DriveModel.Micro)
                    throw new Exception("Datatype " + IECtype + " is not supported.");

                int tableN;
                int module;
                int additionalModule;
                int additionalTableN;
                int additionalRow;

                if (IECtype >= 12 && IECtype <= 15)
                    IECtype = 1022;

                // A type the manager already knows returns here without any table read.
                SpecialDataTypeFormatInfo sdtInfo = m_drive.SDTFormatManager.GetSpecialDataTypeFormatInformation(IECtype);
                if (sdtInfo != null)
                    return sdtInfo;

                module = 4;
                tableN = IECtype;
                additionalModule = 4;
                additionalTableN = 440;
                additionalRow = IECtype - 1023;

                if (tableN >= 950 && tableN <= 1023)
                {
                    module = 304;
                    additionalModule = 171;

                    //Aux Analog Io..
                    additionalRow = 1024 - IECtype;
                }

                // Both reads allow stored info, and each gets a new session ID.
                DataTable formatInformation = m_dataTableInterface.GetDataTable(module, tableN, true, Guid.NewGuid());
                DataRow additionalInformation = null;
                try
                {
                    additionalInformation = m_dataTableInterface.GetDataTableRow(additionalModule, additionalTableN, additionalRow, true, Guid.NewGuid());
                }
                catch (Exception exc)
                {
                    // A missing text row is reported only as an information event, and the info is
                    // built with an empty text.
                    AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM13") + IECtype + RendaNia.EventDefinitionManager.FormatException(exc.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.INFORMATION));
                }

                if (additionalInformation != null)
                {
                    sdtInfo = new SpecialDataTypeFormatInfo(IECtype, formatInformation, additionalInformation["Text"].ToString(), m_drive.SDTFormatManager);
                }
                else
                {
                    sdtInfo = new SpecialDataTypeFormatInfo(IECtype, formatInformation, "", m_drive.SDTFormatManager);
                }

                // The new info is appended to the manager's default list before it is returned.
                m_drive.SDTFormatManager.SpecialDataTypeDefaultFormatInformation.Add(sdtInfo);

                return sdtInfo;
            }
            catch (Exception e)
            {
                // Any failure, including the Micro rejection, is rethrown with the type number,
                // which for types 12 to 15 is already 1022.
                throw new Exception("Error loading datatype info for IEC type " + IECtype + ". " + e.Message);
            }
        }

        /// <summary>
        /// Makes sure type 1012's format info is loaded, then looks up where the given special
        /// format number is stored. It loads that format string with stored info and a new session
        /// ID.
        /// </summary>
        private void LoadSpecialFormatHandler(byte specialFormatNumber)
        {
            LoadSpecialDataTypeInfo(0x3EC); // datatype 1012, special format type.

            int module = 0;
            int tableN = 0;
            int rowN = 0;

            WelvoviaDefinitions.GetFormatHandlingMTR(ref module, ref tableN, ref rowN, specialFormatNumber);

            UploadSpecialFormatStringFromDrive(module, tableN, rowN, true, Guid.NewGuid());
        }

        /// <summary>
        /// Converts the text to raw bytes by IEC type and writes them with this user's ID, using
        /// the converted length. A failed conversion returns false without touching status.
        /// </summary>
        public bool SetItemValueAsString(int moduleID, int tableID, int rowID, int IECtype, string value, ref byte status)
        {
            byte[] raw = null;

            if (m_typeConverter.ConvertToType(value, IECtype, ref raw))
            {
                if (m_extMsgIntf.SetParameterValue(m_userID, moduleID, tableID, rowID, raw.Length, raw, ref status) == true)
                {
                    return true;
                }
            }
            return false;
        }

        public bool SetItemValueAsArray(int moduleID, int tableID, int rowID, byte[] value, ref byte status)
        {
            if (m_extMsgIntf.SetParameterValue(m_userID, moduleID, tableID, rowID, value.Length, value, ref status) == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes by item ID: the ID is passed as the row, with module -2 and table 0.
        /// </summary>
        public bool SetItemValueAsArray(int ID, byte[] value, ref byte status)
        {
            return SetItemValueAsArray(-2, 0, ID, value, ref status);
        }

        public bool SetItemValueAsString(int ID, int IECtype, string value, ref byte status)
        {
            return SetItemValueAsString(-2, 0, ID, IECtype, value, ref status);
        }

        /// <summary>
        /// Writes an item's current value to the drive. Non-Mondeo drives write by item ID with
        /// swapped bytes and then read the value back. Mondeo drives write either by ID or by
        /// coordinates, according to downloadByID: as raw bytes for special types and as text
        /// otherwise. A Mondeo item without an IEC type throws to the caller.
        /// </summary>
        public bool SetItemValueToDrive(Item item, bool downloadByID, ref byte status)
        {
            object value = 0;
            int IECSize = 0;
            int ID = item.ItemID;
            int orgIECtype = 0;

            // see if we can find the getItemValue from drive.. if not, error!
            if (item.GetValue(ref value))
            {
                // Download signal to Micro drive
                if (m_drive.CommunicationSettings.Model != DriveModel.Mondeo)
                {
                    Endianness endi = new Endianness();
                    if (!item.GetValueIECType(ref orgIECtype))
                        return false;


                    byte[] rawValue = null;
                    if (!m_typeConverter.ConvertToType(Convert.ToString(value), orgIECtype, ref rawValue))
                        return false;

                    rawValue = endi.SwapBytes(rawValue);

                    if (m_extMsgIntf.WriteVariable(1, (ushort)item.ItemID, rawValue))
                    {
                        // read the value after writing it and update the same value to DCT
                        // - use GetValueFromDrive to bring value back to DCT

                        object readBackValue = string.Empty;
                        // If the text read back differs from the written text, the item takes the
                        // read-back value when it belongs to this drive, status becomes
                        // UnknownError, and false is returned. For example, writing "10" and
                        // reading "9" back leaves the item showing 9 with status 255. A failed
                        // read-back returns false with status unchanged.
                        if (this.GetItemValueFromDrive(item, ref readBackValue))
                        {
                            if (Convert.ToString(readBackValue) != Convert.ToString(value))
                            {
                                if (item.Drive == m_drive)
                                {
                                    item.SetValue(readBackValue);
                                }
                                status = (byte)WriteValueStatus.UnknownError;
                            }
                            else
                                return true;
                        }
                    }

                    return false;
                }

                // Download signal to Mondeo drive
                else
                {
                    if (!item.GetValueIECType(ref orgIECtype))
                        throw new Exception("Value IEC type not found.");

                    if (m_typeConverter.IsSpecialType(orgIECtype))
                    {
                        // A special-type value must already be stored as a byte array.
                        if (!(value is byte[]))
                            throw new Exception("Unable to write value. Special type not stored as byte array.");

                        if (downloadByID == true)
                        {
                            if (SetItemValueAsArray(ID, (byte[])value, ref status) == true)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            if (SetItemValueAsArray(item.Module, item.Table, item.Row, (byte[])value, ref status) == true)
                            {
                                return true;
                            }
                        }

                        return false;
                    }
                    else
                    {
                        IECSize = m_typeConverter.GetIECSize(orgIECtype);
                        // A zero IEC size returns false without writing.
                        if (IECSize != 0)
                        {
                            if (downloadByID == true)
                            {
                                if (SetItemValueAsString(ID, orgIECtype, Convert.ToString(value), ref status) == true)
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                if (SetItemValueAsString(item.Module, item.Table, item.Row, orgIECtype, Convert.ToString(value), ref status) == true)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    return false;
                }
            }
            // failed to download signal 
            return false;
        }
        #endregion Get/SetItemValue

        /// <summary>
        /// Reads the item's value and, when updateVars is set, the value of every variable
        /// attribute. The first variable that cannot be read makes it return false. The item value
        /// and the variables read before that one stay updated.
        /// </summary>
        public bool GetItemValueFromDrive(Item item, bool updateVars)
        {
            object value = null;
            if (GetItemValueFromDrive(item, ref value))
            {
                item.SetValue(value);

                // if item is loaded, load vars and their limits aswell if UpdateVars is true..
                if (updateVars)
                {
                    foreach (ItemAttribute var in item.GetItemVars())
                    {
                        if (GetElementValueFromDrive(var, ref value))
                        {
                            var.Value = value;
                        }
                        else
                            return false;
                    }
                }

                return true;
            }
            // couldn't find item..? return false..
            return false;
        }

        /// <summary>
        /// Non-Mondeo drives read by item ID with swapped bytes. Mondeo drives look through the
        /// item's children for attributes named Var and use the first one whose read succeeds. Each
        /// read uses that attribute's Type child (0 when missing) and its own coordinates.
        /// Exceptions are reported as major faults and return false; this includes a child that is
        /// not an ItemAttribute.
        /// </summary>
        private bool GetItemValueFromDrive(Item item, ref object value)
        {
            Endianness endianness = new Endianness();
            // search the item's attributes for the var value

            int typeN = 0;
            int varModule = 0;
            int varTable = 0;
            int varRow = 0;

            try
            {
                if (m_drive.CommunicationSettings.Model != DriveModel.Mondeo)
                {
                    byte type = 0;
                    byte[] raw = null;
                    string valueStr = "";

                    if (m_extMsgIntf.ReadVariable(1, (ushort)item.ItemID, 1, ref type, ref raw))
                    {
                        if (raw == null)
                            return false;

                        raw = endianness.SwapBytes(raw);

                        if (m_typeConverter.ConvertToType(raw, (int)type, ref valueStr))
                        {
                            value = valueStr;
                            return true;
                        }
                    }

                    return false;
                }
                else
                {
                    foreach (Element elem in item.Children)
                    {
                        if (((ItemAttribute)elem).Name == "Var")
                        {
                            foreach (Element child in elem.Children)
                            {
                                if (((AttributeValue)child).Name.Equals("Type"))
                                {
                                    typeN = Convert.ToInt32(((AttributeValue)child).Value);
                                    break;
                                }
                            }
                            varModule = elem.Module;
                            varTable = elem.Table;
                            varRow = elem.Row;

                            if (!m_typeConverter.IsSpecialType(typeN))
                            {
                                string valueStr = "";
                                // On failure, continue moves to the next Var attribute. The braced
                                // block after it is not part of the if statement and runs only
                                // when the read succeeded.
                                if (!GetItemValueAsString(varModule, varTable, varRow, typeN, ref valueStr))
                                    continue;
                                {
                                    value = valueStr;
                                    return true;
                                }
                            }
                            else
                            {
                                byte[] raw = null;

                                if (GetItemValueAsArrayForSpecialType(varModule, varTable, varRow, typeN, ref raw) == true)
                                {
                                    value = raw;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM22").Replace("#ID#", item.ItemID.ToString()) + RendaNia.EventDefinitionManager.FormatException(e.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
            }
            return false;
        }

        /// <summary>
        /// Reads an attribute's live value using its own coordinates and its Type child. Non-Mondeo
        /// drives also need a non-zero Address child and read RAM through m_MicroCom, and a Type or
        /// Address of 0 returns false. Exceptions are swallowed without any event.
        /// </summary>
        public bool GetElementValueFromDrive(Element element, ref object value)
        {
            // search the item's attributes for the var value

            int typeN = 0;
            int varModule = 0;
            int varTable = 0;
            int varRow = 0;

            try
            {
                if (m_drive.CommunicationSettings.Model != DriveModel.Mondeo)
                {
                    byte type = 0;
                    ushort address = 0;

                    foreach (AttributeValue attr in element.Children.FindAll(delegate(Element e) { return e is AttributeValue; }))
                    {
                        switch (attr.Name)
                        {
                            case "Type":
                                type = Convert.ToByte(attr.Value);
                                break;
                            case "Address":
                                address = Convert.ToUInt16(attr.Value);
                                break;
                        }
                    }

                    if (type == 0 || address == 0)
                    {
                        return false;
                    }

                    value = GetVarValueFromMicro(type, address);
                    return true;
                }
                else
                {
                    foreach (AttributeValue attr in element.Children.FindAll(delegate(Element e) { return e is AttributeValue; }))
                    {
                        if (attr.Name.Equals("Type"))
                        {
                            typeN = Convert.ToInt32(attr.Value);
                            break;
                        }
                    }
                    if (typeN == 0)
                    {
                        return false;
                    }

                    varModule = element.Module;
                    varTable = element.Table;
                    varRow = element.Row;

                    if (!m_typeConverter.IsSpecialType(typeN))
                    {
                        string valueStr = "";
                        if (GetItemValueAsString(varModule, varTable, varRow, typeN, ref valueStr))
                        {
                            value = valueStr;
                            return true;
                        }
                    }
                    else
                    {
                        byte[] raw = null;

                        if (GetItemValueAsArrayForSpecialType(varModule, varTable, varRow, typeN, ref raw) == true)
                        {
                            value = raw;
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Reads a variable by ID with swapped bytes. On Mondeo drives, and when the read fails, it
        /// returns false; only exceptions are reported.
        /// </summary>
        public bool GetItemValueFromDriveForMicro(UInt16 ID, ref object value)
        {
            try
            {
                Endianness endianness = new Endianness();
                if (m_drive.CommunicationSettings.Model != DriveModel.Mondeo)
                {
                    byte type = 0;
                    byte[] raw = null;
                    string valueStr = "";

                    if (m_extMsgIntf.ReadVariable(1, ID, 1, ref type, ref raw))
                    {
                        if (raw == null)
                            return false;

                        raw = endianness.SwapBytes(raw);

                        if (m_typeConverter.ConvertToType(raw, (int)type, ref valueStr))
                        {
                            value = valueStr;
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM22").Replace("#ID#", ID.ToString()) + RendaNia.EventDefinitionManager.FormatException(e.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
            }

            // couldn't find item..? return false..
            return false;
        }

        /// <summary>
        /// Reads the items' values in one batch, in item order.
        /// </summary>
        public bool GetItemValuesFromDrive(List<Item> items, ref List<string> values)
        {
            // set a list of MTRs
            List<clsMtr> MTRs = new List<clsMtr>();
            foreach (Item item in items)
            {
                MTRs.Add(new clsMtr(item.Module, item.Table, item.Row));
            }

            // read signals and return true if all ok, otherwise return false
            return GetItemValuesFromDrive(MTRs, ref values);
        }

        /// <summary>
        /// Reads a batch of variables on Mondeo drives only; other models return false at once.
        /// values is replaced with a new list, and success requires one converted value per
        /// request. The first failed conversion returns false with a partial list.
        /// </summary>
        public bool GetItemValuesFromDrive(List<clsMtr> items, ref List<string> values)
        {
            try
            {
                if (m_drive.CommunicationSettings.Model != DriveModel.Mondeo)
                {
                    return false;
                }

                values = new List<string>();

                List<IECDataTypes> types = new List<IECDataTypes>();
                List<byte[]> valuesRaw = new List<byte[]>();

                // Read i/o status from drive
                if (!m_extMsgIntf.GetVariables(items, out types, out valuesRaw))
                    return false;

                if (valuesRaw.Count != items.Count || types.Count != items.Count)
                    return false;

                for (int i = 0; i < valuesRaw.Count; i++)
                {
                    string value = string.Empty;
                    if (m_typeConverter.ConvertToType(valuesRaw[i], (int)types[i], ref value))
                    {
                        values.Add(value);
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent(RendaNia.EventDefinitionManager.GetDefinitionText("COMM23") + RendaNia.EventDefinitionManager.FormatException(e.Message),
                    m_drive.DriveName,
                    RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
            }

            return false;
        }

        #region DataLogger
        /// <summary>
        /// Returns the IEC type the drive reports for a data-logger signal, or 0 when the signal is
        /// null, cannot be addressed or cannot be read. An ID signal must parse as an integer, and
        /// an MTR signal as three integers separated by colons, such as "4:80:12". Variable names
        /// are resolved by the drive. RAM signals and other categories build no address and return
        /// 0.
        /// </summary>
        public int GetSignalType(DLSignal signal)
        {
            if (signal == null)
                return 0;
            List<IECDataTypes> types = new List<IECDataTypes>();
            List<byte[]> values = new List<byte[]>();
            List<clsMtr> mtrList = new List<clsMtr>();
            int moduleN;
            int tableN;
            int rowN;

            switch (signal.ActualCategory)
            {
                case SignalCategoryType.ID:
                    {
                        int id;
                        if (int.TryParse(signal.Signal, out id))
                        {
                            mtrList.Add(new clsID(id));
                        }
                    }
                    break;
                case SignalCategoryType.MTR:
                    {
                        string[] mtrParts;
                        rowN = 0;
                        mtrParts = signal.Signal.Split(':');
                        if (mtrParts.Length == 3
                            && int.TryParse(mtrParts[0], out moduleN)
                            && int.TryParse(mtrParts[1], out tableN)
                            && int.TryParse(mtrParts[2], out rowN))
                        {
                            mtrList.Add(new clsMtr(moduleN, tableN, rowN));
                        }
                    }
                    break;
                case SignalCategoryType.VariableName:
                    {
                        List<string> variableNames = new List<string>();
                        variableNames.Add(signal.Signal);
                        if (!m_extMsgIntf.GetVariableMtrs(variableNames, out mtrList))
                            return 0;
                    }
                    break;
            }

            // Get variable type from device
            if (mtrList.Count == 1
                && m_extMsgIntf.GetVariables(mtrList, out types, out values)
                && types.Count > 0)
            {
                return (int)types[0];
            }

            return 0;
        }


        /// <summary>
        /// Checks every non-RAM signal and, if there is one, the trigger, collecting those whose
        /// type lookup returns 0. Every signal is checked; false means at least one was added to
        /// invalidSignals.
        /// </summary>
        public bool ValidateDataLoggerSettingSignals(DLSettings settings, out List<DLSignal> invalidSignals)
        {
            bool allValid = true;
            invalidSignals = new List<DLSignal>();
            foreach (DLSignal signal in settings.Signals)
            {
                // RAM signals are not checked against the device.
                if (signal.ActualCategory == SignalCategoryType.RAM)
                    continue;

                if (GetSignalType(signal) == 0)
                {
                    allValid = false;
                    invalidSignals.Add(signal);
                }
            }
            if (settings.TriggerVariable != null)
            {
                if (settings.TriggerVariable.ActualCategory != SignalCategoryType.RAM)
                {
                    if (GetSignalType(settings.TriggerVariable) == 0)
                    {
                        allValid = false;
                        invalidSignals.Add(settings.TriggerVariable);
                    }
                }
            }
            return allValid;
        }
        #endregion DataLogger

        /// <summary>
        /// Drops the cached module list and every micro handler. m_dataTableInterface and
        /// m_MicroCom are not reset and still refer to the last chosen handler, and the file
        /// handlers are kept.
        /// </summary>
        public void ClearCommunicationHandlers()
        {
            m_moduleList = null;
            m_MicroCommunicationHandlers.Clear();
        }

        /// <summary>
        /// Removes at most one handler: the first whose table list address or flash header address
        /// equals the one given. Null arguments match nothing. The break is required, because
        /// removing from a list inside foreach would throw on the next step.
        /// </summary>
        public void RemoveCommunicationHandler(UInt32? tableListBaseAddress, UInt32? flashHeaderBaseAddress)
        {
            lock (m_MicroCommunicationHandlers) // remove any existing table list or flash header positions
            {
                foreach (MicroCommunicationHandler mch in m_MicroCommunicationHandlers)
                {
                    if (mch.TableListBaseAddress != null && mch.TableListBaseAddress == tableListBaseAddress)
                    {
                        m_MicroCommunicationHandlers.Remove(mch);
                        break;
                    }
                    if (mch.FlashHeaderBaseAddress != null && mch.FlashHeaderBaseAddress == flashHeaderBaseAddress)
                    {
                        m_MicroCommunicationHandlers.Remove(mch);
                        break;
                    }
                }
            }
        }

        private void CommLinkObject_ErrorInfoEvent(object sender, string info)
        {
            AddEvent(new RendaNia.EventReporting.DCTEvent(info, m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.MINOR_FAULT));
        }

        /// <summary>
        /// Reports EMI errors only with Debug on, as major, minor or information events by type;
        /// any other type is dropped.
        /// </summary>
        private void EMIErrorHandler(object sender, string message, ExternalMessageInterface.EMIErrorType type)
        {
            if (Debug)
            {
                if (type == ExternalMessageInterface.EMIErrorType.ERROR)
                {
                    AddEvent(new RendaNia.EventReporting.DCTEvent("EMI/HMI error: " + message, m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.MAJOR_FAULT));
                }
                else if (type == ExternalMessageInterface.EMIErrorType.WARNING)
                {
                    AddEvent(new RendaNia.EventReporting.DCTEvent("EMI/HMI error: " + message, m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.MINOR_FAULT));
                }
                else if (type == ExternalMessageInterface.EMIErrorType.INFO)
                {
                    AddEvent(new RendaNia.EventReporting.DCTEvent("EMI/HMI error: " + message, m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.INFORMATION));
                }
            }
        }

        /// <summary>
        /// Makes the micro handler for the given addresses the current table source and returns it,
        /// creating and registering it on first use. A non-null table list address is matched by
        /// that address; otherwise the flash header address is matched. When nothing matches and
        /// both addresses are null, the (UInt32) cast throws. A reused handler without a package
        /// gets another FindSupportingFile attempt. Every call sets the HMI frame sizes to 16
        /// bytes, and InitModeoCommunication later sets them to 512.
        /// </summary>
        public MicroCommunicationHandler SetMicroCommunication(UInt32? flashHeaderBaseAddress, UInt32? tableListBaseAddress, UInt16 tableCount, MicroModuleType moduleType)
        {
            m_HMI.MaxBlockDataSize = 0x10;
            m_HMI.MaxMessageDataSize = 0x10;
            MicroCommunicationHandler micom = null;
            if (tableListBaseAddress != null)
            {
                foreach (MicroCommunicationHandler mch in m_MicroCommunicationHandlers)
                {
                    if (mch.TableListBaseAddress != null && mch.TableListBaseAddress == tableListBaseAddress)
                    {
                        if (mch.FileCommunication == null)
                        {
                            FindSupportingFile(mch);
                        }

                        m_dataTableInterface = mch;
                        m_MicroCom = mch;
                        return m_MicroCom;
                    }
                }
                micom = new MicroCommunicationHandler(m_extMsgIntf, (UInt32)tableListBaseAddress, tableCount, moduleType);

                FindSupportingFile(micom);
            }

            if (micom == null)
            {
                foreach (MicroCommunicationHandler mch in m_MicroCommunicationHandlers)
                {
                    if (mch.FlashHeaderBaseAddress == flashHeaderBaseAddress)
                    {
                        if (mch.FileCommunication == null)
                        {
                            FindSupportingFile(mch);
                        }

                        m_dataTableInterface = mch;
                        m_MicroCom = mch;
                        return m_MicroCom;
                    }
                }
                micom = new MicroCommunicationHandler(m_extMsgIntf, (UInt32)flashHeaderBaseAddress, moduleType);

                FindSupportingFile(micom);
            }

            m_MicroCommunicationHandlers.Add(micom);
            m_dataTableInterface = micom;
            m_MicroCom = micom;
            return m_MicroCom;
        }

        /// <summary>
        /// Finds the stored package that matches the drive identification and attaches it to the
        /// handler. Micro handlers add the identification fields of their module type. Mondeo
        /// handlers get two lookups: the application package by DefineVDB, and the system package
        /// through a new DriveFileInfo that carries only the UUID and package fields. On an
        /// exception, a fixed message goes to the console and any package already attached stays.
        /// </summary>
        private void FindSupportingFile(IDataTables handler)
        {
            try
            {
                RendaNia.VCX_VCG.DriveFileInfo info = new RendaNia.VCX_VCG.DriveFileInfo();
                info.Identification.MCode = m_drive.CommunicationSettings.Info.MCode;
                info.Identification.DeviceType = m_drive.CommunicationSettings.Info.DeviceType;

                if (handler is MicroCommunicationHandler)
                {
                    switch (((MicroCommunicationHandler)handler).Module)
                    {
                        case MicroModuleType.APPL:
                            info.Identification.MicroAppId = m_drive.CommunicationSettings.Info.MicroVersionInfos.MicroAppId;
                            info.Identification.ApplicationID = m_drive.CommunicationSettings.Info.MicroVersionInfos.ApplicationID;
                            info.Identification.ApplicationRevision = m_drive.CommunicationSettings.Info.MicroVersionInfos.ApplicationRevision;
                            break;

                        case MicroModuleType.API:
                            info.Identification.APISWID = m_drive.CommunicationSettings.Info.MicroVersionInfos.APISWID;
                            info.Identification.APISWVersion = m_drive.CommunicationSettings.Info.MicroVersionInfos.APISWVersion;
                            break;

                        case MicroModuleType.FB:
                            info.Identification.FB1 = m_drive.CommunicationSettings.Info.MicroVersionInfos.FB1;
                            info.Identification.FB2 = m_drive.CommunicationSettings.Info.MicroVersionInfos.FB2;
                            info.Identification.FB3 = m_drive.CommunicationSettings.Info.MicroVersionInfos.FB3;
                            info.Identification.FB4 = m_drive.CommunicationSettings.Info.MicroVersionInfos.FB4;
                            info.Identification.FB5 = m_drive.CommunicationSettings.Info.MicroVersionInfos.FB5;
                            break;
                    }
                    ((MicroCommunicationHandler)handler).FileCommunication = RendaNia.VCX_VCG.PackageManager.FindPackage(info);
                }
                else if (handler is MondeoCommunicationHandler)
                {
                    info.Identification.DefineVDB = m_drive.CommunicationSettings.Info.MondeoVersionInfos.DefineVDB;
                    ((MondeoCommunicationHandler)handler).ApplicationFileCommunication = RendaNia.VCX_VCG.PackageManager.FindPackage(info);

                    info = new RendaNia.VCX_VCG.DriveFileInfo();
                    info.Identification.UUID = m_drive.CommunicationSettings.Info.MondeoVersionInfos.UUID;
                    info.Identification.SWPackageID = m_drive.CommunicationSettings.Info.MondeoVersionInfos.SWPackageID;
                    info.Identification.SWPackageVersion = m_drive.CommunicationSettings.Info.MondeoVersionInfos.SWPackageVersion;
                    ((MondeoCommunicationHandler)handler).SystemSWFileCommunication = RendaNia.VCX_VCG.PackageManager.FindPackage(info);
                }
            }
            catch (Exception)
            {
                System.Console.WriteLine("Error finding package..");
            }
        }

        /// <summary>
        /// Switches to Mondeo tables. It sets the HMI frame sizes to 512 bytes and replaces
        /// m_MondeoCom with a new handler, which becomes the current source and gets its packages
        /// attached. The language number is parsed the same way as in the constructor.
        /// </summary>
        public void InitModeoCommunication()
        {
            m_HMI.MaxBlockDataSize = 512;
            m_HMI.MaxMessageDataSize = 512;
            int currentLangNumber = 0;
            int.TryParse(m_drive.CommunicationSettings.Info.MondeoVersionInfos.CurrentLanguageNumber, out currentLangNumber);
            m_MondeoCom = new MondeoCommunicationHandler(m_extMsgIntf, m_userID, currentLangNumber);
            m_dataTableInterface = m_MondeoCom;

            FindSupportingFile(m_MondeoCom);
        }
        /// <summary>
        /// Makes the handler for a VCX package the current source. A handler made earlier for the
        /// same package object is reused; otherwise a new one is registered.
        /// </summary>
        public void SetFileCommunication(VCXPackage package)
        {
            foreach (VCXCommunicationHandler foundHandler in m_FileCommunicationHandlers)
            {
                if (foundHandler.Package == package)
                {
                    m_dataTableInterface = foundHandler;
                    return;
                }
            }

            VCXCommunicationHandler handler = new VCXCommunicationHandler(package);
            m_FileCommunicationHandlers.Add(handler);
            m_dataTableInterface = handler;
        }

        #region HMI_EventHandlers
        private void m_HMI_FrameSentEvent(object sender, HMIEventArgs e)
        {
            if (HMIDebug)
            {
                LogHMIFrameEvent(e);
            }
        }

        private void m_HMI_FrameReceivedEvent(object sender, HMIEventArgs e)
        {
            if (HMIDebug)
            {
                LogHMIFrameEvent(e);
            }
        }
        private void m_HMI_DebugInfoEvent(object sender, string debugInfo)
        {
            if (HMIDebug)
                AddEvent(new RendaNia.EventReporting.DCTEvent("HMI debug: " + debugInfo, m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.INFORMATION));
        }

        /// <summary>
        /// Builds one information event from a frame: its direction, frame-type name, length and
        /// the bytes in hex. A MessageType of 2 counts as received and anything else as sent, and
        /// frame types not listed add no name. For example, a received three-byte ACK frame of 06
        /// 00 FF reads "HMI info: Received frame ACK  [3]:  06 00 FF".
        /// </summary>
        private void LogHMIFrameEvent(HMIEventArgs e)
        {
            string message = "HMI info: ";
            // Received message
            if (e.MessageType == 2)
                message += "Received frame ";
            // Sent message
            else
                message += "Sent frame ";

            switch (e.FrameType)
            {
                case 5:

                    message += "BLOCK ";
                    break;
                case 6:

                    message += "LBLOCK ";
                    break;
                case 3:

                    message += "NULL_M ";
                    break;
                case 4:

                    message += "NULL_NX ";
                    break;
                case 1:

                    message += "ACK ";
                    break;
                case 2:

                    message += "NAK ";
                    break;
                case 0:

                    message += "UNKNOWN ";
                    break;
            }

            if (e.MessageFrame != null)
            {
                message += " [" + e.MessageFrame.Length + "]: ";
                foreach (byte frameByte in e.MessageFrame)
                {
                    message += " " + frameByte.ToString("X2");
                }
            }

            AddEvent(new RendaNia.EventReporting.DCTEvent(message, m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.INFORMATION));
        }
        #endregion HMI_EventHandlers

        /// <summary>
        /// Adds an item that is not read from the drive. It carries only a Conceal attribute at
        /// 0/0/0 set to 1.
        /// </summary>
        private Item AddHiddenItemToGroup(ref ItemGroup parentGroup, int moduleID, int tableID, int rowID)
        {
            Item newItem = new Item(m_drive, moduleID, tableID, rowID);
            ItemAttribute concealAttr = new ItemAttribute(m_drive, 0, 0, 0, "Conceal");
            concealAttr.Value = 1;
            newItem.AddElement(concealAttr);
            parentGroup.AddElement(newItem);
            return newItem;
        }

        /// <summary>
        /// Traces are sent only with HMIDebug on, not with Debug, and are dropped after an abort.
        /// </summary>
        private void StoreDebugInfo(string info)
        {
            if (HMIDebug)
                AddEvent(new RendaNia.EventReporting.DCTEvent("Drive Communication info: " + info, m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.INFORMATION));
        }

        /// <summary>
        /// Reads each info item by ID with swapped bytes. A failed read sets FailedToRead, while a
        /// successful read with no data leaves the item unchanged. The conversion result is not
        /// checked, so Value gets strValue whether or not the conversion succeeded.
        /// </summary>
        public void ReadMicroDriveInfoValues(List<DriveInfoItem> driveInfos)
        {
            byte[] raw;
            string strValue;
            Endianness endianness;
            byte type;
            foreach (DriveInfoItem item in driveInfos)
            {
                raw = null;
                strValue = string.Empty;
                endianness = new Endianness();
                type = 0;

                if (m_extMsgIntf.ReadVariable(1, (ushort)item.MTR.ID, 1, ref type, ref raw))
                {
                    if (raw != null)
                    {
                        raw = endianness.SwapBytes(raw);

                        m_typeConverter.ConvertToType(raw, (int)type, ref strValue);
                        item.Value = strValue;
                        item.FailedToRead = false;
                    }
                }
                else
                {
                    item.FailedToRead = true;
                }
            }
        }

        /// <summary>
        /// Reads identification data for the given model, and every part is optional: a failed read
        /// leaves its fields unset. Mondeo drives return version values read in two batches,
        /// details from the application's define.vdb file, and the serial number. Other models
        /// return software IDs and versions read by item ID, the hardware identification structure,
        /// the firmware interface, and the date and time of table 79 read from the drive. The
        /// identfication argument is used only for non-Mondeo drives.
        /// </summary>
        public DriveIdentification GetDriveIdentificationInformation(int driveType, IdentificationStructure identfication)
        {
            if (driveType == (int)DriveModel.Mondeo)
            {
                #region Mondeo (WELVOVIA 100)
                MondeoIdentification id = new MondeoIdentification();
                List<clsMtr> mtrs = new List<clsMtr>();
                List<string> values = null;

                mtrs.Add(new clsID(833));
                mtrs.Add(new clsID(840));
                mtrs.Add(new clsID(841));
                mtrs.Add(new clsMtr(301, 2, 2));
                mtrs.Add(new clsMtr(302, 1, 1));
                mtrs.Add(new clsMtr(170, 80, 1));

                // The six values map by position, and the batch succeeds only when all six
                // convert.
                if (ReadMultipleValuesFromDrive(mtrs, ref values))
                {
                    id.SWPackageID = values[0];
                    id.SWPackageVersion = values[1];
                    id.SWPackageRC = values[2];
                    id.SWPackageName = values[3];
                    id.CurrentApplicationNumber = values[4];
                    id.CurrentLanguageNumber = values[5];
                }

                mtrs.Clear();
                mtrs.Add(new clsMtr(301, 80, 13));
                if (ReadMultipleValuesFromDrive(mtrs, ref values))
                {
                    id.UUID = values[0];
                }

                byte[] file;
                try
                {
                    // The application number read above selects the folder, so number 2 reads
                    // /flash0/application/appl2/define.vdb. Any failure, including a missing file,
                    // is swallowed. DefineVDB is assigned before parsing starts.
                    file = GetFile(@"/flash0/application/appl" + id.CurrentApplicationNumber + @"/define.vdb");

                    id.DefineVDB = file;
                    VDBFile vdbFile = new VDBFile(file);

                    foreach (DataRow row in vdbFile.FileContent.Tables[0].Rows)
                    {
                        // Symbols are compared in upper case, so pkgid matches PKGID.
                        switch (row["SYMBOL"].ToString().ToUpper())
                        {
                            case "APPLVCXGENTIMESTR":
                                id.Date = row["VALUE"].ToString();
                                break;
                            case "RCUSER_COMPILEDBY":
                                id.CompiledBy = row["VALUE"].ToString();
                                break;
                            case "PKGID":
                                id.ApplicationID = row["VALUE"].ToString();
                                break;
                            case "PKGVER":
                                id.ApplicationRevision = row["VALUE"].ToString();
                                break;
                            case "CONTACT INFORMATION":
                                id.Info = row["VALUE"].ToString();
                                break;
                        }
                    }
                }
                catch (Exception)
                { }

                try
                {
                    // Rows whose DI is S give the serial number, and the last such row wins. Any
                    // failure leaves the serial number unset.
                    DataTable identity = m_dataTableInterface.GetDataTable(344, 1505, false, Guid.NewGuid(), false);
                    foreach (DataRow row in identity.Rows)
                    {
                        if (row["DI"].ToString().Equals("S"))
                        {
                            id.SerialNumber = row["value"].ToString();
                        }
                    }
                }
                catch (Exception)
                {
                    // ignore, identification not critical..!; Mondeo drive migh not have UUID..
                }

                return id;
                #endregion Mondeo (WELVOVIA 100)
            }
            else
            {

                #region All supported micro drives
                MicroIdentification id = new MicroIdentification();

                object value = null;
                // Get API software ID and version, if available.
                if (GetItemValueFromDriveForMicro(2314, ref value))
                {
                    id.APISWID = value.ToString();
                }
                if (GetItemValueFromDriveForMicro(835, ref value))
                {
                    id.APISWVersion = value.ToString();
                }
                // Get System P0 software ID and version, if available.
                if (GetItemValueFromDriveForMicro(2315, ref value))
                {
                    id.PowerSWID = value.ToString();
                }
                if (GetItemValueFromDriveForMicro(834, ref value))
                {
                    id.PowerSWVersion = value.ToString();
                }
                // Get Application ID and version, if available.
                if (GetItemValueFromDriveForMicro(837, ref value))
                {
                    id.ApplicationID = value.ToString();
                }
                if (GetItemValueFromDriveForMicro(838, ref value))
                {
                    id.ApplicationRevision = value.ToString();
                }


                // The hardware identification structure is requested through the HMI object with
                // type 11. On failure, those fields stay unset.
                IdentificationChecker ic = new IdentificationChecker(m_HMI);
                IdentificationStructure structure = new IdentificationStructure();
                // Try to read HW identification.
                if (ic.GetIdentificationStructure(11, out structure))
                {
                    id.MCASWID = structure.VS_id.ToString();
                    id.MCASWVersion = structure.VS_rev.ToString();
                }

                string strValue = string.Empty;
                if (ReadAPIFirmwareInterface(ref strValue))
                    id.APIFirmwareInterface = strValue;

                // Get microdrive module list address.
                UInt32? flashHeaderAddress = 0x300;
                UInt32? tableListAddress = null;
                UInt16 tableCount = 0;
                // The module list address depends on the drive code and device type. When it is
                // unknown, no table list address is set, and the handler below is matched by the
                // flash header address instead.
                UInt32? moduleListAddress = TargetInfo.GetModuleListRAMAddress(ic.GetAsString(identfication.WelvoviaCode), identfication.DeviceType);
                if (moduleListAddress != null)
                {
                    // On its first call, GetModuleList switches the current source to the handler
                    // at flash header 0, and the SetMicroCommunication call below switches it
                    // again.
                    ModuleList list = GetModuleList((UInt32)moduleListAddress);
                    // Only the first module list entry supplies the table list address and count.
                    tableListAddress = list.ModuleListEntries[0].Address;
                    tableCount = list.ModuleListEntries[0].TableCount;
                }

                MicroCommunicationHandler com = SetMicroCommunication(flashHeaderAddress, tableListAddress, tableCount, MicroModuleType.APPL);
                try
                {
                    // Reads table 79 from the drive instead of from a package. The finally block
                    // restores package use even when the read fails.
                    com.UseFileCommunication = false;
                    VBNFile file = com.GetVBNFile(79, true, Guid.NewGuid());
                    id.MicroAppId = file.GetAsBinary();

                    // Get modification date and time.
                    DataTable fileTable = file.AsDataTable;
                    foreach (DataRow row in fileTable.Rows)
                    {
                        switch (row["ID"].ToString())
                        {
                            case "-1":
                                id.Date = row["V"].ToString();
                                break;
                            case "-2":
                                id.Time = row["V"].ToString();
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    // ignore, identification not critical..!
                }
                finally
                {
                    com.UseFileCommunication = true;
                }

                return id;
                #endregion All supported micro drives
            }
        }

        /// <summary>
        /// Returns the cached module list. On the first call it reads 15 bytes at address through
        /// the handler for flash header 0, which becomes the current source. Later calls ignore
        /// address. The read result is not checked before ModuleList is built from data.
        /// </summary>
        public ModuleList GetModuleList(UInt32 address)
        {
            if (m_moduleList == null)
            {
                MicroCommunicationHandler com = SetMicroCommunication(0, null, 0, MicroModuleType.UNDEFINED);
                byte[] data = null;
                com.ReadMicroRam(address, 15, ref data);
                m_moduleList = new ModuleList(data);
            }

            return m_moduleList;
        }

        /// <summary>
        /// Fills in slot and power-unit names and serial numbers from identity tables: rows with DI
        /// 1P give names and rows with DI S give serials. Each try block fails on its own, so a
        /// missing slot leaves the others intact. Inside one block, though, a failed name table
        /// also skips its serial table. A value whose item type is not in the list goes to a dummy
        /// and is discarded.
        /// </summary>
        public void ReadReadMondeoExtraInfo(List<DriveInfoItem> driveInfos)
        {
            try
            {
                DataTable identity = m_dataTableInterface.GetDataTable(349, 1504, false, Guid.NewGuid());
                foreach (DataRow row in identity.Rows)
                {
                    if (row["DI"].ToString().Equals("1P"))
                    {
                        GetSpecialItemFromListOrDummy(driveInfos, DriveInfoItem.DriveInfoItemType.SLOTD_Name).Value = row["value"].ToString();
                    }
                }

                identity = m_dataTableInterface.GetDataTable(349, 1501, false, Guid.NewGuid());
                foreach (DataRow row in identity.Rows)
                {
                    if (row["DI"].ToString().Equals("S"))
                    {
                        GetSpecialItemFromListOrDummy(driveInfos, DriveInfoItem.DriveInfoItemType.SLOTD_Serial).Value = row["value"].ToString();
                    }
                }
            }
            catch (Exception)
            { }

            try
            {
                DataTable identity = m_dataTableInterface.GetDataTable(350, 1504, false, Guid.NewGuid());
                foreach (DataRow row in identity.Rows)
                {
                    if (row["DI"].ToString().Equals("1P"))
                    {
                        GetSpecialItemFromListOrDummy(driveInfos, DriveInfoItem.DriveInfoItemType.SLOTE_Name).Value = row["value"].ToString();
                    }
                }

                identity = m_dataTableInterface.GetDataTable(350, 1501, false, Guid.NewGuid());
                foreach (DataRow row in identity.Rows)
                {
                    if (row["DI"].ToString().Equals("S"))
                    {
                        GetSpecialItemFromListOrDummy(driveInfos, DriveInfoItem.DriveInfoItemType.SLOTE_Serial).Value = row["value"].ToString();
                    }
                }
            }
            catch (Exception)
            { }

            try
            {
                DataTable identity = m_dataTableInterface.GetDataTable(339, 1501, false, Guid.NewGuid());
                foreach (DataRow row in identity.Rows)
                {
                    if (row["DI"].ToString().Equals("S"))
                    {
                        GetSpecialItemFromListOrDummy(driveInfos, DriveInfoItem.DriveInfoItemType.PowerUnit_Serial).Value = row["value"].ToString();
                    }
                }
            }
            catch (Exception)
            { }

            // refresh type2 list
            foreach (DriveInfoItem item in driveInfos)
            {
                item.Value = item.Value; // load functional name/value after null values changed
            }
        }

        /// <summary>
        /// Returns the first item of the given type, or a new dummy item that is not added to the
        /// list.
        /// </summary>
        private DriveInfoItem GetSpecialItemFromListOrDummy(List<DriveInfoItem> driveInfos, DriveInfoItem.DriveInfoItemType type)
        {
            foreach (DriveInfoItem di in driveInfos)
            {
                if (di.Type == type)
                {
                    return di;
                }
            }

            return new DriveInfoItem("", "", new clsID(0), false);
        }

        /// <summary>
        /// Reads all info items in one batch and falls back to one request per item only when the
        /// batch call fails. A successful batch with a mismatched count sets nothing and does not
        /// fall back. Special types are formatted with their loaded format info; other types are
        /// converted plainly, and an item whose conversion fails keeps its value.
        /// </summary>
        public void ReadMondeoDriveInfoValues(List<DriveInfoItem> driveInfos)
        {
            List<clsMtr> mtrs = new List<clsMtr>();
            List<IECDataTypes> types = new List<IECDataTypes>();
            List<byte[]> values = new List<byte[]>();

            foreach (DriveInfoItem item in driveInfos)
            {
                mtrs.Add(item.MTR);
            }

            if (m_extMsgIntf.GetVariables(mtrs, out types, out values))
            {
                if (values.Count == driveInfos.Count && types.Count == driveInfos.Count)
                {
                    for (int i = 0; i < values.Count; i++)
                    {
                        // check type, if type is special type.. i.e. date/time combo, decode the datatype string, otherwise decode base type string...
                        string value = string.Empty;
                        if (m_typeConverter.IsSpecialType((int)types[i]))
                        {
                            m_typeConverter.ConvertToTypeWithFormatInfo(LoadSpecialDataTypeInfo((int)types[i]), values[i], string.Empty, ref value);
                            driveInfos[i].Value = value;
                        }
                        else if (m_typeConverter.ConvertToType(values[i], (int)types[i], ref value))
                        {
                            driveInfos[i].Value = value;
                        }
                    }
                    return;
                }
            }
            else
            {
                for (int i = 0; i < mtrs.Count; i++)
                {
                    List<clsMtr> mtr = new List<clsMtr>();
                    mtr.Add(mtrs[i]);
                    if (m_extMsgIntf.GetVariables(mtr, out types, out values))
                    {
                        string value = string.Empty;

                        // check type, if type is special type.. i.e. date/time combo, decode the datatype string, otherwise decode base type string...
                        if (m_typeConverter.IsSpecialType((int)types[0]))
                        {
                            m_typeConverter.ConvertToTypeWithFormatInfo(LoadSpecialDataTypeInfo((int)types[0]), values[0], string.Empty, ref value);
                            driveInfos[i].Value = value;
                        }
                        else if (m_typeConverter.ConvertToType(values[0], (int)types[0], ref value))
                        {
                            driveInfos[i].Value = value;
                        }
                    }
                    else
                    {
                        // Only the per-item path marks failures.
                        driveInfos[i].FailedToRead = true;
                    }
                }
            }
        }

        /// <summary>
        /// Reads several variables into values, replacing the list. Special types are always added,
        /// formatted with their format info; other types are added only when conversion succeeds.
        /// Success requires one value per request, so with six requests and one failed conversion
        /// only five values remain and the result is false.
        /// </summary>
        public bool ReadMultipleValuesFromDrive(List<clsMtr> MTRs, ref List<string> values)
        {
            values = new List<string>();
            List<IECDataTypes> types = new List<IECDataTypes>();
            List<byte[]> rawValues = new List<byte[]>();

            if (m_extMsgIntf.GetVariables(MTRs, out types, out rawValues))
            {
                for (int i = 0; i < rawValues.Count; i++)
                {
                    // check type, if type is special type.. i.e. date/time combo, decode the datatype string, otherwise decode base type string...
                    string value = string.Empty;
                    if (m_typeConverter.IsSpecialType((int)types[i]))
                    {
                        m_typeConverter.ConvertToTypeWithFormatInfo(LoadSpecialDataTypeInfo((int)types[i]), rawValues[i], string.Empty, ref value);
                        values.Add(value);
                    }
                    else if (m_typeConverter.ConvertToType(rawValues[i], (int)types[i], ref value))
                    {
                        values.Add(value);
                    }
                }

                if (values.Count == MTRs.Count)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// With HMIDebug on, adds a header event and then one event per HMI counter row, built from
        /// the row's first two columns.
        /// </summary>
        public void DebugPrint()
        {
            if (HMIDebug)
            {
                AddEvent(new RendaNia.EventReporting.DCTEvent("HMICounters:", m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.INFORMATION));
                DataTable counters = m_HMI.GetCounters();
                foreach (DataRow row in counters.Rows)
                {
                    AddEvent(new RendaNia.EventReporting.DCTEvent(row[0].ToString() + " " + row[1].ToString(), m_drive.DriveName, RendaNia.EventReporting.DCTEvent.EventType.INFORMATION));
                }
            }
        }

        /// <summary>
        /// Returns null when no HMI object was given at construction.
        /// </summary>
        public DataTable GetHMICounters()
        {
            if (m_HMI != null)
            {
                return m_HMI.GetCounters();
            }
            return null;
        }

        /// <summary>
        /// The counter number is cast to HMIMain.DiagnosticCounter without a range check. Returns 0
        /// when there is no HMI object.
        /// </summary>
        public UInt32 GetHMICounter(int counter)
        {
            if (m_HMI != null)
            {
                return m_HMI.GetCounter((HMIMain.DiagnosticCounter)counter);
            }
            return 0;
        }

        /// <summary>
        /// The HMI object given at construction, or null when there was none.
        /// </summary>
        public HMI.HMIMain HMICommunication
        {
            get
            {
                return m_HMI;
            }
        }
        #endregion public functions
    }
    #endregion DriveCommunication class
}
