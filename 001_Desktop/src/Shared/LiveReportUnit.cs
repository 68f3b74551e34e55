using Shared;
using System.Drawing;

namespace Shared
{
    public class LiveReportUnit
    {
        /// <summary>
        /// Saved window geometry for the live report.
        /// </summary>
        public System.Drawing.Size WindowSize { get; set; }

        public System.Drawing.Point WindowPos { get; set; }
    }
  
}
