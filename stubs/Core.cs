// Stand-in for the SystemDesk host (core services: messages, environment, exceptions); not the product.
using System.Runtime.Serialization;

namespace torneTec.SystemDesk.Core
{
    public enum Severity { Info, Warning, Error }

    public enum DialogFormat { ModuleOnly, BarOnly }

    /// <summary>A message before it is submitted to the message system.</summary>
    public class RawMessage
    {
        public RawMessage(Severity severity)
        {
            Severity = severity;
        }

        public Severity Severity { get; }
        public string ModuleName { get; set; }
        public int MainModuleNumber { get; set; }
        public int SubModuleNumber { get; set; }
        public int MessageCode { get; set; }
        public DialogFormat DialogFormat { get; set; }
        public List<string> Parameters { get; } = new List<string>();
        public List<RawMessage> Children { get; } = new List<RawMessage>();

        public void AddParameter(string value)
        {
            Parameters.Add(value);
        }

        public void AddParameter(string value, string linkInfo)
        {
            Parameters.Add(value);
        }

        public void AddChild(RawMessage child)
        {
            Children.Add(child);
        }

        public SubmittedMessage Submit()
        {
            return MessageForwarder.Forward(this);
        }
    }

    /// <summary>A message that the message system took.</summary>
    public class SubmittedMessage
    {
        private readonly RawMessage message;

        internal SubmittedMessage(RawMessage message)
        {
            this.message = message;
        }

        /// <summary>The host shows the message in a dialog; the stand-in says so on the console.</summary>
        public void Display()
        {
            Console.WriteLine("  (shown in a dialog: " + message.GetType().Name + ")");
        }

        public void SetAsRootContext()
        {
            MessageForwarder.RootContext = message;
        }
    }

    /// <summary>Collects and prints the submitted messages.</summary>
    public static class MessageForwarder
    {
        internal static RawMessage RootContext;

        /// <summary>The messages submitted outside a root context, in order.</summary>
        public static List<RawMessage> Messages { get; } = new List<RawMessage>();

        public static string EncodeParameterLinkInfo(string kind, object target)
        {
            return kind + ":" + target;
        }

        public static void RemoveContext()
        {
            RootContext = null;
        }

        internal static SubmittedMessage Forward(RawMessage message)
        {
            int depth = 0;
            if (RootContext != null && RootContext != message)
            {
                RootContext.AddChild(message);
                depth = 1;
            }
            else
            {
                Messages.Add(message);
            }

            Print(message, depth);
            return new SubmittedMessage(message);
        }

        private static void Print(RawMessage message, int depth)
        {
            string parameters = message.Parameters.Count == 0 ? "" : ": " + string.Join(", ", message.Parameters);
            Console.WriteLine(new string(' ', 2 * depth) + message.Severity + " " + message.GetType().Name + parameters);
            foreach (RawMessage child in message.Children)
            {
                Print(child, depth + 1);
            }
        }
    }

    public static class EnvironmentManager
    {
        /// <summary>The folder of the running program; the BSW definition files lie below it.</summary>
        public static string ApplicationRoot => AppContext.BaseDirectory;
    }
}

namespace torneTec.SystemDesk.Core.Exceptions
{
    [Serializable]
    public class BaseException : Exception
    {
        public BaseException()
        {
        }

        public BaseException(string message)
            : base(message)
        {
        }

        public BaseException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected BaseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
