/*
 * Extends the process driver configuration with two text settings: a local IP address and a local
 * subnet mask.
 */
using Lorvinor.Elvis.CustomBehaviour;

namespace Lorvinor.Elvis.Artnet
{
    public class ArtnetDriverConfiguration : ProcessDriverConfiguration
    {
        public string LocalIpAddress { get; set; }

        public string LocalSubnetMask { get; set; }
    }
}
