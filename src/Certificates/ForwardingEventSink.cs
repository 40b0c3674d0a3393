/*
 * Adapts ClientConnection callbacks to an EventTarget. Each Handle override passes its arguments
 * straight to the matching On method of the target given at construction, and the class keeps no
 * other state and filters nothing.
 */
namespace Certificates {
    internal class ForwardingEventSink : ClientConnection {
        private EventTarget _target;

        /// <summary>
        /// owner and context go to the ClientConnection base, and the target is stored as given and
        /// called for every event.
        /// </summary>
        public ForwardingEventSink(object owner, object context, EventTarget target) : base(owner, context) {
            _target = target;
        }

        public override void HandleEntry(int code, string text) {
            _target.OnEntry(code, text);
        }

        public override void HandleAttribute(string name, int kind, string value, string namespaceUri) {
            _target.OnAttribute(name, kind, value);
        }

        public override void HandleBinary(byte[] data, bool isLast) {
            _target.OnBinary(data, isLast);
        }

        public override void HandleText(int code, string text) {
            _target.OnText(code, text);
        }

        public override void HandleComment(int code, string text) {
            _target.OnComment(code, text);
        }

        public override void HandleEnd() {
            _target.OnEnd();
        }

        public override void HandleName(string name) {
            _target.OnName(name);
        }

        public override void HandleComplexData(byte[] data, string first, string second, string third, bool[] flags) {
            _target.OnComplexData(data, first, second, third, flags);
        }
    }
}
