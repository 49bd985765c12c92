/*
 * Maps each incoming message type to one of the injected operation instances. The injected
 * operations are copied into a list once, and each lookup takes the first instance of the class
 * matching the type. Any type without a case is logged at debug level and yields no operation.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.Agent.Operations
{
    public class OperationFactory : IOperationFactory
    {
        private readonly ILogger<OperationFactory> logger;
        /// <summary>
        /// OfType also matches subclasses, so registration order decides which instance is returned
        /// when several are assignable.
        /// </summary>
        readonly List<IOperation> operations;

        public OperationFactory(ILogger<OperationFactory> logger, IEnumerable<IOperation> operations)
        {            
            this.logger = logger;
            // The injected sequence is enumerated only here, so every later lookup searches this
            // fixed list and gets the same instance for a given type.
            this.operations = operations.ToList();
        }

        /// <summary>
        /// Returns null for types that have no operation; despite the non-nullable return type,
        /// callers must check for it.
        /// </summary>
        public IOperation GetOperation(MessageType messageType)
        {
            IOperation? operation = null;
            switch (messageType)
            {
                case (MessageType.CRITERIASCRIPT):
                    // First throws if no operation of that type was registered, so each handled
                    // type must be in the injected collection.
                    operation = operations.OfType<CriteriaScriptOperation>().First();
                    break;
                case (MessageType.ALERT):
                    operation = operations.OfType<AlertOperation>().First();
                    break;
                case (MessageType.WALLPAPER):
                    operation = operations.OfType<WallpaperOperation>().First();
                    break;
                case (MessageType.LOCKSCREEN):
                    operation = operations.OfType<LockscreenOperation>().First();
                    break;
                case (MessageType.NOTIFICATION):
                    operation = operations.OfType<NotificationOperation>().First();
                    break;
                case (MessageType.CONNECTIONID):
                    operation = operations.OfType<ConnectionIdOperation>().First();
                    break;
                // Also reached by numeric values cast to the enum that match no named member.
                default:
                    logger.LogDebug("Received message type: {messageType}. Should not trigger an operation",messageType);
                    break;
            }
            return operation;
        }
    }
}
