/*
 * Picks the operation that handles a given message type.
 */
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.Agent.Operations
{
    public interface IOperationFactory
    {
        IOperation GetOperation(MessageType messageType);
    }
}
