using System;
using System.IO;
using System.Runtime.Serialization;

namespace WelsaLor
{
    public static class ObjectCopier
    {

        /// <summary>
        /// Perform a deep Copy of the object.
        /// </summary>
        /// <typeparam name="T">The type of object being copied.</typeparam>
        /// <param name="source">The object instance to copy.</param>
        /// <returns>The copied object.</returns>
        public static T Clone<T>(T source)
        {
            // Checks the static type T, not the runtime type of source, so a serializable base
            // type T can still fail on a derived instance.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            // Don't serialize a null object, simply return the default for that object
            if (ReferenceEquals(source, null))
            {
                return default(T);
            }

            // The true argument preserves object references, so shared and cyclic references are
            // reproduced in the copy rather than duplicated or looping. The object graph size is
            // limited only by int.MaxValue.
            var serializer = new DataContractSerializer(typeof(T), null, int.MaxValue, false, true, null);
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, source);
                stream.Seek(0, SeekOrigin.Begin);
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
