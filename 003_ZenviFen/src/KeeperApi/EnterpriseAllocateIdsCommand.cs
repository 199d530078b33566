/*
 * Request and response contracts for the enterprise_allocate_ids command. The request serializes
 * the wanted count as number_requested, and the response carries number_allocated and base_id,
 * which AllocateEnterpriseIDs returns.
 */
using System.Runtime.Serialization;

namespace ZenviFen.KeeperApi
{
    [DataContract]
    public class EnterpriseAllocateIdsCommand : KeeperSecurity.Commands.AuthenticatedCommand
    {
        public EnterpriseAllocateIdsCommand() : base("enterprise_allocate_ids")
        { }

        [DataMember(Name = "number_requested")]
        public int NumberRequested { get; set; }
    }

    [DataContract]
    public class EnterpriseAllocateIdsResponse : KeeperSecurity.Commands.KeeperApiResponse
    {
        [DataMember(Name = "number_allocated")]
        public int NumberAllocated { get; set; }

        [DataMember(Name = "base_id")]
        public long BaseId { get; set; }
    }
}
