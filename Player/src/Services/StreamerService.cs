/*
 * Sends request packets over the UDP service resolved from the service locator. RequestAudio also
 * publishes PendingRequest with 0 and returns true once Send returns, while DownloadAudio only
 * sends. EndStream does nothing.
 */
using Common.Services;
using Common.Models;
using Common.Interfaces;

using Prism.Events;
using Prism;
using System.Composition;

using CommonServiceLocator;
using Common;

namespace Player.Services
{
    [Export(typeof(IStreamerService))]
    [Shared]
    public class StreamerService: BaseService, IStreamerService
    {
        IUDPService udp;

        [ImportingConstructor]
        public StreamerService()
        {
            udp = ServiceLocator.Current.TryResolve<Common.Interfaces.IUDPService>();
        }

        public bool RequestAudio(RequestPacket packet)
        {
            udp.Send(packet);
            eventService.GetEvent<PendingRequest>().Publish(0);
            return true;
        }

        public void EndStream()
        {
           
        }

        public void DownloadAudio(RequestPacket p)
        {
            udp.Send(p);
        }
    }
}
