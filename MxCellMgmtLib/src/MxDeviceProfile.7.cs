using ComPortAccessLibWrap;
using MxDeviceMgmtLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime;
using YamlDotNet.Core.Tokens;

namespace MxCellMgmtLib
{
    public partial class MxDeviceProfile
    {
    }
}
