/*
 * Converts object graphs to and from byte arrays with BinaryFormatter. Serialize writes the graph
 * into a memory stream and copies the stream's bytes out. Deserialize reads one graph back through
 * AllowedTypesBinder, so every type in the data must come from this assembly or from the binder's
 * short list of framework types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Reflection;

namespace DordaNia
{    
    public class FormatterHelper
    {
        //将传入的任意类型的数据 序列化为一个字节数组
        public static byte[] Serialize(object obj)
        {
            //二进制序列化容器
            BinaryFormatter bf = new BinaryFormatter();

            // The 10 KB figure is only the starting capacity; the stream grows as needed, and
            // ms.Length, not the capacity, sizes the returned array.
            MemoryStream ms = new MemoryStream(1024 * 10);

            bf.Serialize(ms, obj);

            // Rewinds to the first byte, because Serialize leaves the position at the end of the
            // written data.
            ms.Seek(0, SeekOrigin.Begin);

            byte[] buffer = new byte[ms.Length];

            ms.Read(buffer, 0, buffer.Length);

            ms.Close();

            return buffer;
        }

        //将传入的二进制字节数组反序列化为一个object对象
        public static object Deserialize(byte[] buffer)
        {
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new AllowedTypesBinder();
            MemoryStream ms = new MemoryStream(buffer, 0, buffer.Length, false);
            object obj = bf.Deserialize(ms);
            ms.Close();
            return obj;
        }

        //只允许反序列化本程序的类型及少量基础类型
        private sealed class AllowedTypesBinder : SerializationBinder
        {
            private static readonly HashSet<string> AllowedFrameworkTypes = new HashSet<string>
            {
                "System.String", "System.Guid", "System.DateTime", "System.Boolean",
                "System.Int32", "System.Int64", "System.Byte[]", "System.UInt16[]",
                "System.Net.IPEndPoint", "System.Net.IPAddress", "System.Net.Sockets.AddressFamily"
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                Assembly own = typeof(FormatterHelper).Assembly;
                // Matching uses only the simple assembly name, so a different version or key of
                // this assembly is still accepted. A type name from this assembly that GetType
                // cannot find falls through to the throw instead of trying the framework list.
                if (new AssemblyName(assemblyName).Name == own.GetName().Name)
                {
                    Type ownType = own.GetType(typeName);
                    if (ownType != null)
                        return ownType;
                }
                else if (AllowedFrameworkTypes.Contains(typeName))
                {
                    // Only exact full names from the set get through here, so generic collections
                    // or arrays of other element types end in the exception below.
                    return Type.GetType(typeName + ", " + assemblyName);
                }
                throw new SerializationException("不允许反序列化的类型：" + typeName);
            }
        }
    }


}
