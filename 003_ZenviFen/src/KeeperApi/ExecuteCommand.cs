/*
 * Contracts for the execute command, which carries a batch of subcommands under requests and
 * returns one result per subcommand. Requests is typed by interface, so KnownType names
 * FindSubCommands. That lets the serializer learn every class in this assembly that implements
 * IExecuteSubCommand.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using KeeperSecurity.Commands;

namespace ZenviFen.KeeperApi
{
    [DataContract]
    [KnownType("FindSubCommands")]
    public class ExecuteCommand : AuthenticatedCommand
    {
        public ExecuteCommand() : base("execute")
        { }

        [DataMember(Name = "requests", EmitDefaultValue = false)]
        public ICollection<IExecuteSubCommand> Requests { get; set; }


        private static IEnumerable<System.Type> FindSubCommands()
        {
            var t = typeof(IExecuteSubCommand);
            return Assembly.GetExecutingAssembly().GetTypes().Where(x => x.IsClass).Where(x => t.IsAssignableFrom(x));
        }
    }

    [DataContract]
    public class ExecuteResponse : KeeperApiResponse
    {
        [DataMember(Name = "results")]
        public IList<KeeperApiResponse> Results { get; set; }
    }
}
