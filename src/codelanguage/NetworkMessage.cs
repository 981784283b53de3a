/*
 * Converts NetworkMessage values to bytes and back in two forms. The JSON form is a type byte,
 * client id, message id, an int32 length with the UTF-8 JSON of Data, then a CRC-32. The tagged
 * binary form starts with 'C', 'P' and a version byte, then writes each Data entry with a type
 * tag. Both forms end in a CRC-32 over all preceding bytes, which each reader recomputes, throwing
 * on mismatch. NetworkTransportFraming puts a 4-byte little-endian length before a serialized
 * message and picks the decoder by the first two payload bytes. CraftProtocol checks required keys
 * after a binary frame is decoded, and MessageQueue is a locked FIFO for handing messages between
 * threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Security.Cryptography;

namespace codelanguage
{
    // ═══════════════════════════════════════════════════════════════
    // NETWORK MESSAGE - The core protocol packet
    // ═══════════════════════════════════════════════════════════════
    public class NetworkMessage
    {
        /// <summary>
        /// The two magic bytes open every binary frame, and ReadAsync tests exactly these two bytes
        /// to choose the binary decoder over the JSON one.
        /// </summary>
        public const byte CraftFrameMagic0 = (byte)'C';
        public const byte CraftFrameMagic1 = (byte)'P';
        public const byte CraftFrameVersion = 1;

        public int MessageId { get; set; }
        public MessageType Type { get; set; }
        public int ClientId { get; set; }
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();

        // Copies the message with its own data dictionary
        public NetworkMessage Clone()
        {
            // The dictionary copy constructor copies only references, so nested lists,
            // dictionaries or byte arrays stay shared between the clone and the original; a null
            // Data becomes an empty dictionary in the clone.
            return new NetworkMessage(Type, ClientId)
            {
                MessageId = MessageId,
                Data = new Dictionary<string, object>(Data ?? new Dictionary<string, object>())
            };
        }

        public NetworkMessage()
        {
        }

        public NetworkMessage(MessageType type, int clientId = 0)
        {
            Type = type;
            ClientId = clientId;
            Data = new Dictionary<string, object>();
        }

        /// <summary>
        /// BinaryWriter writes the ints little-endian, so the layout is 1 + 4 + 4 + 4 header bytes,
        /// the JSON bytes, then a 4-byte CRC. For example, an empty Data serializes to "{}" and
        /// gives 13 + 2 + 4 = 19 bytes.
        /// </summary>
        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // Write message type as byte
                bw.Write((byte)Type);
                bw.Write(ClientId);
                bw.Write(MessageId);

                // Serialize data to JSON
                var json = System.Text.Json.JsonSerializer.Serialize(Data);
                var jsonBytes = Encoding.UTF8.GetBytes(json);

                // Write length and data
                bw.Write(jsonBytes.Length);
                bw.Write(jsonBytes);

                // CRITICAL: Calculate CRC32 over ONLY the data we've written
                // Not the entire buffer allocation!
                int actualDataSize = (int)ms.Length;
                uint crc = CalculateCRC32(ms.GetBuffer(), actualDataSize);
                bw.Write(crc);

                // ToArray returns only the written bytes, including the CRC just appended.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads the layout Serialize writes and checks each field in order, so a bad type, a bad
        /// length, a short payload or a CRC mismatch throws before any JSON is parsed. JSON changes
        /// some types on the way back: a long in int range returns as int, and a byte[] that
        /// System.Text.Json wrote as a base64 string returns as a string.
        /// </summary>
        public static NetworkMessage Deserialize(byte[] data)
        {
            // 19 bytes is the size of the smallest message Serialize produces, one with an empty
            // Data that serializes to "{}".
            if (data == null || data.Length < 19)
            {
                throw new ArgumentException("Invalid message data (too short)");
            }

            using (var ms = new MemoryStream(data))
            using (var br = new BinaryReader(ms))
            {
                try
                {
                    byte type = br.ReadByte();
                    int clientId = br.ReadInt32();
                    int messageId = br.ReadInt32();

                    // Validate message type
                    if (!Enum.IsDefined(typeof(MessageType), type))
                    {
                        throw new ArgumentException($"Invalid message type: {type}");
                    }

                    int len = br.ReadInt32();
                    // The 65536-byte cap matches the payload part of NetworkConfig.MaxMessageSize.
                    if (len < 0 || len > 65536)
                    {
                        throw new ArgumentException($"Invalid payload length: {len}");
                    }

                    byte[] jsonData = br.ReadBytes(len);
                    if (jsonData.Length != len)
                    {
                        throw new ArgumentException("Incomplete message payload");
                    }

                    uint receivedCrc = br.ReadUInt32();

                    // Validate CRC32 over the data we read
                    int messageLengthWithoutCrc = 13 + len; // 1 + 4 + 4 + 4 + len
                    // Writes the same fields back in Serialize's order so the CRC covers the same
                    // bytes the sender hashed. The stream's capacity is the exact length, and that
                    // length is also passed to CalculateCRC32.
                    using (var crcMs = new MemoryStream(messageLengthWithoutCrc))
                    using (var crcBw = new BinaryWriter(crcMs))
                    {
                        crcBw.Write(type);
                        crcBw.Write(clientId);
                        crcBw.Write(messageId);
                        crcBw.Write(len);
                        crcBw.Write(jsonData);

                        uint calculatedCrc = CalculateCRC32(crcMs.GetBuffer(), messageLengthWithoutCrc);
                        if (receivedCrc != calculatedCrc)
                        {
                            throw new InvalidOperationException(
                                $"Message checksum mismatch (expected {receivedCrc}, got {calculatedCrc})");
                        }
                    }

                    var json = Encoding.UTF8.GetString(jsonData);
                    var rawData = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(json);
                    var message = new NetworkMessage
                    {
                        Type = (MessageType)type,
                        ClientId = clientId,
                        MessageId = messageId
                    };

                    // JSON "null" deserializes to a null dictionary, and in that case the message
                    // keeps its empty Data.
                    if (rawData != null)
                    {
                        foreach (var entry in rawData)
                        {
                            message.Data[entry.Key] = ConvertJsonElement(entry.Value);
                        }
                    }

                    return message;
                }
                catch (EndOfStreamException ex)
                {
                    throw new ArgumentException("Message data is truncated or corrupted", ex);
                }
            }
        }

        /// <summary>
        /// Each Data entry is written as a ushort key length, the UTF-8 key bytes, then a tagged
        /// value from WriteCraftValue. Unlike the JSON form, int, long, double, bool and byte[]
        /// values keep their types on the way back, except that a float returns as a double.
        /// </summary>
        public byte[] SerializeCraftFrame()
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);

            bw.Write(CraftFrameMagic0);
            bw.Write(CraftFrameMagic1);
            bw.Write(CraftFrameVersion);
            bw.Write((byte)Type);
            bw.Write(ClientId);
            bw.Write(MessageId);

            var fields = Data ?? new Dictionary<string, object>();
            bw.Write((ushort)Math.Min(fields.Count, ushort.MaxValue));
            foreach (var pair in fields)
            {
                byte[] keyBytes = Encoding.UTF8.GetBytes(pair.Key ?? "");
                bw.Write((ushort)Math.Min(keyBytes.Length, ushort.MaxValue));
                // A key longer than 65535 UTF-8 bytes is cut to its first 65535 bytes, matching
                // the clamped length written just before it.
                bw.Write(keyBytes, 0, Math.Min(keyBytes.Length, ushort.MaxValue));
                WriteCraftValue(bw, pair.Value);
            }

            // The CRC covers everything from the magic bytes through the last field. GetBuffer may
            // hold spare capacity past Length, so the length is passed explicitly.
            uint crc = CalculateCRC32(ms.GetBuffer(), (int)ms.Length);
            bw.Write(crc);
            return ms.ToArray();
        }

        /// <summary>
        /// Checks magic, version and type before reading any fields, then verifies the CRC over the
        /// original input bytes rather than a rebuilt copy. CraftProtocol.Require runs last, so a
        /// frame that passes the checksum can still throw if a required key is missing.
        /// </summary>
        public static NetworkMessage DeserializeCraftFrame(byte[] data)
        {
            if (data == null || data.Length < 16)
            {
                throw new ArgumentException("Craft++ frame is too short.");
            }

            using var ms = new MemoryStream(data);
            using var br = new BinaryReader(ms);
            if (br.ReadByte() != CraftFrameMagic0 || br.ReadByte() != CraftFrameMagic1)
            {
                throw new ArgumentException("Not a Craft++ frame.");
            }

            byte version = br.ReadByte();
            if (version != CraftFrameVersion)
            {
                throw new ArgumentException($"Unsupported Craft++ frame version {version}.");
            }

            byte type = br.ReadByte();
            if (!Enum.IsDefined(typeof(MessageType), type))
            {
                throw new ArgumentException($"Invalid message type: {type}");
            }

            int clientId = br.ReadInt32();
            int messageId = br.ReadInt32();
            // A duplicate key in the frame does not throw; the later entry overwrites the earlier
            // one in Data.
            int fieldCount = br.ReadUInt16();
            var message = new NetworkMessage((MessageType)type, clientId)
            {
                MessageId = messageId
            };
            for (int i = 0; i < fieldCount; i++)
            {
                int keyLength = br.ReadUInt16();
                string key = Encoding.UTF8.GetString(br.ReadBytes(keyLength));
                message.Data[key] = ReadCraftValue(br);
            }

            // The position after the last field is where the CRC starts, so the checksum covers
            // the bytes in data from index 0 up to this point.
            int crcLength = (int)ms.Position;
            uint receivedCrc = br.ReadUInt32();
            uint expectedCrc = CalculateCRC32(data, crcLength);
            if (receivedCrc != expectedCrc)
            {
                throw new InvalidOperationException("Craft++ frame checksum mismatch.");
            }

            CraftProtocol.Require(message);
            return message;
        }

        /// <summary>
        /// Tags used here: 0 null, 1 bool, 2 int, 3 long, 4 double, 5 string, 6 byte array.
        /// ReadCraftValue reads the same tags, and the two methods must change together.
        /// </summary>
        private static void WriteCraftValue(BinaryWriter bw, object value)
        {
            switch (value)
            {
                case null:
                    bw.Write((byte)0);
                    break;
                case bool boolean:
                    bw.Write((byte)1);
                    bw.Write(boolean);
                    break;
                case int integer:
                    bw.Write((byte)2);
                    bw.Write(integer);
                    break;
                case long longInteger:
                    bw.Write((byte)3);
                    bw.Write(longInteger);
                    break;
                // A float shares tag 4 with double and is widened first, so it comes back from
                // ReadCraftValue as a double.
                case float floatValue:
                    bw.Write((byte)4);
                    bw.Write((double)floatValue);
                    break;
                case double doubleValue:
                    bw.Write((byte)4);
                    bw.Write(doubleValue);
                    break;
                case byte[] bytes:
                    bw.Write((byte)6);
                    bw.Write(bytes.Length);
                    bw.Write(bytes);
                    break;
                // Any other type, such as a list, a nested dictionary or an enum, is stored as its
                // ToString text and comes back as a string. Text over 65535 bytes is cut to that
                // length.
                default:
                    byte[] text = Encoding.UTF8.GetBytes(value.ToString() ?? "");
                    bw.Write((byte)5);
                    bw.Write((ushort)Math.Min(text.Length, ushort.MaxValue));
                    bw.Write(text, 0, Math.Min(text.Length, ushort.MaxValue));
                    break;
            }
        }

        /// <summary>
        /// Each tag's payload length is implied by its type, except tags 5 and 6, which carry their
        /// own ushort and int32 byte counts. An unknown tag throws, so a frame with a newer value
        /// type is rejected.
        /// </summary>
        private static object ReadCraftValue(BinaryReader br)
        {
            byte tag = br.ReadByte();
            return tag switch
            {
                0 => null,
                1 => br.ReadBoolean(),
                2 => br.ReadInt32(),
                3 => br.ReadInt64(),
                4 => br.ReadDouble(),
                5 => Encoding.UTF8.GetString(br.ReadBytes(br.ReadUInt16())),
                6 => br.ReadBytes(br.ReadInt32()),
                _ => throw new ArgumentException($"Unknown Craft++ field tag {tag}.")
            };
        }

        // ConvertJsonElement handles JSON types properly - handles nested objects and arrays too!
        private static object ConvertJsonElement(System.Text.Json.JsonElement element)
        {
            // Recurses through objects and arrays, so a nested JSON object becomes a
            // Dictionary<string, object> and a nested array becomes a List<object> of converted
            // values.
            return element.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => element.GetString(),
                System.Text.Json.JsonValueKind.Number => ConvertJsonNumber(element),
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                System.Text.Json.JsonValueKind.Null => null,
                System.Text.Json.JsonValueKind.Object => ConvertJsonObject(element),
                System.Text.Json.JsonValueKind.Array => ConvertJsonArray(element),
                _ => element.GetRawText()
            };
        }

        private static Dictionary<string, object> ConvertJsonObject(System.Text.Json.JsonElement element)
        {
            var dict = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var prop in element.EnumerateObject())
            {
                dict[prop.Name] = ConvertJsonElement(prop.Value);
            }
            return dict;
        }

        private static List<object> ConvertJsonArray(System.Text.Json.JsonElement element)
        {
            var list = new List<object>();
            foreach (var item in element.EnumerateArray())
            {
                list.Add(ConvertJsonElement(item));
            }
            return list;
        }

        /// <summary>
        /// Picks the narrowest type: 5 becomes int 5, 3000000000 becomes a long, and 1.5 fails
        /// TryGetInt64 and becomes the double 1.5.
        /// </summary>
        private static object ConvertJsonNumber(System.Text.Json.JsonElement element)
        {
            // Try to determine if it's an int or long
            if (element.TryGetInt64(out long longVal))
            {
                if (longVal >= int.MinValue && longVal <= int.MaxValue)
                    return (int)longVal;
                return longVal;
            }

            // Fall back to double for decimals
            if (element.TryGetDouble(out double doubleVal))
            {
                return doubleVal;
            }

            return 0;
        }

        // CRC32 calculation - accepts optional length parameter to only calculate over actual data
        private static uint CalculateCRC32(byte[] data, int length = -1)
        {
            // A negative length, as with the default of -1, or one past the array's end means the
            // whole array is hashed.
            if (length < 0 || length > data.Length)
            {
                length = data.Length;
            }

            // This is the standard reflected CRC-32 with polynomial 0xEDB88320, initial value
            // 0xFFFFFFFF and a final XOR, computed bit by bit with no lookup table.
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0)
                        crc = (crc >> 1) ^ 0xEDB88320;
                    else
                        crc >>= 1;
                }
            }
            return crc ^ 0xFFFFFFFF;
        }

        public override string ToString()
        {
            return $"Message(Type={Type}, ClientId={ClientId}, DataCount={Data.Count})";
        }
    }

    public static class CraftProtocol
    {
        public static void Require(NetworkMessage message)
        {
            // Only binary frames are checked here. The check is for key presence only, so a key
            // mapped to null or to a value of the wrong type passes. Movement and Chat accept
            // either of two key names, while ObjectMove and the bundle start and chunk types need
            // both keys.
            string missing = message.Type switch
            {
                MessageType.Login when !Has(message, "username") => "username",
                MessageType.Movement when !Has(message, "dir") && !Has(message, "direction") => "dir",
                MessageType.Chat when !Has(message, "message") && !Has(message, "text") => "message",
                MessageType.ObjectMove when !Has(message, "x") || !Has(message, "y") => "x,y",
                MessageType.ProcCall when !Has(message, "procName") => "procName",
                MessageType.ResourceBundleStart when !Has(message, "totalBytes") ||
                    !Has(message, "sha256") => "totalBytes,sha256",
                MessageType.ResourceBundleChunk when !Has(message, "offset") ||
                    !Has(message, "data") => "offset,data",
                MessageType.ResourceBundleEnd when !Has(message, "sha256") => "sha256",
                _ => null
            };
            // Types with no rule, or whose rule is satisfied, yield null and pass.
            if (missing != null)
            {
                throw new ArgumentException($"Craft++ {message.Type} frame is missing {missing}.");
            }
        }

        private static bool Has(NetworkMessage message, string key)
        {
            return message.Data != null && message.Data.ContainsKey(key);
        }
    }

    // ═══════════════════════════════════════════════════════════════
    // MESSAGE QUEUE - Thread-safe message queue for sending/receiving
    // ═══════════════════════════════════════════════════════════════
    public class MessageQueue
    {
        /// <summary>
        /// Every access to the queue goes through _lock, so Enqueue and TryDequeue may be called
        /// from different threads and keep FIFO order.
        /// </summary>
        private Queue<NetworkMessage> _queue = new Queue<NetworkMessage>();
        private object _lock = new object();

        public void Enqueue(NetworkMessage msg)
        {
            lock (_lock)
            {
                _queue.Enqueue(msg);
            }
        }

        public bool TryDequeue(out NetworkMessage msg)
        {
            lock (_lock)
            {
                return _queue.TryDequeue(out msg);
            }
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _queue.Count;
                }
            }
        }

        /// <summary>
        /// Returns a copied array, so callers can enumerate it without holding the lock while other
        /// threads keep changing the queue.
        /// </summary>
        public IReadOnlyList<NetworkMessage> Snapshot()
        {
            lock (_lock)
            {
                return _queue.ToArray();
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _queue.Clear();
            }
        }
    }

    public static class NetworkConfig
    {
        /// <summary>Largest framed payload: a <see cref="NetworkMessage"/> header (13 bytes), the 64 KiB JSON
        /// payload <see cref="NetworkMessage.Deserialize"/> accepts and its CRC32. Resource bundle chunks fit inside.</summary>
        public const int MaxMessageSize = 13 + 64 * 1024 + 4;
    }

    public static class NetworkTransportFraming
    {
        /// <summary>
        /// Always uses the JSON form from Serialize, never the binary frame. The size check runs
        /// before the 4-byte prefix is added, so the limit is 13 + 65536 + 4 = 65553 payload bytes.
        /// </summary>
        public static byte[] Frame(NetworkMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);
            byte[] payload = message.Serialize();
            if (payload.Length > NetworkConfig.MaxMessageSize)
            {
                throw new InvalidOperationException($"Message payload exceeds NetworkConfig.MaxMessageSize ({NetworkConfig.MaxMessageSize}).");
            }

            var frame = new byte[sizeof(int) + payload.Length];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, sizeof(int)), payload.Length);
            payload.AsSpan().CopyTo(frame.AsSpan(sizeof(int)));
            return frame;
        }

        public static async Task WriteAsync(Stream stream, NetworkMessage message, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(stream);
            ReadOnlyMemory<byte> frame = Frame(message);
            await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        public static async Task<NetworkMessage> ReadAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(stream);
            // An empty header means the stream ended cleanly before a new message began, and null
            // signals that to the caller.
            byte[] header = await ReadExactlyAsync(stream, sizeof(int), cancellationToken).ConfigureAwait(false);
            if (header.Length == 0)
            {
                return null;
            }

            int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length < 0 || length > NetworkConfig.MaxMessageSize)
            {
                throw new ArgumentOutOfRangeException(nameof(length), $"Invalid framed message length: {length}.");
            }
            // A zero length prefix is also returned as null, the same as a clean end of stream.
            if (length == 0)
            {
                return null;
            }

            byte[] payload = await ReadExactlyAsync(stream, length, cancellationToken).ConfigureAwait(false);
            // Binary frames always start with 'C','P'. Any other payload is passed to the JSON
            // decoder, whose first byte is the message type.
            return payload.Length >= 2 && payload[0] == NetworkMessage.CraftFrameMagic0 && payload[1] == NetworkMessage.CraftFrameMagic1
                ? NetworkMessage.DeserializeCraftFrame(payload)
                : NetworkMessage.Deserialize(payload);
        }

        /// <summary>
        /// Loops because a single ReadAsync may return fewer bytes than requested. The return value
        /// separates a clean end, where nothing was read and an empty array is returned, from a
        /// message cut off partway, which throws.
        /// </summary>
        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken cancellationToken)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            if (count == 0)
            {
                return Array.Empty<byte>();
            }

            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(offset, count - offset), cancellationToken).ConfigureAwait(false);
                // A stream returns 0 only at end of stream, so a read of 0 after some bytes have
                // arrived means the message was cut short.
                if (read <= 0)
                {
                    if (offset == 0)
                    {
                        return Array.Empty<byte>();
                    }
                    throw new IOException("Unexpected end of stream while reading a framed network message.");
                }

                offset += read;
            }

            return buffer;
        }
    }
}
