/*
 * Contract for starting a response service and handing it ResponseTask items.
 */
using Common.Models;

namespace Common.Interfaces
{
    public interface IResponseService
    {
        void BeginService();

        void HandleTask(ResponseTask task);
    }
}
