using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Google.Apis
{
    /// <summary>Serializes and deserializes objects to and from a data format.</summary>
    [ComVisible(true)]
    public interface ISerializer
    {
        /// <summary>Gets the name of the data format.</summary>
        string Format { get; }

        /// <summary>Serializes the object into the given stream.</summary>
        void Serialize(object obj, Stream target);

        /// <summary>Serializes the object into a string.</summary>
        string Serialize(object obj);

        /// <summary>Deserializes a string into an object of the given type.</summary>
        T Deserialize<T>(string input);

        /// <summary>Deserializes a string into an object of the given type.</summary>
        object Deserialize(string input, Type type);

        /// <summary>Deserializes a stream into an object of the given type.</summary>
        T Deserialize<T>(Stream input);
    }
}
