/*
 * Fills a PCIE_SOCKET_INFO from one device's JSON, reading each control signal through
 * ReadGpioConfig with the socket's METHOD, then deriving the SIM active level from its default.
 */
using MxCellMgmtLib;
using MxDeviceMgmtLib;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MxCellMgmtLib {
	public partial class MxDeviceProfile {
		// ---------------------------------------------------------------
		private static void ReadPcieSocketInfo( dynamic json_device, ref PCIE_SOCKET_INFO socket_info ) {
			// Read first, because every ReadGpioConfig call below needs this method string.
			socket_info.method = ( string )json_device[ "METHOD" ];

			socket_info.power = MxDeviceProfile.ReadGpioConfig( json_device[ "POWER" ], socket_info.method );
			socket_info.reset = MxDeviceProfile.ReadGpioConfig( json_device[ "RESET" ], socket_info.method );
			socket_info.w_disable = MxDeviceProfile.ReadGpioConfig( json_device[ "W_DISABLE" ], socket_info.method );
			socket_info.wlmc = MxDeviceProfile.ReadGpioConfig( json_device[ "WLMC" ], socket_info.method );
			socket_info.alive = MxDeviceProfile.ReadGpioConfig( json_device[ "ALIVE" ], socket_info.method );
			socket_info.simCtrl = MxDeviceProfile.ReadGpioConfig( json_device[ "SIM" ], socket_info.method );

			int simDefaultLevel = ( int )json_device[ "SIM" ][ "DEFAULT" ];

			// XOR flips the low bit, so DEFAULT 0 gives active 1 and DEFAULT 1 gives active 0.
			socket_info.simCtrl.active = simDefaultLevel ^ 1;
		}
	}
}
