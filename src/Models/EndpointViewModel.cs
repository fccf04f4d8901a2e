/*
 * Holds display data for one endpoint and derives a status label and color from the raw device
 * state string.
 */
using Microsoft.Maui.Graphics;

namespace Indigo.Models
{
    public class EndpointViewModel
    {
        public string ExtensionNumber { get; set; } = "";
        public string DeviceState { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Bio { get; set; } = "";
        public string Roles { get; set; } = "";
        public bool IsAdvisor { get; set; }
        public decimal AdvisorRatePerMinute { get; set; }
        public bool IsRequestable { get; set; }
        public bool IsSessionRestricted { get; set; }
        public string SessionEligibilityMessage { get; set; } = "";
        /// <summary>
        /// Exact, case-sensitive match: "Not in use" becomes "Online", while any other value,
        /// including "not in use" or an empty string, is shown unchanged.
        /// </summary>
        public string StatusText =>
                DeviceState == "Not in use" ? "Online" : DeviceState;

    /// <summary>
    /// Uses the same test as StatusText, so Lime always pairs with "Online".
    /// </summary>
    public Color StatusColor =>
                DeviceState == "Not in use"
                  ? Colors.Lime
                  : Colors.OrangeRed;
    }
}
