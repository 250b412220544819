/*
 * Turns hull geometry into bytes and back with BinaryFormatter. Both directions build a new
 * formatter in CreateFormatter. Its streaming context carries RhinoCommon SerializationOptions
 * with user data turned on. Its binder maps RhinoCommon types to the loaded assembly and rejects
 * any type outside RhinoCommon, a short list of generic collections and plain values.
 * csSampleProjectLoader feeds it a dictionary of geometry to attributes.
 */
using System;
using System.IO;
using Rhino.FileIO;
using System.Runtime.Serialization;
using System.Linq;
using Rhino.Geometry;
using System.Runtime.Serialization.Formatters.Binary;
using BrareLin.Logic.Extensions;
using Rhino.DocObjects;

namespace BrareLin.Logic.Handlers
{
    /// <summary>
    /// Das ist der service für das serialisieren von die RhinoObject.
    /// </summary>
    class csSerializeHandler
    {
        private static BinaryFormatter CreateFormatter()
        {
            // The options travel inside the StreamingContext, so they reach the geometry while it
            // is being serialized.
            var options = new SerializationOptions
            {
                // Keep the user data carried by the geometry.
                WriteUserData = true
            };

            options.RhinoVersion = options.RhinoVersion >= 50 ? 70 : 7;

            return new BinaryFormatter
            {
                Context = new StreamingContext(StreamingContextStates.All, options),
                Binder = new csRhinoCommonBinder()
            };
        }

        // <summary>
        // Ensures that RhinoCommon types are deserialized from the loaded RhinoCommon assembly
        // whatever version wrote them, and that only RhinoCommon types, the generic collections
        // holding them and plain values are bound at all.
        // </summary>
        private sealed class csRhinoCommonBinder : SerializationBinder
        {
            /// <summary>
            /// The RhinoCommon loaded in this process is the reference both for binding types and
            /// for the permitted check.
            /// </summary>
            private static readonly System.Reflection.Assembly rhinoCommon = typeof(Rhino.Geometry.GeometryBase).Assembly;

            /// <summary>
            /// These are open generic definitions, named in full. A serialized Dictionary also
            /// names its equality comparer, so the comparers must be listed for a dictionary to be
            /// read back.
            /// </summary>
            private static readonly string[] GenericCollections =
            {
                "System.Collections.Generic.Dictionary`2",
                "System.Collections.Generic.KeyValuePair`2",
                "System.Collections.Generic.List`1",
                "System.Collections.Generic.ObjectEqualityComparer`1",
                "System.Collections.Generic.GenericEqualityComparer`1"
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                Type resolved = null;

                // Types written by any RhinoCommon version bind to the loaded RhinoCommon.
                if (!string.IsNullOrEmpty(assemblyName) &&
                    assemblyName.StartsWith("RhinoCommon", StringComparison.OrdinalIgnoreCase))
                {
                    // A stream that names any RhinoCommon assembly resolves the type in the loaded
                    // RhinoCommon, whatever version the stream names.
                    resolved = rhinoCommon.GetType(typeName, false);
                }
                // Any other type, or a RhinoCommon name the loaded assembly lacks, is resolved
                // from the exact assembly name written in the stream.
                if (resolved == null)
                    resolved = Type.GetType(typeName + ", " + assemblyName, false);

                // A type that cannot be resolved or is not permitted stops deserialization with an
                // exception instead of being bound.
                if (resolved == null || !IsPermitted(resolved))
                    throw new SerializationException("Unexpected type in hull data: " + typeName);
                return resolved;
            }

            private static bool IsPermitted(Type type)
            {
                // Arrays are judged by their element type, so Point3d[] passes and object[] does
                // not.
                if (type.IsArray) return IsPermitted(type.GetElementType());
                if (type.Assembly == rhinoCommon ||
                    string.Equals(type.Assembly.GetName().Name, "RhinoCommon", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (type.IsGenericType)
                {
                    var definition = type.GetGenericTypeDefinition().FullName;
                    // A generic passes only when its definition is listed and every type argument
                    // passes as well. For example, Dictionary<GeometryBase, ObjectAttributes> is
                    // admitted but List<object> is not.
                    return Array.IndexOf(GenericCollections, definition) >= 0
                        && type.GetGenericArguments().All(IsPermitted);
                }
                return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                    || type == typeof(DateTime) || type == typeof(Guid);
            }
        }

        public static object DeserializeFromBytes(byte[] bytes)
        {
            var formatter = CreateFormatter();
            using (var stream = new MemoryStream(bytes))
            {
                return formatter.Deserialize(stream);
            }
        }

        public static byte[] SerializeToBytes(object obj)
        {
            // A null object gives null rather than an empty stream.
            if (obj == null) return null;

            var formatter = CreateFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, obj);
                return stream.ToArray();
            }
        }
    }
}
