/*
 * A contract for producing a RunModel asynchronously; the implementation must supply the input,
 * since the method takes no arguments.
 */
using System.Threading.Tasks;
using Obnodex.Core.LuminexCsv.Models;

namespace Obnodex.Core.DataService
{
    public interface IDataFileService
    {
        Task<RunModel> ProcessFileAsync();
    }
}
