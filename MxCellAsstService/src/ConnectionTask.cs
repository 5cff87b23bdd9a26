/*
 * Pairs a Task with a cell name string.
 */
using System.Threading.Tasks;

namespace MxCellAsstService
{
    public struct ConnectionTask
    {
        public Task task;
        public string cellName;
    }
}
