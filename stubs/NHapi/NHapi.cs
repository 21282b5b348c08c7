// Stand-in for the nHapi package (NHapi.Base and NHapi.Model.V24), which no registry here serves:
// only the types and members that this project calls, written from those calls. A message is kept as
// its segment lines, with no field model.
using System;

namespace NHapi.Base.Model
{
    /// <summary>
    /// An HL7 message.
    /// </summary>
    public interface IMessage
    {
    }

    /// <summary>
    /// A message of any type other than ACK, kept as its segment lines.
    /// </summary>
    public class GenericMessage : IMessage
    {
        /// <summary>
        /// The segment lines, MSH first.
        /// </summary>
        public string[] Segments { get; set; }
    }
}

namespace NHapi.Base.Parser
{
    using NHapi.Base.Model;
    using NHapi.Model.V24.Message;

    /// <summary>
    /// Reads and writes HL7 v2 messages in their pipe-delimited form.
    /// </summary>
    public class PipeParser
    {
        /// <summary>
        /// Parses a message: an ACK when MSH-9 begins with ACK, else a GenericMessage.
        /// </summary>
        public IMessage Parse(string message)
        {
            var segments = message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var fields = segments[0].Split('|');
            var parsed = fields[8].StartsWith("ACK") ? new ACK() : new GenericMessage();
            parsed.Segments = segments;
            return parsed;
        }

        /// <summary>
        /// Encodes a message as its segments joined by carriage returns.
        /// </summary>
        public string Encode(IMessage message)
        {
            return string.Join("\r", ((GenericMessage)message).Segments);
        }
    }
}

namespace NHapi.Model.V24.Message
{
    /// <summary>
    /// An HL7 v2.4 acknowledgement.
    /// </summary>
    public class ACK : NHapi.Base.Model.GenericMessage
    {
    }
}
