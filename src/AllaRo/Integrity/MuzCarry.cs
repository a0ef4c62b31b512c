using System.Net;
using System.Net.Http;

namespace Integrity {
    internal static class MuzCarry {
        // The handler for the built-in endpoint, used while the feature gate is off.
        internal static HttpMessageHandler CreateHandler(string endpoint, DecompressionMethods decompression) {
            return new HttpClientHandler { AutomaticDecompression = decompression };
        }
    }
}
