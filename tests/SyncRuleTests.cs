/*
 * Tests how batched node deletes react to per-item failures and how directory users are matched to
 * accounts. A stub server records each batch of node ids it receives and answers success for each
 * id before 3, then a failure with a chosen result code for id 3, and nothing for ids after it.
 * With a skippable code the rest of the batch is expected to be sent again, and with seat or
 * object limit codes the batch ends. User matching calls a private method through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrivaLin;
using BrivaLin.Data;
using Google.Protobuf;
using KeeperSecurity.Authentication;
using KeeperSecurity.Commands;
using ZenviFen.KeeperApi;
using Xunit;

namespace Tests
{
    public class SyncRuleTests
    {
        /// Answers "execute" with a failure at the given request, as a server that stops at the first failure.
        private class FailingServer : IAuthentication
        {
            private readonly string _failCode;
            public readonly List<long[]> Batches = new List<long[]>();
            public FailingServer(string failCode) { _failCode = failCode; }

            public Task<TR> ExecuteAuthCommand<TC, TR>(TC command, bool throwOnError = true) where TC : AuthenticatedCommand where TR : KeeperApiResponse
            {
                // The casts assume an ExecuteCommand holding only NodeDeleteCommand requests;
                // anything else throws InvalidCastException.
                var ids = ((ExecuteCommand)(object)command).Requests.Cast<NodeDeleteCommand>().Select(x => x.NodeId).ToArray();
                Batches.Add(ids);
                // For ids 1 to 5 this yields success, success and then the failure below; for ids
                // 4 and 5 it yields two successes.
                var results = ids.TakeWhile(x => x != 3).Select(x => new KeeperApiResponse { result = "success" }).ToList();
                if (ids.Contains(3)) results.Add(new KeeperApiResponse { result = "fail", resultCode = _failCode });
                return Task.FromResult((TR)(object)new ExecuteResponse { result = "success", Results = results });
            }

            public string Username => null;
            public IAuthContext AuthContext => null;
            public IKeeperEndpoint Endpoint => null;
            /// <summary>
            /// The remaining members are not used by these tests and throw if called.
            /// </summary>
            public Task<TResp> ExecuteAuthRest<TReq, TResp>(string endpoint, TReq request, int apiVersion = 0) where TReq : IMessage where TResp : IMessage<TResp>, new() => throw new NotSupportedException();
            public Task<IEnumerable<string>> LoadUsersKeys(IEnumerable<string> usernames) => throw new NotSupportedException();
            public bool TryGetUserKeys(string username, out UserKeys keys) => throw new NotSupportedException();
            public Task<IEnumerable<string>> LoadTeamKeys(IEnumerable<string> teamUids) => throw new NotSupportedException();
            public bool TryGetTeamKeys(string teamUid, out UserKeys keys) => throw new NotSupportedException();
        }

        /// <summary>
        /// Ids start at 1, so id 3, the one the stub fails, is the third request.
        /// </summary>
        private static IEnumerable<IExecuteSubCommand> Deletes(int count) =>
            Enumerable.Range(1, count).Select(x => new NodeDeleteCommand { Command = "node_delete", NodeId = x });

        [Fact]
        public void FailedItemIsSkippedAndTheRestIsSentAgain()
        {
            var server = new FailingServer("node_not_empty");
            // The first batch of 1 to 5 gets three results; after skipping 3, ids 4 and 5 are sent
            // again and their two successes complete the five results in order.
            var rs = Deletes(5).ExecuteCommand(server).Result;
            Assert.Equal(new[] { "success", "success", "fail", "success", "success" }, rs.Results.Select(x => x.result));
            Assert.Equal(new[] { 4L, 5L }, server.Batches[1]);
        }

        [Fact]
        public void EachDirectoryUserIsMatchedToOneAccountOfItsOwn()
        {
            // The second account has the first one's address as an alias: the username wins, and each
            // account goes to one directory user.
            var alice = new KSUser { ADGUID = "a", Email = "alice@example.com" };
            var carol = new KSUser { ADGUID = "c", Email = "carol@example.com" };
            var keeper = new Dictionary<long, KeeperUser>
            {
                [1] = new KeeperUser { EnterpriseUserId = 1, Username = "alice@example.com" },
                [2] = new KeeperUser { EnterpriseUserId = 2, Username = "carol@example.com", Aliases = new HashSet<string> { "alice@example.com" } },
            };
            // MatchUsers is private, so it is reached by reflection; if it is renamed, GetMethod
            // returns null and Invoke throws NullReferenceException.
            typeof(ZenviFen.JalbeVex).GetMethod("MatchUsers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(new ZenviFen.JalbeVex(), new object[] { new Dictionary<string, KSUser> { ["a"] = alice, ["c"] = carol }, keeper });
            // Alice matches account 1 by username even though account 2 lists her address as an
            // alias, and Carol gets account 2.
            Assert.Equal(new[] { 1L, 2L }, new[] { alice.KSID, carol.KSID });
        }

        [Fact]
        public void BatchStopsWhenTheServerRunsOutOfSeatsOrObjects()
        {
            foreach (var code in new[] { "exceeded_license_seats", "too_many_objects_specified" })
            {
                var server = new FailingServer(code);
                var rs = Deletes(5).ExecuteCommand(server).Result;
                // Only the three results of the first batch come back and no second batch is sent,
                // so ids 4 and 5 are dropped.
                Assert.Equal(3, rs.Results.Count);
                Assert.Single(server.Batches);
            }
        }
    }
}
