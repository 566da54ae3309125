/*
 * Records a system found offline, with its name, the moment Add noted it, and a next-notify time
 * that Add leaves at its default.
 */
using System;

namespace CORE.Synchronizer
{
    internal class OffLineSystems
    {
        public String Name { get; set; }
        public DateTime StartedStamp { get; set; }
        public DateTime NextNotifyStamp { get; set; }

        public static OffLineSystems Add(String name)
        {
            return new OffLineSystems() { Name = name, StartedStamp = DateTime.Now };
        }
    }
}
