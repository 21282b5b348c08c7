// Stand-in for the nHapi package (NHapi.Base and NHapi.Model.V24), which no registry here serves:
// only the types and members that this project calls, written from those calls.
namespace NHapi.Base.Model
{
    /// <summary>
    /// An HL7 message.
    /// </summary>
    public interface IMessage
    {
    }
}

namespace NHapi.Base.Parser
{
    /// <summary>
    /// Reads and writes HL7 v2 messages in their pipe-delimited form.
    /// </summary>
    public class PipeParser
    {
    }
}

namespace NHapi.Model.V24.Message
{
    /// <summary>
    /// An HL7 v2.4 acknowledgement.
    /// </summary>
    public class ACK : NHapi.Base.Model.IMessage
    {
    }
}
