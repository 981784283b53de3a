using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace codelanguage
{
    /// <summary>
    /// Chunked delivery and validation of the client .zip resource bundle.
    ///
    /// The bundle zip is split into ResourceBundleChunk frames bracketed by
    /// ResourceBundleStart / ResourceBundleEnd, and the receiver reassembles
    /// it at the stated byte offsets and verifies a SHA-256 over the whole
    /// bundle before handing it on.
    ///
    /// Wire format (single shared definition — sender and receiver both call
    /// into this class, so they can never drift apart):
    ///
    ///   ResourceBundleStart { totalBytes: int, sha256: string, world: string }
    ///   ResourceBundleChunk { offset: int, data: base64 string }
    ///   ResourceBundleEnd   { totalBytes: int, sha256: string }
    ///
    /// Limits: a bundle must fit within MaxBundleBytes, and chunks are at
    /// most DefaultChunkBytes of raw data.
    /// </summary>
    public static class ResourceBundleTransfer
    {
        /// <summary>Documented maximum bundle size accepted by the receiver (64 MiB).</summary>
        public const int MaxBundleBytes = 64 * 1024 * 1024;

        /// <summary>Default raw-bytes-per-chunk before base64 expansion.</summary>
        public const int DefaultChunkBytes = 45000;

        /// <summary>Compute the SHA-256 of bytes as a hex string.</summary>
        public static string ComputeSha256Hex(byte[] bytes)
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }

        /// <summary>
        /// Split a bundle into a Start → Chunk* → End message list.
        /// </summary>
        /// <param name="world">Optional default-world name carried in Start.</param>
        public static List<NetworkMessage> BuildMessages(byte[] bundle, string world = "", int chunkBytes = DefaultChunkBytes)
        {
            ArgumentNullException.ThrowIfNull(bundle);
            if (bundle.Length > MaxBundleBytes)
                throw new ArgumentOutOfRangeException(nameof(bundle), $"Bundle exceeds the {MaxBundleBytes} byte transfer limit.");
            if (chunkBytes <= 0 || chunkBytes > DefaultChunkBytes) throw new ArgumentOutOfRangeException(nameof(chunkBytes));

            string hash = ComputeSha256Hex(bundle);
            var messages = new List<NetworkMessage>();

            messages.Add(new NetworkMessage(MessageType.ResourceBundleStart)
            {
                Data =
                {
                    ["totalBytes"] = bundle.Length,
                    ["sha256"] = hash,
                    ["world"] = world ?? string.Empty
                }
            });

            for (int offset = 0; offset < bundle.Length; offset += chunkBytes)
            {
                int length = Math.Min(chunkBytes, bundle.Length - offset);
                byte[] slice = new byte[length];
                Buffer.BlockCopy(bundle, offset, slice, 0, length);
                messages.Add(new NetworkMessage(MessageType.ResourceBundleChunk)
                {
                    Data =
                    {
                        ["offset"] = offset,
                        ["data"] = Convert.ToBase64String(slice)
                    }
                });
            }

            messages.Add(new NetworkMessage(MessageType.ResourceBundleEnd)
            {
                Data =
                {
                    ["totalBytes"] = bundle.Length,
                    ["sha256"] = hash
                }
            });

            return messages;
        }

        /// <summary>
        /// Reassembles an incoming bundle transfer into a verified byte[].
        ///
        /// Accept one message at a time. Completing returns true with the
        /// verified bundle in <see cref="Bundle"/>. Any protocol violation
        /// (bad offset, size mismatch, length out of range, SHA-256 mismatch,
        /// or a chunk arriving with no transfer in progress) fails the transfer.
        /// </summary>
        public sealed class Receiver
        {
            private byte[]? _buffer;
            private int _received;
            private long _totalBytes = -1;
            private string _expectedSha256 = "";

            /// <summary>The verified bundle bytes once a transfer completes, else null.</summary>
            public byte[]? Bundle { get; private set; }

            /// <summary>True while a transfer is in progress (after Start, before End).</summary>
            public bool IsReceiving => _buffer != null;

            public void Reset()
            {
                _buffer = null;
                _received = 0;
                _totalBytes = -1;
                _expectedSha256 = "";
                Bundle = null;
            }

            /// <summary>Feed one transfer message; returns true when the bundle is fully received and verified.</summary>
            public bool Accept(NetworkMessage message)
            {
                if (message == null) return false;
                try
                {
                    switch (message.Type)
                    {
                        case MessageType.ResourceBundleStart:
                            return AcceptStart(message);
                        case MessageType.ResourceBundleChunk:
                            return AcceptChunk(message);
                        case MessageType.ResourceBundleEnd:
                            return AcceptEnd(message);
                        default:
                            return false;
                    }
                }
                catch
                {
                    Reset();
                    return false;
                }
            }

            private bool AcceptStart(NetworkMessage message)
            {
                Reset();
                long totalBytes = AsLong(message, "totalBytes", -1);
                string sha = AsString(message, "sha256");
                if (totalBytes < 0 || totalBytes > MaxBundleBytes || sha.Length == 0)
                {
                    Reset();
                    return false;
                }
                _totalBytes = totalBytes;
                _expectedSha256 = sha;
                _buffer = new byte[(int)totalBytes];
                _received = 0;
                return false;
            }

            private bool AcceptChunk(NetworkMessage message)
            {
                if (_buffer == null) { Reset(); return false; }

                long offset = AsLong(message, "offset", -1);
                if (offset != _received) { Reset(); return false; }

                byte[] chunk = ReadData(message);
                if (chunk.Length == 0) return false;
                if ((long)_received + chunk.Length > _buffer.Length) { Reset(); return false; }

                Buffer.BlockCopy(chunk, 0, _buffer, _received, chunk.Length);
                _received += chunk.Length;
                return false;
            }

            private bool AcceptEnd(NetworkMessage message)
            {
                if (_buffer == null || _received != _totalBytes) { Reset(); return false; }

                string sha = AsString(message, "sha256");
                string computed = ResourceBundleTransfer.ComputeSha256Hex(_buffer);
                if (!string.Equals(sha, _expectedSha256, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(computed, _expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    Reset();
                    return false;
                }

                Bundle = _buffer;
                _buffer = null;
                _received = 0;
                _totalBytes = -1;
                _expectedSha256 = "";
                return true;
            }

            private static long AsLong(NetworkMessage message, string key, long fallback)
            {
                if (!message.Data.TryGetValue(key, out var raw) || raw == null) return fallback;
                switch (raw)
                {
                    case int i: return i;
                    case long l: return l;
                    case double d: return (long)Math.Round(d);
                    case string s:
                        return long.TryParse(s, out var parsed) ? parsed : fallback;
                    default:
                        return fallback;
                }
            }

            private static string AsString(NetworkMessage message, string key)
            {
                if (!message.Data.TryGetValue(key, out var raw) || raw == null) return string.Empty;
                return raw is byte[] bytes ? System.Text.Encoding.UTF8.GetString(bytes) : raw.ToString() ?? string.Empty;
            }

            private static byte[] ReadData(NetworkMessage message)
            {
                if (!message.Data.TryGetValue("data", out var raw) || raw == null)
                    throw new ArgumentException("Resource chunk is missing its data payload.");
                if (raw is byte[] bytes) return bytes;
                string? s = raw as string ?? raw.ToString();
                return s == null || s.Length == 0 ? Array.Empty<byte>() : Convert.FromBase64String(s);
            }
        }
    }
}
