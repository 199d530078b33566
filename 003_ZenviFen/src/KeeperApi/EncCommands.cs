/*
 * Sends enterprise commands. One helper reserves a block of enterprise ids. An extension method
 * sends a list of subcommands in execute batches of at most 90. The batch loop appends every
 * result to one shared list and resends subcommands the server did not process. It waits ten
 * seconds between batches and reports progress. It stops on a failed execute response, on two
 * specific failure codes, or after more than ten failed batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using KeeperSecurity.Authentication;
using KeeperSecurity.Commands;

namespace ZenviFen.KeeperApi
{
    public static class EncCommands
    {
        /// <summary>
        /// Returns the base id and the number of ids granted; a non-success response throws with
        /// the server's result code and message.
        /// </summary>
        public static async Task<Tuple<long, int>> AllocateEnterpriseIDs(IAuthentication auth)
        {
            var command = new EnterpriseAllocateIdsCommand
            {
                NumberRequested = 50,  // Request 50 IDs each execution
            };
            var allocation = await auth.ExecuteAuthCommand<EnterpriseAllocateIdsCommand, EnterpriseAllocateIdsResponse>(command);
            if (allocation.IsSuccess)
            {
                return Tuple.Create(allocation.BaseId, allocation.NumberAllocated);
            }

            throw new KeeperSecurity.Authentication.KeeperPostLoginErrors(allocation.resultCode, allocation.message);
        }

        /// <summary>
        /// A failed execute response is returned as is, dropping results gathered from earlier
        /// batches; otherwise results from every batch are appended to one list in command order.
        /// </summary>
        private static async Task<ExecuteResponse> ExecuteCommand(IExecuteSubCommand[] commands, Func<ExecuteCommand, Task<ExecuteResponse>> executeRunner, Action<int, int> progress)
        {
            var results = new List<KeeperApiResponse>();
            var rs = new ExecuteResponse
            {
                result = "success",
                Results = results,
            };
            var chunk = new List<IExecuteSubCommand>();
            var total = commands.Count();
            var index = 0;
            var numberOfFailures = 0;
            while (index < total)
            {
                // Tops the chunk up to 90 subcommands starting at the current index.
                while (chunk.Count < 90 && index < total)
                {
                    chunk.Add(commands[index++]);
                }

                if (chunk.Count > 0)
                {
                    var cmd = new ExecuteCommand
                    {
                        Requests = chunk,
                    };
                    var response = await executeRunner(cmd);

                    if (!response.IsSuccess)
                    {
                        return response;
                    }

                    // The server may answer fewer subcommands than were sent; each result removes
                    // the matching subcommand from the front of the chunk, so what remains is the
                    // unprocessed tail.
                    foreach (var r in response.Results)
                    {
                        chunk.RemoveAt(0);
                        results.Add(r);
                    }

                    var chunkFailed = false;
                    if (chunk.Count > 0)
                    {
                        if (results.Count > 0)
                        {
                            var lastRs = results.Last();
                            if (lastRs.result == "fail")
                            {
                                numberOfFailures += 1;
                                chunkFailed = true;
                                // Either of these codes, or an eleventh failure, ends the run with
                                // the results gathered so far.
                                if (lastRs.resultCode == "too_many_objects_specified" || lastRs.resultCode == "exceeded_license_seats" || numberOfFailures > 10)
                                {
                                    return rs;
                                }
                            }
                        }

                        // Rewinds index over the unprocessed tail so the next pass resends it.
                        // Example: sending commands 0 to 89 and getting 50 results leaves 40, so
                        // index goes from 90 back to 50.
                        index -= chunk.Count;
                        chunk.Clear();
                    }

                    // A failed tail is resent at once without waiting. With 200 commands and full
                    // answers, batches are 0–89, 90–179 and 180–199, progress is reported at 90
                    // and 180, and there is no wait after the last batch.
                    if (index < total && !chunkFailed)
                    {
                        progress?.Invoke(index, total);
                        await Task.Delay(TimeSpan.FromSeconds(10));
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// Copies the sequence to an array and sends each batch through ExecuteAuthCommand;
        /// progress receives the processed count and the total, and may be null.
        /// </summary>
        public static Task<ExecuteResponse> ExecuteCommand(this IEnumerable<IExecuteSubCommand> commands, IAuthentication auth, Action<int, int> progress = null)
        {
            return ExecuteCommand(
                commands.ToArray(),
                rq => auth.ExecuteAuthCommand<ExecuteCommand, ExecuteResponse>(rq, false),
                progress);
        }
    }
}
