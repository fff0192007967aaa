using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

public class BridgeTests {
    [Fact]
    public async Task EachCallGetsItsOwnReplyAndTheSubscriptionIsUnpaid() {
        using (var bridge = new Bridge()) {
            // The stub answers every method except the subscription with an empty result.
            Assert.Empty(await bridge.Call("hello"));
            var subscription = await bridge.Call("account/subscription", new System.Collections.Generic.Dictionary<string, object> { { "cached", true } });
            Assert.Equal(false, subscription["active"]);
            Assert.Empty(await bridge.Call("drive"));
        }
    }

    [Fact]
    public async Task CallsFailWithIOExceptionOnceTheBackendHasStopped() {
        using (var bridge = new Bridge()) {
            await bridge.Call("hello");
            // The child field is private, so reflection reaches the backend process.
            var child = (Process)typeof(Bridge).GetField("child", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bridge);
            child.Kill();
            child.WaitForExit();
            // Once the backend is killed, the next call must fail with an IOException that
            // mentions closed.
            var error = await Assert.ThrowsAsync<IOException>(() => bridge.Call("hello"));
            Assert.Contains("closed", error.Message);
        }
    }

    [Fact]
    public async Task CallsFailWithIOExceptionAfterDispose() {
        var bridge = new Bridge();
        bridge.Dispose();
        // A disposed bridge must also reject calls with IOException.
        await Assert.ThrowsAsync<IOException>(() => bridge.Call("hello"));
    }
}
