/*
 * Exercises the static, per-type GlobalDataBus with a private record payload. One listener removes
 * itself while it is being dispatched, and another is registered twice. The test checks who hears
 * each send and what Send returns.
 */
using System.Collections.Generic;
using Xunit;

namespace Obriren.Tests
{
    public class GlobalDataBusTests
    {
        private sealed record Ping(int Value);

        [Fact]
        public void Send_ReachesEachListenerOnce_AndAllowsUnsubscribingDuringDispatch()
        {
            var seen = new List<string>();
            // Declared as null first so that the lambda can refer to itself when it unsubscribes.
            GlobalDataBus<Ping>.OnDataReceiveHandler first = null;
            first = p => { seen.Add("first " + p.Value); GlobalDataBus<Ping>.OnDataReceive -= first; };
            GlobalDataBus<Ping>.OnDataReceiveHandler second = p => seen.Add("second " + p.Value);
            GlobalDataBus<Ping>.OnDataReceive += first;
            GlobalDataBus<Ping>.OnDataReceive += second;
            GlobalDataBus<Ping>.OnDataReceive += second;

            int left = GlobalDataBus<Ping>.Send(new Ping(1));
            GlobalDataBus<Ping>.Send(new Ping(2));
            // The bus's listeners are static state shared by all tests, so the test removes its
            // own listener before it ends.
            GlobalDataBus<Ping>.OnDataReceive -= second;

            Assert.Equal(1, left);
            Assert.Equal(new[] { "first 1", "second 1", "second 2" }, seen);
        }
    }
}
