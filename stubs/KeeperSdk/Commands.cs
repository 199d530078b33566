// Stand-in for the vendor SDK's JSON command bases (namespace KeeperSecurity.Commands).
// Commands and responses are DataContract classes, serialised as plain JSON.
using System.Runtime.Serialization;

namespace KeeperSecurity.Commands
{
    [DataContract]
    public class KeeperApiCommand
    {
        public KeeperApiCommand(string command)
        {
            Command = command;
        }

        [DataMember(Name = "command", Order = 0)]
        public string Command { get; set; }
    }

    [DataContract]
    public class AuthenticatedCommand : KeeperApiCommand
    {
        public AuthenticatedCommand(string command) : base(command)
        {
        }
    }

    [DataContract]
    public class KeeperApiResponse
    {
        [DataMember(Name = "result", EmitDefaultValue = false)]
        public string result;

        [DataMember(Name = "result_code", EmitDefaultValue = false)]
        public string resultCode;

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string message;

        public bool IsSuccess => result == "success";
    }
}
