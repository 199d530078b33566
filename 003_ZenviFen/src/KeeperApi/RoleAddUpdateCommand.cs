/*
 * A role record sent as an execute subcommand, with its command name serialized as command and
 * omitted when null.
 */
using System.Runtime.Serialization;
using KeeperSecurity.Authentication;
using KeeperSecurity.Commands;

namespace ZenviFen.KeeperApi
{
    [DataContract]
    public class RoleAddUpdateCommand : KeeperRole, IExecuteSubCommand
    {
        [DataMember(Name = "command", EmitDefaultValue = false)]
        public string Command { get; set; }
    }
}
