/*
 * Checks that the protobuf-net classes for Kotlin JVM metadata keep fields they have no member for
 * across a read and write, and that absent fields read as their declared defaults. Read
 * deserializes a message from a byte array and Write serializes one back to bytes, so tests
 * compare raw wire bytes directly.
 */
using System.IO;
using org.jetbrains.kotlin.metadata.jvm;
using ProtoBuf;
using Xunit;

namespace Tests
{
    public class KotlinMetadataTests
    {
        static T Read<T>(byte[] bytes)
        {
            // The stream starts at position 0, so the whole array is read.
            return Serializer.Deserialize<T>(new MemoryStream(bytes));
        }

        static byte[] Write<T>(T message)
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            // ToArray copies all bytes written, whatever the stream's current position.
            return stream.ToArray();
        }

        [Fact]
        public void RoundTripKeepsFieldsUnknownToTheClass()
        {
            // name = 5 (tag 2), then tag 50 (varint 300), which Function has no member for.
            byte[] bytes = { 0x10, 0x05, 0x90, 0x03, 0xAC, 0x02 };
            Function function = Read<Function>(bytes);
            Assert.Equal(5, function.Name);
            Assert.Equal(bytes, Write(function));
        }

        [Fact]
        public void AbsentFieldsReadAsTheDocumentedDefaults()
        {
            Function function = Read<Function>(new byte[] { 0x10, 0x01 });
            Assert.Equal(6, function.Flags);
            // In protobuf-net, a false ShouldSerialize method keeps Flags out of the output while
            // it holds its default.
            Assert.False(function.ShouldSerializeFlags());
            Assert.Equal(518, Read<Property>(new byte[] { 0x10, 0x01 }).Flags);
            Assert.Equal(-1, Read<TypeTable>(new byte[0]).FirstNullable);
            Assert.Equal(VersionRequirement.Level.Error, Read<VersionRequirement>(new byte[0]).level);
            // The required name is written even when it holds the default.
            Assert.Equal(new byte[] { 0x10, 0x00 }, Write(new Function()));
        }
    }
}
