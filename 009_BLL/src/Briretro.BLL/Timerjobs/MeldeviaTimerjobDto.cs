/*
 * A copy of one runner's state and settings. Started and Ended hold DateTimeOffset.MinValue until
 * the first run, and GetInformation leaves InvokeJobLink null.
 */
using System;

namespace Briretro.BLL.Timerjobs
{
    public class MeldeviaTimerjobDto
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int IntervalInMinutes { get; set; }
        public int TimeoutAfterHours { get; set; }
        public DateTimeOffset Started { get; set; }
        public DateTimeOffset Ended { get; set; }
        public string Result { get; set; }
        public string InvokeJobLink { get; set; }
    }
}
