// Stand-in for the utility part of the echo sounder host's own library, which can't be had here:
// application folders, logging and the binary reader of sample buffers, with only the members
// the channel component calls.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lornevia.CommonAndInterfaces.Utility
{
    public static class ApplicationProperties
    {
        /// <summary>The running program's folder.</summary>
        public static string ApplicationRootPath { get { return AppContext.BaseDirectory; } }

        /// <summary>The application's data folder; the host sets it.</summary>
        public static string ApplicationDataFolder { get; set; } = "";
    }
}

namespace Lornevia.CommonAndInterfaces.Utility.Logging
{
    public static class MsgLog
    {
        public static void LogDebugMessage(string message) { Console.Error.WriteLine("DEBUG: " + message); }

        public static void LogErrorMessage(string message) { Console.Error.WriteLine("ERROR: " + message); }
    }
}

namespace Lornevia.CommonAndInterfaces.Utility.Encode
{
    /// <summary>Sizes an array field by the value of another field read before it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeAttribute : Attribute
    {
        public string SizeField { get; set; }
    }

    /// <summary>
    /// Fills an object's public fields in declaration order from little-endian bytes. Nested
    /// classes are read field by field, and arrays are sized by their [Serialize] SizeField.
    /// </summary>
    public class DynamicSerializer
    {
        private readonly BinaryReader m_reader;

        public DynamicSerializer(BinaryReader reader) { m_reader = reader; }

        public void ReadFromStream(object target)
        {
            foreach (FieldInfo field in target.GetType().GetFields().OrderBy(f => f.MetadataToken))
            {
                if (field.FieldType.IsArray)
                {
                    string sizeField = field.GetCustomAttribute<SerializeAttribute>().SizeField;
                    int size = Convert.ToInt32(target.GetType().GetField(sizeField).GetValue(target));
                    Array array = Array.CreateInstance(field.FieldType.GetElementType(), size);
                    for (int i = 0; i < size; i++)
                        array.SetValue(Read(field.FieldType.GetElementType()), i);
                    field.SetValue(target, array);
                }
                else
                    field.SetValue(target, Read(field.FieldType));
            }
        }

        private object Read(Type type)
        {
            if (type == typeof(ulong))
                return m_reader.ReadUInt64();
            if (type == typeof(int))
                return m_reader.ReadInt32();
            if (type == typeof(float))
                return m_reader.ReadSingle();
            object nested = Activator.CreateInstance(type);
            ReadFromStream(nested);
            return nested;
        }
    }
}
