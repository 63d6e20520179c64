/*
 * SignalR hub that receives a client-to-server stream of strings and writes each message to the
 * console with a local timestamp.
 */
using Microsoft.AspNetCore.SignalR;

namespace GoKart.Hubs
{
    public class StreamReceiverHub : Hub
    {
        public async Task UploadStream(IAsyncEnumerable<string> stream)
        {
            // The loop runs until the client completes the stream, so this invocation stays open
            // for the whole upload.
            await foreach (var message in stream)
            {
                Console.WriteLine($"{DateTime.Now}: {message}");
            }
        }
    }
}
