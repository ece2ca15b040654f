/*
 * Maps fixed index table numbers to lists of ID, type and index entries, and finds the list for a
 * scanned device through the supported device list. Tables starts empty, so lookups return null
 * until lists are added under matching numbers.
 */
using System;
using System.Collections.Generic;
using DeviceScan;

namespace DCTDomain
{
    /// <summary>
    /// Placed in DCTDomain because of the depency on DeviceScan
    /// </summary>
    public static class FixedIDIndexPairDictionary
    {
        public static Dictionary<int, List<FixedIDIndexPair>> Tables { get; private set; }

        static FixedIDIndexPairDictionary()
        {
            Tables = new Dictionary<int, List<FixedIDIndexPair>>();
        }

        /// <summary>
        /// Checks each supported device with the same MCode and device type, and returns the table
        /// of the first one whose table number is set and present in Tables. Otherwise it returns
        /// null.
        /// </summary>
        public static List<FixedIDIndexPair> GetPairs(TargetInfo device)
        {
            foreach (DeviceScan.DeviceIdentification dev in DeviceList.SupportedDevices)
            {
                if (dev.MCode == device.MCode && dev.DeviceType == device.DeviceType)
                {
                    if (dev.FixedIndexTableNumber != null) //Will only have value in custom dpr.
                    {
                        if(Tables.ContainsKey((int)dev.FixedIndexTableNumber))
                        {
                            return Tables[(int)dev.FixedIndexTableNumber];
                        }
                    }
                }
            }
            return null;
        }
    }

    public class FixedIDIndexPair
    {
        public uint ID
        {
            get;
            set;
        }

        public char Type
        {
            get;
            set;
        }

        public string Index
        {
            get;
            set;
        }
    }
}
