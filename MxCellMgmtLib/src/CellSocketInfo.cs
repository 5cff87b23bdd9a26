/*
 * Bundles a ModuleInfo with a SOCKET_INFO so code can pass both as one struct.
 */
namespace MxCellMgmtLib
{
    public struct CellSocketInfo
    {
        public  ModuleInfo  moduleInfo;
        public  SOCKET_INFO socketInfo;

        /// <summary>
        /// Assigns both arguments to the fields as given, without checking them.
        /// </summary>
        public CellSocketInfo (ModuleInfo _moduleInfo, SOCKET_INFO _socketInfo)
        {
            moduleInfo = _moduleInfo;
            socketInfo = _socketInfo;
        }

    };
}
