/*
 * Holds the business-wide settings, which here are only the list of synchronizer libraries.
 */
using System.Collections.Generic;
using CORE.Synchronizing;

namespace CORE.Settings
{
    public class AllBusinessSetting
    {
        public List<SynchronizerInfo> Synchronizers { get; set; }
    }
}
