/*
 * An exception that carries the process exit code, which Main catches and returns as ExitCode.
 * Constructors without a message use the code's name as the message. Serialization stores the code
 * as an int under "ExitCode" so the protected constructor can restore it.
 */
using System;
using System.Runtime.Serialization;

namespace NationalInstruments.RabbitMQConfig
{
    [Serializable]
    public class ExitCodeException : Exception
    {
        public ExitCodeException(ExitCode code)
            : base(code.ToString())
        {
            ExitCode = code;
        }

        public ExitCodeException(ExitCode code, string message)
            : base(message)
        {
            ExitCode = code;
        }

        public ExitCodeException(ExitCode code, Exception inner)
            : base(code.ToString(), inner)
        {
            ExitCode = code;
        }

        public ExitCodeException(ExitCode code, string message, Exception inner)
            : base(message, inner)
        {
            ExitCode = code;
        }

        protected ExitCodeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ExitCode = (ExitCode)info.GetInt32("ExitCode");
        }

        public ExitCode ExitCode { get; }

        /// <summary>
        /// This must write the same key that the serialization constructor reads.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("ExitCode", (int)ExitCode);
        }
    }
}
