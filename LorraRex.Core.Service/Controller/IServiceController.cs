/*
 * Contract for anything that can be started and stopped as a unit.
 */
namespace LorraRex.Core.Service.Controller
{
    public interface IServiceController
    {
        void Start();

        void Stop();
    }
}
