/*
 * Declares one asynchronous, cancellable operation that sends a heartbeat value.
 */
using System.Threading;
using System.Threading.Tasks;
using Entegrasyon.Core.Infrastructure.AlteNex;

namespace Entegrasyon.Core.Infrastructure.Izleme;

public interface IHeartbeatSender
{
    Task SendAsync(Heartbeat hb, CancellationToken ct);
}
