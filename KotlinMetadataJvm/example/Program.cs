/*
 * Builds one Function message with a type parameter, a value parameter and a contract holding one
 * effect. It serializes the message with protobuf-net into a memory stream and prints the byte
 * count and the bytes in hex. It then deserializes a second Function from the same bytes and
 * prints its fields, so the two printouts show what survives the round trip.
 */
using System;
using System.IO;
using org.jetbrains.kotlin.metadata.jvm;
using ProtoBuf;

namespace KotlinMetadataJvm.Example
{
    /// <summary>
    /// Writes a Function message with protobuf-net, reads it back and prints its fields.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            var function = new Function { Name = 3, Flags = 14, ReturnTypeId = 1, Contract = new Contract() };
            function.TypeParameters.Add(new TypeParameter());
            function.ValueParameters.Add(new ValueParameter { Name = 4, TypeId = 2 });
            function.Contract.Effects.Add(new Effect { effect_type = Effect.EffectType.ReturnsNotNull });

            var stream = new MemoryStream();
            Serializer.Serialize(stream, function);
            Console.WriteLine("Wrote {0} bytes: {1}", stream.Length, BitConverter.ToString(stream.ToArray()));

            // Serialize leaves the position at the end of the written bytes, so without this
            // rewind Deserialize would find nothing to read.
            stream.Position = 0;
            Function read = Serializer.Deserialize<Function>(stream);
            Console.WriteLine("Name={0} Flags={1} OldFlags={2} ReturnTypeId={3}", read.Name, read.Flags, read.OldFlags, read.ReturnTypeId);
            Console.WriteLine("TypeParameters={0}", read.TypeParameters.Count);
            foreach (ValueParameter parameter in read.ValueParameters)
                Console.WriteLine("ValueParameter Name={0} TypeId={1} Flags={2}", parameter.Name, parameter.TypeId, parameter.Flags);
            foreach (Effect effect in read.Contract.Effects)
                Console.WriteLine("Contract Effect={0} Kind={1}", effect.effect_type, effect.Kind);
        }
    }
}
