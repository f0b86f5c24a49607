using System.Collections.Generic;
using TimeViewer.Models;

namespace TimeViewer
{
    /// <summary>
    /// One customer entry: a time zone and optional remote desktop logins, saved as one TimeSlot
    /// element.
    /// </summary>
    public class CustomerTimeZone
    {
        /// <summary>
        /// Customer Name
        /// </summary>
        public string Customer { get; set; }

        /// <summary>
        /// Time Zone Id
        /// </summary>
        public string ZoneId { get; set; }

        /// <summary>
        /// Time Zone Name
        /// </summary>
        public string ZoneName { get; set; }

        /// <summary>
        /// Mstsc Info
        /// </summary>
        public IList<MstscInfo> RDPInfos { get; set; }
    }
}
