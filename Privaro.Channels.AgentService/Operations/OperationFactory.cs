/*
 * Maps a server message type to a new operation instance, giving message handling one place to
 * dispatch from. A fresh object is created on every call. Types without a case return null, which
 * callers must check before calling Execute.
 */
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.AgentService.Operations
{
    public class OperationFactory
    {
        #region Accessors

        private static OperationFactory _instance;

        /// <summary>
        /// Created on first access. The constructor is private, so this property is the only way to
        /// get an instance.
        /// </summary>
        public static OperationFactory Instance => _instance ?? (_instance = new OperationFactory());

        #endregion

        private OperationFactory()
        { }
        
        public IOperation Get(MessageType messageType)
        {
            IOperation operation = null;

            switch (messageType)
            {
                case MessageType.WALLPAPER:
                    operation = new ChangeWallPaper();
                    break;
                case MessageType.LOCKSCREEN:
                    operation = new ChangeLockScreen();
                    break;
                case MessageType.NOTIFICATION:
                    operation = new SendToastNotification();
                    break;
                case MessageType.CRITERIASCRIPT:
                    operation = new CriteriaScriptOperation();
                    break;
                case MessageType.CONNECTIONID:
                    operation = new ConnectionIdOperation();
                    break;
                case MessageType.ALERT:
                    operation = new DisplayAlert();
                    break;
                default:
                    break;
            }

            return operation;
        }
    }
}
