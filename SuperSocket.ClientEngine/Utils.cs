using System.Data;
using System.IO;
using System.Linq;

namespace SuperSocket.ClientEngine
{
    public class Utils
    {
        /// <summary>
        /// Serialized using memory stream
        /// 使用内存流的序列化
        /// </summary>
        /// <param name="t">数据表</param>
        /// <returns>返回字节数组流</returns>
        public static byte[] SetBytesFormT(DataTable t)
        {
            // WriteXml with a schema throws on an unnamed table; the copy leaves the caller's
            // table unchanged.
            if (string.IsNullOrEmpty(t.TableName))
            {
                t = t.Copy();
                t.TableName = "Table";
            }
            MemoryStream stream = new MemoryStream();
            // The schema is included so the table's columns and types can be rebuilt when it is
            // read back.
            t.WriteXml(stream, XmlWriteMode.WriteSchema);
            byte[] bytes = stream.ToArray();
            stream.Close();
            stream.Dispose();
            return bytes;

        }

       
        /// <summary>
        /// Deserialized using memory stream
        /// 使用内存流的反序列化
        /// </summary>
        /// <param name="buffer">要反序列化得对象的字节数组</param>
        /// <returns>返回反序列化后的对象</returns>
        public static object GetObjFromBytes(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                ms.Position = 0;
                DataTable table = new DataTable();
                // ReadXml into a table with no columns needs that inline schema; bytes without it
                // throw.
                table.ReadXml(ms);
                return table;
            }

        }
    }
}
