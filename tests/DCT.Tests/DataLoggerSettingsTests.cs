/*
 * Checks the data logger's DLSettings. Triggers built from "Category:Signal" strings must
 * validate, with a fixed message for each refusal, and must write out as a readable rule. Trigger
 * constants are checked against an IEC type, rescaled for REAL4 and stripped of decimals. Settings
 * must come back unchanged through their binary bytes, damaged bytes must raise ArgumentException,
 * and captured raw values must decode by IEC type.
 */
using System;
using System.Data;
using System.Linq;
using DataLogger;
using FileHandler;
using Xunit;

namespace DCT.Tests
{
    public class DataLoggerSettingsTests
    {
        // Each trigger is written "Category:Signal".
        private static DLSettings Settings(OperatorType op, params string[] triggers)
        {
            DLSettings settings = new DLSettings();
            settings.Config.Operator = op;
            foreach (string trigger in triggers)
            {
                // A split count of 2 keeps any later colons in the signal, so "MTR:4:2:1" gives
                // category MTR and signal "4:2:1".
                string[] parts = trigger.Split(new[] { ':' }, 2);
                // Enum.Parse throws on a category name that SignalCategoryType lacks, and the
                // category goes into DLTrigger as a byte.
                SignalCategoryType category = (SignalCategoryType)Enum.Parse(typeof(SignalCategoryType), parts[0]);
                settings.Triggers.Add(new DLTrigger(parts[1], (byte)category, "DCT"));
            }
            return settings;
        }

        [Theory]
        [InlineData(OperatorType.GreaterThan, "Speed > 100", "VariableName:Speed", "Constant:100")]
        [InlineData(OperatorType.Equal, "ID(5) & 0xFF == 3", "ID:5", "BitMask:0xFF", "Constant:3")]
        [InlineData(OperatorType.LessThanOneAndGreaterThanTwo, "10 > M:T:R(4:2:1) > 5", "MTR:4:2:1", "Constant:10", "Constant:5")]
        [InlineData(OperatorType.GreaterThanOneOrLessThanTwo, "10 < RAM(0x20) || RAM(0x20) < 20 || Fault ID == 7", "RAM:0x20", "Constant:10", "Constant:20", "FaultID:7")]
        [InlineData(OperatorType.Different, "Speed != 0 || Fault ID == 9", "VariableName:Speed", "Constant:0", "FaultID:9")]
        [InlineData(OperatorType.Rising, "Fault ID == 12", "FaultID:12")]
        public void ValidTriggerRuleIsWrittenAsText(OperatorType op, string expected, params string[] triggers)
        {
            DLSettings settings = Settings(op, triggers);

            Assert.True(settings.ValidateTriggerConditions().OperationSuccessful);
            Assert.Equal(expected, settings.GetTriggerAsString());
            // TriggerVariable is expected to be the first trigger, except in a rule that starts
            // with a fault ID, where it is null.
            Assert.Equal(triggers[0].StartsWith("FaultID") ? null : settings.Triggers[0], settings.TriggerVariable);
        }

        [Theory]
        [InlineData(OperatorType.Equal, "No triggers defined!")]
        [InlineData(OperatorType.Equal, "Invalid 1st trigger category!", "Constant:1", "VariableName:Speed")]
        [InlineData(OperatorType.Equal, "No compare value defined", "VariableName:Speed")]
        [InlineData(OperatorType.Equal, "Invalid first compare value.", "VariableName:Speed", "FaultID:3")]
        [InlineData(OperatorType.LessThanOneAndGreaterThanTwo, "Invalid operator defined!", "VariableName:Speed", "Constant:1")]
        [InlineData(OperatorType.Equal, "Invalid second compare value.", "VariableName:Speed", "Constant:1", "MTR:1:2:3")]
        [InlineData(OperatorType.Equal, "Two bit masks defined", "VariableName:Speed", "BitMask:1", "BitMask:2")]
        [InlineData(OperatorType.GreaterThanOneOrLessThanTwo, "Invalid operator defined!", "VariableName:Speed", "Constant:1", "BitMask:2")]
        [InlineData(OperatorType.GreaterThanOneOrLessThanTwo, "Invalid operator defined!", "VariableName:Speed", "Constant:1", "FaultID:2")]
        [InlineData(OperatorType.Equal, "Invalid 4th trigger condition category. Only fault allowed.", "VariableName:Speed", "BitMask:1", "Constant:2", "Constant:3")]
        public void InvalidTriggerRuleIsRefusedWithItsMessage(OperatorType op, string message, params string[] triggers)
        {
            DLSettings settings = Settings(op, triggers);

            DLFacadeReturn result = settings.ValidateTriggerConditions();

            Assert.False(result.OperationSuccessful);
            Assert.IsType<ArgumentException>(result.Error);
            Assert.Equal(message, result.Error.Message);
            // A refused rule writes out as empty text.
            Assert.Equal(string.Empty, settings.GetTriggerAsString());
        }

        [Theory]
        [InlineData(3, true, "1000", "-2000")]
        [InlineData(2, false, "100", "200")]     // second constant does not fit a SINT
        [InlineData(3, false, "1.5", "2")]       // no decimals in an INT
        [InlineData(8, true, "1.5", "")]         // a missing second constant is not checked
        public void TriggerConstantsAreCheckedAgainstTheDataType(int iecType, bool fits, string first, string second)
        {
            DLSettings settings = second.Length == 0
                ? Settings(OperatorType.Equal, "VariableName:Speed", "Constant:" + first)
                : Settings(OperatorType.LessThanOneAndGreaterThanTwo, "VariableName:Speed", "Constant:" + first, "Constant:" + second);

            // Only the constants are checked here, never the variable; an empty second argument
            // builds a one-constant Equal rule.
            Assert.Equal(fits, settings.ValidateTriggerConstants(iecType));
        }

        [Fact]
        public void TriggerConstantsAreRescaledForReal4AndRounded()
        {
            DLSettings settings = Settings(OperatorType.LessThanOneAndGreaterThanTwo, "VariableName:Speed", "Constant:1.23456", "Constant:abc");
            string firstBefore, firstAfter, secondBefore, secondAfter;

            // Triggers[1] is the first constant because Triggers[0] is the variable. REAL4 scales
            // by 10000 and rounds, so 1.23456 becomes 12345.6 and then 12346, while the
            // non-numeric "abc" passes through unchanged.
            settings.ConvertConstantsToREAL4(out firstBefore, out firstAfter, out secondBefore, out secondAfter);
            Assert.Equal(new[] { "1.23456", "12346", "abc", "abc" }, new[] { firstBefore, firstAfter, secondBefore, secondAfter });
            Assert.Equal("12346", settings.Triggers[1].Signal);

            settings.ConvertConstantsFromREAL4();
            // Converting back divides by 10000: 12346 becomes 1.2346, so the fifth decimal lost in
            // the round is gone for good.
            Assert.Equal("1.2346", settings.Triggers[1].Signal);

            settings.RemoveConstantDesimals(out firstBefore, out firstAfter, out secondBefore, out secondAfter);
            // Removing decimals turns 1.2346 into "1" and writes it back into the trigger, while
            // "abc" stays as it is.
            Assert.Equal(new[] { "1.2346", "1" }, new[] { firstBefore, firstAfter });
            Assert.Equal("1", settings.Triggers[1].Signal);
            Assert.Equal("abc", settings.Triggers[2].Signal);
        }

        [Fact]
        public void SettingsReadBackFromTheirBytes()
        {
            DLSettings settings = Settings(OperatorType.LessThanOneAndGreaterThanTwo, "VariableName:Speed", "Constant:10", "Constant:5", "FaultID:7");
            settings.Signals.Add(new DLSignal("Speed", SignalCategoryType.VariableName, "DCT speed"));
            settings.Signals.Add(new DLSignal("4:2:1", SignalCategoryType.MTR, null));
            settings.Config.Mode = TriggerMode.Auto;
            settings.Config.OverWrite = OverWriteType.No;
            settings.Config.Memory = MemoryType.Flash;
            settings.Config.BufferCount = 4;
            settings.Config.PostTriggerCycles = 250;

            // Round trip: GetAsBinary gives the bytes, and the byte constructor reads them back
            // into new settings.
            DLSettings read = new DLSettings(settings.GetAsBinary());

            // Each signal is compared as "Signal|category|comment"; VariableName and MTR come back
            // as 1 and 2, and the null comment comes back empty.
            Assert.Equal(new[] { "Speed|1|DCT speed", "4:2:1|2|" }, read.Signals.Select(s => s.Signal + "|" + (int)s.ActualCategory + "|" + s.Comment));
            Assert.Equal(settings.Triggers.Select(t => t.Signal + (int)t.ActualCategory), read.Triggers.Select(t => t.Signal + (int)t.ActualCategory));
            Assert.Equal(new object[] { TriggerMode.Auto, OperatorType.LessThanOneAndGreaterThanTwo, OverWriteType.No, MemoryType.Flash, (ushort)4, 250u },
                new object[] { read.Config.Mode, read.Config.Operator, read.Config.OverWrite, read.Config.Memory, read.Config.BufferCount, read.Config.PostTriggerCycles });
            Assert.Equal("10 > Speed > 5 || Fault ID == 7", read.GetTriggerAsString());
        }

        [Theory]
        [InlineData("garbage")]
        [InlineData("no config")]
        [InlineData("empty config")]
        [InlineData("bad operator")]
        [InlineData("bad category")]
        public void BytesThatAreNotASettingsFileAreRefused(string fault)
        {
            // Starts from a valid DataSet and breaks exactly one part, so each case tests a single
            // fault; VDBFile turns the damaged set into bytes.
            DataSet content = Settings(OperatorType.Equal, "VariableName:Speed", "Constant:1").GetAsDataSet();
            if (fault == "no config")
                content.Tables.Remove("DL_CONFIG");
            else if (fault == "empty config")
                content.Tables["DL_CONFIG"].Rows.Clear();
            else if (fault == "bad operator")
                content.Tables["DL_CONFIG"].Rows[0]["Operator"] = "42";
            else if (fault == "bad category")
                content.Tables["DL_TRIGGERS"].Rows[0]["Category"] = "x";
            byte[] bytes = fault == "garbage" ? new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 } : new VDBFile(content).GetAsBinary();

            Assert.Throws<ArgumentException>(() => new DLSettings(bytes));
        }

        [Theory]
        [InlineData(3, "38-FF", -200)]          // INT, little-endian
        [InlineData(6, "38-FF", 65336)]         // UINT
        [InlineData(10, "40-E2-01-00", 12.3456)] // REAL4 holds the value times 10000
        [InlineData(3, "FF", 0)]                // wrong length reads as 0
        public void CapturedValueDecodesFromRawBytes(ushort iecType, string hex, double expected)
        {
            StatusSignalValue value = new StatusSignalValue { IECType = iecType, Value = hex.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray() };

            // Values are compared to 6 decimal places.
            Assert.Equal(expected, value.ActualValue, 6);
        }
    }
}
