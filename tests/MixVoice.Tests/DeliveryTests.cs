using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MixVoice.Tests {
    public class DeliveryTests {
        [Fact]
        public void InsertRefusesBeforeTouchingTheClipboard() {
            // The initial inspection refused the field: protected, never pasted into.
            Assert.Equal(DeliveryResult.Protected, TextInserter.Insert("synthetic", new FocusTarget(), CancellationToken.None));
            // It passed, but the field cannot take the text now: focus changed, which TrayApp
            // answers with a copy offer.
            Assert.Equal(DeliveryResult.FocusChanged, TextInserter.Insert("synthetic", new FocusTarget { Safe = true }, CancellationToken.None));
            Assert.Equal(DeliveryResult.Cancelled, TextInserter.Insert("synthetic", new FocusTarget { Safe = true }, new CancellationToken(true)));
        }

        [Fact]
        public void CaptureWithoutComActivationFailsAsNoDevice() {
            // Only Mono lacks COM activation; on Windows a real microphone may answer.
            if (Type.GetType("Mono.Runtime") == null) return;
            var failed = new TaskCompletionSource<CaptureError>();
            using (var capture = new WasapiCapture(null)) {
                capture.Failed += error => failed.TrySetResult(error);
                capture.Start();
                Assert.True(failed.Task.Wait(5000));
                Assert.Equal(CaptureError.NoDevice, failed.Task.Result);
            }
        }
    }
}
