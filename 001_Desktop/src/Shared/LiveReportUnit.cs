using Shared;
using System.Drawing;

namespace Shared
{
    public class LiveReportUnit
    {
        /// <summary>
        /// The unit of a group whose live report was never placed.
        /// </summary>
        public static readonly LiveReportUnit None = new LiveReportUnit();

        /// <summary>
        /// Saved window geometry for the live report.
        /// </summary>
        public System.Drawing.Size WindowSize { get; set; }

        public System.Drawing.Point WindowPos { get; set; }
    }
  
}
