/*
 * Returns the names of I/O device patterns in device tree 1 whose rack class is Series3 or
 * Series4, sorted with the default string comparison.
 */
using System;
using System.Collections.Generic;
using Zenvatix.Apps.Simplified.Model.DevicePatterns;

namespace Zenvatix.Apps.ConfigToCode.SimplSupport
{
    static class ProcessorHelper
    {
        public static List<string> GetProcessors( DevicePatternLibrary devices )
        {
            List<string> processors = new List<string>();

            foreach(DevicePattern dev in devices.DeviceList)
            {
                if( dev.DevType == DevicePattern.DeviceType.IoDevice  &&  dev.DeviceTree == 1 )
                {
                    if (dev.RackClass == DevicePattern.Series.Series3 || dev.RackClass == DevicePattern.Series.Series4)
                    {
                        processors.Add(dev.Name);
                    }
                }
            }

            // Duplicate names are kept, and slot patterns are never included.
            processors.Sort();

            return processors;
        }
    }
}
