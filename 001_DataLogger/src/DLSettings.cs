/*
 * Loads, checks, describes and saves a data-logger setup made of recorded signals, trigger entries
 * and a config. DLSettings is built from a VDBFile, or from bytes wrapped in one, whose DL_SIGNALS
 * and DL_TRIGGERS tables become DLSignal and DLTrigger objects and whose DL_CONFIG table becomes a
 * DLConfig. GetAsDataSet reverses this, so GetAsVDB and GetAsBinary can write the current state
 * back out. Trigger entries are read partly by slot position and partly by category.
 * ValidateTriggerConditions checks the slot layout against Config.Operator, and GetTriggerAsString
 * renders a readable expression only after that check passes. The constant helpers locate the
 * first and second Constant entries to rescale or round them in place.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;

using FileHandler;

#endregion

namespace DataLogger
{
    #region Enums

    public enum TriggerMode
    {
        Single,
        Auto
    }

    /// <summary>
    /// The last two members are range operators that need two bounds, so ValidateTriggerConditions
    /// refuses them when only two trigger entries exist, and GetTriggerAsString formats each one on
    /// its own branch.
    /// </summary>
    public enum OperatorType
    {
        GreaterOrEqual,
        GreaterThan,
        LessOrEqual,
        LessThan,
        Equal,
        Different,
        Rising,
        Falling,
        /// <summary>
        /// GetTriggerAsString renders this operator by substituting the trigger signal for the x
        /// placeholder in Config.OperatorStr.
        /// </summary>
        LessThanOneAndGreaterThanTwo,
        /// <summary>
        /// GetTriggerAsString renders this operator with a fixed pattern, first bound &lt; signal
        /// || signal &lt; second bound, rather than with Config.OperatorStr.
        /// </summary>
        GreaterThanOneOrLessThanTwo
    }

    public enum OverWriteType
    {
        Yes,
        No
    }

    public enum MemoryType
    {
        RAM,
        Flash
    }

    /// <summary>
    /// Members are stored by numeric value as the Category byte in table rows, with NotUsed as 0
    /// through BitMask as 7, so reordering or inserting members changes how saved files are read.
    /// </summary>
    public enum SignalCategoryType
    {
        NotUsed,
        VariableName,
        MTR,
        ID,
        RAM,
        Constant,
        FaultID,
        BitMask
    }

    #endregion

    #region DataLog Settings

    /// <summary>
    /// Owns the signal list, the trigger list and the config. The properties hand out the live
    /// objects rather than copies, so a caller's edits change what is later validated, rendered and
    /// saved.
    /// </summary>
    public class DLSettings
    {
        #region Table and Column name constants
        /// <summary>
        /// Name of DLSignals table
        /// </summary>
        private const string m_signalTableName = "DL_SIGNALS";
        /// <summary>
        /// Name of DLTriggers table
        /// </summary>
        private const string m_triggersTableName = "DL_TRIGGERS";
        /// <summary>
        /// Name of DLConfig table
        /// </summary>
        private const string m_configTableName = "DL_CONFIG";
        /// <summary>
        /// Signal column name in DLSignals and DLTriggers
        /// </summary>
        private const string m_signalColumnName = "Signal";
        /// <summary>
        /// Category column name in DLSignals and DLTriggers
        /// </summary>
        private const string m_categoryColumnName = "Category";
        /// <summary>
        /// Comment column name in DLSignals and DLTriggers
        /// </summary>
        private const string m_commentColumnName = "Comment";
        #endregion Table and Column name constants

        #region Properties
        /// <summary>
        /// Holds and returns list of dl signals
        /// </summary>
        private List<DLSignal> m_signals = new List<DLSignal>();
        /// <summary>
        /// GetAsDataSet writes these entries in list order, and parsing rebuilds them in table row
        /// order.
        /// </summary>
        public List<DLSignal> Signals
        {
            get { return m_signals; }
            set { m_signals = value; }
        }

        /// <summary>
        /// Holds and returns list of dl trigger conditions
        /// </summary>
        private List<DLTrigger> m_triggers = new List<DLTrigger>();
        /// <summary>
        /// Order is meaningful: slot 0 is the watched value or a fault, slots 1 and 2 are compare
        /// values, and slot 3 may only be a fault.
        /// </summary>
        public List<DLTrigger> Triggers
        {
            get { return m_triggers; }
            set { m_triggers = value; }
        }

        /// <summary>
        /// Holds and returns dl config settings
        /// </summary>
        private DLConfig m_config = new DLConfig();
        /// <summary>
        /// Supplies Operator and OperatorStr to validation and string building, and its table is
        /// saved under the DL_CONFIG name.
        /// </summary>
        public DLConfig Config
        {
            get { return m_config; }
            set { m_config = value; }
        }
        #endregion Properties

        #region C'Tors
        /// <summary>
        /// C'Tor
        /// </summary>
        public DLSettings()
        {
        }

        /// <summary>
        /// C'Tor
        /// </summary>
        /// <param name="file"></param>
        public DLSettings(VDBFile file)
        {
            // The lists were already created by the field initializers, which run before this
            // body, and any parse failure leaves the constructor as an ArgumentException.
            ParseSettingsFromVDB(file);
        }

        /// <summary>
        /// The bytes are wrapped in a VDBFile and then go through the same parsing path as the
        /// VDBFile constructor.
        /// </summary>
        public DLSettings(byte[] file)
            : this(new VDBFile(file))
        {
        }
        #endregion C'Tors

        #region Methods
        /// <summary>
        /// A new DataSet is built on each call, so the result reflects the lists as they are at
        /// that moment.
        /// </summary>
        public VDBFile GetAsVDB()
        {
            return new VDBFile(GetAsDataSet());
        }

        public byte[] GetAsBinary()
        {
            return new VDBFile(GetAsDataSet()).GetAsBinary();
        }

        /// <summary>
        /// Validate the trigger condition
        /// </summary>
        /// <returns></returns>
        public DLFacadeReturn ValidateTriggerConditions()
        {
            // Rejecting an empty or null list here protects the index accesses below, which assume
            // that slot 0 exists.
            if (this.m_triggers == null || this.m_triggers.Count == 0)
            {
                return new DLFacadeReturn(false, new ArgumentException("No triggers defined!"));
            }

            // Slot 0 decides the shape of the trigger. A FaultID in slot 0 is a complete trigger
            // on its own, and no later entry is inspected. NotUsed, Constant or BitMask cannot be
            // the watched value.
            switch (this.m_triggers[0].ActualCategory)
            {
                case SignalCategoryType.NotUsed:
                case SignalCategoryType.Constant:
                case SignalCategoryType.BitMask:
                    return new DLFacadeReturn(false, new ArgumentException("Invalid 1st trigger category!"));

                case SignalCategoryType.FaultID:
                    return new DLFacadeReturn(true);
                case SignalCategoryType.VariableName:
                case SignalCategoryType.ID:
                case SignalCategoryType.RAM:
                case SignalCategoryType.MTR:
                // Category bytes without a named member also land here and are treated as a
                // watched signal.
                default:
                    // A watched signal needs at least one compare value in slot 1.
                    if (this.m_triggers.Count == 1)
                    {
                        return new DLFacadeReturn(false, new ArgumentException("No compare value defined"));
                    }

                    if (this.m_triggers[1].ActualCategory != SignalCategoryType.BitMask &&
                        this.m_triggers[1].ActualCategory != SignalCategoryType.Constant)
                    {
                        return new DLFacadeReturn(false, new ArgumentException("Invalid first compare value."));
                    }
                    // With exactly two entries there is no second bound. Example: [VariableName,
                    // Constant] with GreaterThan passes, while the same list with a range operator
                    // fails.
                    if (this.m_triggers.Count == 2)
                    {
                        if (Config.Operator == OperatorType.GreaterThanOneOrLessThanTwo || Config.Operator == OperatorType.LessThanOneAndGreaterThanTwo)
                        {
                            return new DLFacadeReturn(false, new ArgumentException("Invalid operator defined!"));
                        }
                        else
                        {
                            return new DLFacadeReturn(true);
                        }
                    }

                    // Slot 2 may be a second bound, a mask, or a FaultID that adds an OR'ed fault
                    // test.
                    if (this.m_triggers[2].ActualCategory != SignalCategoryType.BitMask &&
                        this.m_triggers[2].ActualCategory != SignalCategoryType.Constant &&
                        this.m_triggers[2].ActualCategory != SignalCategoryType.FaultID)
                    {
                        return new DLFacadeReturn(false, new ArgumentException("Invalid second compare value."));
                    }

                    // Only one mask is allowed, since GetTriggerBitMask and the rendered string
                    // use just the first BitMask entry.
                    if (this.m_triggers[1].ActualCategory == SignalCategoryType.BitMask &&
                        this.m_triggers[2].ActualCategory == SignalCategoryType.BitMask)
                    {
                        return new DLFacadeReturn(false, new ArgumentException("Two bit masks defined"));
                    }

                    // Range operators compare against two numeric bounds, so a BitMask in either
                    // bound slot, or a FaultID in place of the second bound, is rejected.
                    if (Config.Operator == OperatorType.GreaterThanOneOrLessThanTwo || Config.Operator == OperatorType.LessThanOneAndGreaterThanTwo)
                    {
                        if (this.m_triggers[1].ActualCategory == SignalCategoryType.BitMask || this.m_triggers[2].ActualCategory == SignalCategoryType.BitMask ||
                            this.m_triggers[2].ActualCategory == SignalCategoryType.FaultID)
                        {
                            return new DLFacadeReturn(false, new ArgumentException("Invalid operator defined!"));
                        }
                    }


                    // A three-entry list has now been fully checked.
                    if (this.m_triggers.Count == 3)
                    {
                        return new DLFacadeReturn(true);
                    }

                    // Only index 3 is inspected beyond this point. A fifth or later entry is never
                    // checked, so its category does not affect the result.
                    if (this.m_triggers[3].ActualCategory != SignalCategoryType.FaultID)
                    {
                        return new DLFacadeReturn(false,
                            new ArgumentException("Invalid 4th trigger condition category. Only fault allowed."));
                    }
                    
                    
                    
                    return new DLFacadeReturn(true);
            }
        }

        /// <summary>
        /// get parsed DataLog's triggering condition
        /// </summary>
        /// <returns></returns>
        public string GetTriggerAsString()
        {
            string result = string.Empty;
            // An invalid trigger list yields an empty string rather than an error.
            if (ValidateTriggerConditions().OperationSuccessful)
            {
                string trigger = string.Empty;
                // ID, MTR and RAM signals are wrapped in a prefix such as ID(...), while any other
                // category shows the bare signal name.
                if (this.m_triggers[0].ActualCategory == SignalCategoryType.ID)
                {
                    trigger = "ID(" + this.m_triggers[0].Signal + ")";
                }
                else if (this.m_triggers[0].ActualCategory == SignalCategoryType.MTR)
                {
                    trigger = "M:T:R(" + this.m_triggers[0].Signal + ")";
                }
                else if (this.m_triggers[0].ActualCategory == SignalCategoryType.RAM)
                {
                    trigger = "RAM(" + this.m_triggers[0].Signal + ")";
                }
                else
                {
                    trigger = this.m_triggers[0].Signal;
                }
                // These helpers search by category, not by slot. For example, the first Constant
                // is the first bound wherever it sits, and with a FaultID in slot 0,
                // GetTriggerFault returns slot 0's signal.
                string firstCompare = GetTriggerFirstCompare();
                string secondCompare = GetTriggerSecondCompare();
                // This string is built even when no fault exists, but it is used only when slot 0
                // is a FaultID or when GetTriggerFault finds one.
                string faultId = "Fault ID == " + GetTriggerFault();
                string bitMask = GetTriggerBitMask();
                if (this.m_triggers[0].ActualCategory == SignalCategoryType.FaultID)
                {
                    result = faultId;
                }
                else
                {
                    if (Config.Operator == OperatorType.GreaterThanOneOrLessThanTwo)
                    {
                        // Example: bounds "10" and "90" with trigger Speed give "10 < Speed ||
                        // Speed < 90".
                        result = firstCompare + " < " + trigger + " || " + trigger + " < " + secondCompare;
                        if (GetTriggerFault() != string.Empty)
                        {
                            result = result + " || " + faultId;
                        }
                    }
                    else if (Config.Operator == OperatorType.LessThanOneAndGreaterThanTwo)
                    {
                        // Every x in OperatorStr is replaced by the trigger name padded with
                        // spaces, and the two bounds are placed on either side of the result.
                        result = firstCompare + " " + Config.OperatorStr.Replace("x"," " + trigger + " ") + " " + secondCompare;

                        if (GetTriggerFault() != string.Empty)
                        {
                            result = result + " || " + faultId;
                        }
                    }
                    else
                    {
                        // Example: trigger Status with mask 0x0F and first compare 3 gives "Status
                        // & 0x0F", then OperatorStr, then "3". The second Constant is not shown on
                        // this branch.
                        if (bitMask != string.Empty)
                        {
                            result = trigger + " & " + bitMask + " " + Config.OperatorStr + " " + firstCompare;
                        }
                        else
                        {
                            result = trigger + " " + Config.OperatorStr + " " + firstCompare;
                        }

                        // A fault is appended as an OR alternative to the signal condition.
                        if (GetTriggerFault() != string.Empty)
                        {
                            result = result + " || " + faultId;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Return trigger variable signal
        /// </summary>
        /// <returns></returns>
        public DLTrigger TriggerVariable
        {
            get
            {
                // Returns the first signal-kind entry in list order, not necessarily slot 0. The
                // result is null when the list holds only faults, constants or masks.
                foreach (DLTrigger item in Triggers)
                {
                    switch (item.ActualCategory)
                    {
                        case SignalCategoryType.VariableName:
                        case SignalCategoryType.MTR:
                        case SignalCategoryType.ID:
                        case SignalCategoryType.RAM:
                            return item;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Validate constants in trigger condition for give data type
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public bool ValidateTriggerConstants(int dataType)
        {
            // Checks only that each present constant converts to IEC type dataType. The converted
            // bytes are discarded, a missing constant counts as valid, and any exception yields
            // false.
            CommUtils.IECTypeConverter typeConverter = new CommUtils.IECTypeConverter();

            string firstCompare = GetTriggerFirstCompare();
            string secondCompare = GetTriggerSecondCompare();

            byte[] result = null;
            try
            {
                if (firstCompare != string.Empty)
                {
                    if (!typeConverter.ConvertToType(firstCompare, dataType, ref result))
                    {
                        return false;
                    }
                }
                if (secondCompare != string.Empty)
                {
                    if (!typeConverter.ConvertToType(secondCompare, dataType, ref result))
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Convert trigger constants to REAL4 type
        /// </summary>
        /// <param name="firstBefore"></param>
        /// <param name="firstAfter"></param>
        /// <param name="secondBefore"></param>
        /// <param name="secondAfter"></param>
        public void ConvertConstantsToREAL4(out string firstBefore, out string firstAfter, out string secondBefore, out string secondAfter)
        {
            // The before and after values start out equal, and an after value changes only when
            // its text parses as a double (using the current culture).
            firstBefore = firstAfter = GetTriggerFirstCompare();
            secondBefore = secondAfter = GetTriggerSecondCompare();
            double compare = 0;
            try
            {
                if (firstBefore != string.Empty)
                {
                    if (double.TryParse(firstBefore, out compare))
                    {
                        // Example: "1.23456" becomes 12345.6, and F0 formatting rounds it to
                        // "12346", so digits past the fourth decimal are lost.
                        compare *= 10000;

                        firstAfter = compare.ToString("F0");
                        // The scaled text is written back into the trigger entry, so calling this
                        // twice scales the value twice. ConvertConstantsFromREAL4 divides by the
                        // same factor.
                        SetTriggerFirstCompare(firstAfter);
                    }
                }
                // The second bound is handled independently, so a parse failure on the first does
                // not stop the second.
                if (secondBefore != string.Empty)
                {
                    if (double.TryParse(secondBefore, out compare))
                    {
                        compare *= 10000;

                        secondAfter = compare.ToString("F0");
                        SetTriggerSecondCompare(secondAfter);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Remove decimals from constant values
        /// </summary>
        /// <param name="firstBefore"></param>
        /// <param name="firstAfter"></param>
        /// <param name="secondBefore"></param>
        /// <param name="secondAfter"></param>
        public void RemoveConstantDesimals(out string firstBefore, out string firstAfter, out string secondBefore, out string secondAfter)
        {
            // Example: "3.7" becomes "4". Text that does not parse is left unchanged, and its
            // after value equals its before value.
            firstBefore = firstAfter = GetTriggerFirstCompare();
            secondBefore = secondAfter = GetTriggerSecondCompare();
            double compare = 0;
            try
            {
                if (firstBefore != string.Empty)
                {
                    if (double.TryParse(firstBefore, out compare))
                    {
                        firstAfter = compare.ToString("F0");
                        SetTriggerFirstCompare(firstAfter);
                    }
                }
                if (secondBefore != string.Empty)
                {
                    if (double.TryParse(secondBefore, out compare))
                    {
                        secondAfter = compare.ToString("F0");
                        SetTriggerSecondCompare(secondAfter);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Convert constants from real4 type
        /// </summary>
        public void ConvertConstantsFromREAL4()
        {
            // Example: "12346" becomes 1.2346 and is written back as "1.2346". A round trip
            // through ConvertConstantsToREAL4 is therefore exact only up to four decimals.
            string firstCompare = GetTriggerFirstCompare();
            string secondCompare = GetTriggerSecondCompare();
            double compare = 0;

            try
            {
                if (firstCompare != string.Empty)
                {
                    if (double.TryParse(firstCompare, out compare))
                    {
                        compare /= 10000;

                        firstCompare = compare.ToString();

                        SetTriggerFirstCompare(firstCompare);
                    }
                }
                
                if (secondCompare != string.Empty)
                {
                    if (double.TryParse(secondCompare, out compare))
                    {
                        compare /= 10000;

                        secondCompare = compare.ToString();

                        SetTriggerSecondCompare(secondCompare);
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        #region Private Functions

        /// <summary>
        /// Bit mask
        /// </summary>
        /// <returns></returns>
        private string GetTriggerBitMask()
        {
            // Returns the first BitMask entry, or an empty string when none exists. Callers treat
            // the empty string as "no mask".
            foreach (DLTrigger item in this.m_triggers)
            {
                if (item.ActualCategory == SignalCategoryType.BitMask)
                {
                    return item.Signal;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Fault enum name
        /// </summary>
        /// <returns></returns>
        private string GetTriggerFault()
        {
            // Returns the first FaultID entry in list order, which is slot 0 when the trigger is
            // fault-only.
            foreach (DLTrigger item in this.m_triggers)
            {
                if (item.ActualCategory == SignalCategoryType.FaultID)
                {
                    return item.Signal;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// First compare value
        /// </summary>
        /// <returns></returns>
        private string GetTriggerFirstCompare()
        {
            // Returns the first Constant entry in list order, or an empty string when none exists.
            foreach (DLTrigger item in this.m_triggers)
            {
                if (item.ActualCategory == SignalCategoryType.Constant)
                {
                    return item.Signal;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Sets the first constant compare value
        /// </summary>
        /// <param name="value"></param>
        private void SetTriggerFirstCompare(string value)
        {
            // Only the first Constant is changed. Nothing happens when no Constant exists.
            foreach (DLTrigger item in this.m_triggers)
            {
                if (item.ActualCategory == SignalCategoryType.Constant)
                {
                    item.Signal = value;
                    return;
                }
            }
        }

        /// <summary>
        /// Second compare value
        /// </summary>
        /// <returns></returns>
        private string GetTriggerSecondCompare()
        {
            // Counts Constant entries and returns the second one. Example: [Var, Constant "5",
            // Constant "9"] gives "9", while a list with only one Constant gives an empty string,
            // meaning no second bound.
            bool foundFirst = false;
            foreach (DLTrigger item in this.m_triggers)
            {
                if (item.ActualCategory == SignalCategoryType.Constant)
                {
                    if (foundFirst == true)
                    {
                        return item.Signal;
                    }
                    foundFirst = true;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Sets the second constant compare value
        /// </summary>
        /// <param name="value"></param>
        private void SetTriggerSecondCompare(string value)
        {
            // Unlike the getter, this setter does not stop at the second Constant. Every Constant
            // after the first receives the value.
            bool foundFirst = false;
            foreach (DLTrigger item in this.m_triggers)
            {
                if (item.ActualCategory == SignalCategoryType.Constant)
                {
                    if (foundFirst == true)
                    {
                        item.Signal = value;
                    }
                    else
                    {
                        foundFirst = true;
                    }
                }
            }
        }

        /// <summary>
        /// Parses DLSettings out of the VDB file
        /// </summary>
        private void ParseSettingsFromVDB(VDBFile file)
        {
            // A missing table or column, or a category that Convert.ToByte cannot handle
            // (non-numeric or above 255), becomes an ArgumentException that carries only the
            // original message.
            try
            {
                DLSignal sigTemp;
                foreach (DataRow item in file.FileContent.Tables[m_signalTableName].Rows)
                {
                    // Entries are appended to the lists, which the constructor has just created
                    // empty.
                    sigTemp = new DLSignal(item[m_signalColumnName].ToString(), Convert.ToByte(item[m_categoryColumnName]),
                        item[m_commentColumnName].ToString());
                    m_signals.Add(sigTemp);
                }

                DLTrigger trigTemp;
                foreach (DataRow item in file.FileContent.Tables[m_triggersTableName].Rows)
                {
                    trigTemp = new DLTrigger(item[m_signalColumnName].ToString(), Convert.ToByte(item[m_categoryColumnName]),
                        item[m_commentColumnName].ToString());
                    m_triggers.Add(trigTemp);
                }

                m_config = new DLConfig(file.FileContent.Tables[m_configTableName]);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Failed to parse settings from VDB-file. " + ex.Message);
            }
        }

        /// <summary>
        /// Converts DLSettings object to DataSet
        /// </summary>
        /// <returns></returns>
        public DataSet GetAsDataSet()
        {   
            // Columns.Add with a name only creates string columns, so the category byte is stored
            // as text such as "3". Convert.ToByte in ParseSettingsFromVDB turns it back into a
            // byte on reload.
            DataSet ds = new DataSet();

            DataTable signals = new DataTable(m_signalTableName);

            signals.Columns.Add(m_signalColumnName);
            signals.Columns.Add(m_categoryColumnName);
            signals.Columns.Add(m_commentColumnName);

            DataRow row;
            foreach (DLSignal item in m_signals)
            {
                row = signals.NewRow();
                row[m_signalColumnName] = item.Signal;
                row[m_categoryColumnName] = (byte)item.ActualCategory;
                row[m_commentColumnName] = item.Comment;
                signals.Rows.Add(row);
            }
            ds.Tables.Add(signals);

            DataTable triggers = new DataTable(m_triggersTableName);

            triggers.Columns.Add(m_signalColumnName);
            triggers.Columns.Add(m_categoryColumnName);
            triggers.Columns.Add(m_commentColumnName);

            foreach (DLTrigger item in m_triggers)
            {
                row = triggers.NewRow();
                row[m_signalColumnName] = item.Signal;
                row[m_categoryColumnName] = (byte)item.ActualCategory;
                row[m_commentColumnName] = item.Comment;
                triggers.Rows.Add(row);
            }
            ds.Tables.Add(triggers);

            // The config table is renamed so that ParseSettingsFromVDB can find it by the
            // DL_CONFIG name.
            DataTable dtConfig = m_config.GetAsDataTable();
            dtConfig.TableName = m_configTableName;
            ds.Tables.Add(dtConfig);

            return ds;
        }
        #endregion
        #endregion Methods
    }
    #endregion DataLog Settings

    #region DataLog Signal

    /// <summary>
    /// One recorded signal: its name, a raw category byte and a free-text comment.
    /// </summary>
    public class DLSignal
    {
        private byte m_category;

        public string Signal
        {
            get;
            set;
        }

        /// <summary>
        /// Reading is private, so outside code sees the category only as ActualCategory.
        /// </summary>
        public byte Category
        {
            private get { return m_category; }
            set { m_category = value; }
        }

        public string Comment
        {
            get;
            set;
        }

        /// <summary>
        /// True when Comment contains the substring "DCT". The check is an ordinal, case-sensitive
        /// match.
        /// </summary>
        public bool FromDCT
        {
            get
            {
                return Comment.Contains("DCT");
            }
        }

        /// <summary>
        /// The cast is not range-checked, so a byte such as 9 yields an unnamed SignalCategoryType
        /// value instead of failing.
        /// </summary>
        public SignalCategoryType ActualCategory
        {
            get { return (SignalCategoryType)Category; }
        }

        /// <summary>
        /// Lets callers pass the enum, which is stored as its byte value.
        /// </summary>
        public DLSignal(string signal, SignalCategoryType category, string comment)
            : this(signal, (byte)category, comment)
        {
        }

        public DLSignal(string signal, byte category, string comment)
        {
            this.Signal = signal;
            this.Category = category;
            this.Comment = comment;
        }
    }
    #endregion DataLog Signal
}
