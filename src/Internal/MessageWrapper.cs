using torneTec.SystemDesk.Core;
using torneTec.SystemDesk.Components.OSBuilder.Messages;
using torneTec.CmnEcuConfigBaseServices.Collections;
using torneTec.CmnEcuConfigBaseServices.Messages;
using torneTec.SystemDesk.Components.OSBuilder.Exceptions;
using torneTec.SystemDesk.Components.OSBuilder.Internal;
using torneTec.SystemDesk.Components.OSBuilder.Internal.Plugin;
using torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4;
using torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2;
using torneTec.SystemDesk.Components.OSBuilder.Rte.AUTOSAR_3_1_2;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;
using torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent;
using torneTec.CmnEcuConfigBaseServices;

namespace torneTec.SystemDesk.Components.OSBuilder.Internal
{
    /// <summary>
    /// Helper class to indicate the context for raw messages.
    /// </summary>
    internal static class MessageWrapper
    {
        /// <summary>
        /// Defaults to false, so until Init is called messages are only submitted and never
        /// displayed in a dialog.
        /// </summary>
        private static bool _runsInteractive = false;

        /// <summary>
        /// While this is non-null, Submit attaches every message to it as a child instead of
        /// submitting each message on its own.
        /// </summary>
        private static torneTec.SystemDesk.Core.RawMessage _rootMessage;

        /// <summary>
        /// Initializes the static MessageWrapper.
        /// </summary>
        /// <param name="runsInteractive">Indicates if the generation process runs interactively.</param>
        /// <remarks>If the generation process runs interactively
        /// submitted messages are also displayed in a dialog.
        /// Otherwise they are only submitted.</remarks>
        public static void Init(bool runsInteractive)
        {
            _runsInteractive = runsInteractive;
        }

        /// <summary>
        /// Gets or sets the root message for message concatenation.
        /// </summary>
        /// <remarks>
        /// This property can be used to create messages that will be displayed in one dialog.
        /// All messages submitted while a root message is set are added to it as children.
        /// </remarks>
        public static torneTec.SystemDesk.Core.RawMessage MessageContext
        {
            get 
            { 
                return MessageWrapper._rootMessage; 
            }

            set 
            { 
                MessageWrapper._rootMessage = value; 
            }
        }

        /// <summary>
        /// Submits the message context and resets the context.
        /// </summary>
        /// <param name="silent">Silent submit, when command line mode - be careful</param>
        public static void Flush(bool silent)
        {
            // display context message
            if (MessageContext != null)
            {
                // A silent flush suppresses the dialog even in interactive mode. The context
                // message is still submitted, and the context is cleared in every case.
                if (_runsInteractive && !silent)
                {
                    MessageContext.Submit().Display();
                }
                else
                {
                    MessageContext.Submit();
                }
            }

            // reset context messages
            MessageContext = null;
        }

        /// <summary>
        /// Submits the specified raw message.
        /// </summary>
        /// <param name="message">The raw message.</param>
        public static void Submit(torneTec.SystemDesk.Core.RawMessage message)
        {
            // submit message directly, use context message if there is one
            if (MessageWrapper.MessageContext != null)
            {
                // Nothing is submitted here. The message stays with the context until Flush
                // submits the root.
                MessageContext.AddChild(message);
            }
            else
            {
                if (_runsInteractive)
                {
                    message.Submit().Display();
                }
                else
                {
                    message.Submit();
                }
            }
        }
    }
}
