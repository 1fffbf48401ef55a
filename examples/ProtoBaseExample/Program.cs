using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SuperSocket.ProtoBase;

namespace ProtoBaseExample
{
    public class DeviceRequest : IRequestInfo<string, string>, IPackageInfo
    {
        public string Key { get; set; }
        public string Header { get; set; }
        public string Body { get; set; }
    }

    /// <summary>
    /// A package: "&lt;&lt;", Int32 body length, 4-byte key, 8-byte header, UTF-8 body, "&gt;&gt;".
    /// </summary>
    public class DeviceRequestParser : IRequestInfoParser<DeviceRequest>
    {
        public DeviceRequest ParseRequestInfo(byte[] source, int offset, int length)
        {
            return new DeviceRequest
            {
                Key = Encoding.ASCII.GetString(source, offset + 6, 4),
                Header = Encoding.ASCII.GetString(source, offset + 10, 8),
                Body = Encoding.UTF8.GetString(source, offset + 18, length - 20)
            };
        }
    }

    public class DeviceReceiveFilter : BeginEndMarkFixedBodyReceiveFilter<DeviceRequest>
    {
        public static readonly byte[] BeginMark = Encoding.ASCII.GetBytes("<<");
        public static readonly byte[] EndMark = Encoding.ASCII.GetBytes(">>");
        private readonly DeviceRequestParser m_Parser = new DeviceRequestParser();

        public DeviceReceiveFilter() : base(BeginMark, EndMark, 4)
        {
        }

        public override DeviceRequest ResolvePackage(IBufferStream bufferStream)
        {
            var bytes = new byte[bufferStream.Length];
            bufferStream.Read(bytes, 0, bytes.Length);
            return m_Parser.ParseRequestInfo(bytes, 0, bytes.Length);
        }
    }

    public static class Program
    {
        /// <summary>
        /// The sender's part: frames one request.
        /// </summary>
        public static byte[] Encode(string key, string header, string body)
        {
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            return DeviceReceiveFilter.BeginMark.Concat(BitConverter.GetBytes(bodyBytes.Length)).Concat(Encoding.ASCII.GetBytes(key + header))
                .Concat(bodyBytes).Concat(DeviceReceiveFilter.EndMark).ToArray();
        }

        /// <summary>
        /// The receiver's part: hands each read to the filter, and stops when the filter is in error.
        /// </summary>
        public static List<DeviceRequest> Receive(DeviceReceiveFilter filter, IEnumerable<ArraySegment<byte>> reads)
        {
            var requests = new List<DeviceRequest>();
            var data = new BufferList();
            foreach (var read in reads)
            {
                var segment = read;
                while (true)
                {
                    data.Add(segment);
                    var request = filter.Filter(data, out var rest);
                    if (filter.State == FilterState.Error)
                        return requests;
                    if (request == null)
                        break;
                    requests.Add(request);
                    data = new BufferList();
                    if (rest == 0)
                        break;
                    segment = new ArraySegment<byte>(segment.Array, segment.Offset + segment.Count - rest, rest);
                }
            }
            return requests;
        }

        public static void Main()
        {
            var bytes = Encode("LOGN", "00000001", "pen 7 online").Concat(Encode("TEMP", "00000002", "21.5C >> 20C")).Concat(Encode("FEED", "00000003", "ok")).ToArray();
            var reads = Enumerable.Range(0, (bytes.Length + 4) / 5).Select(i => new ArraySegment<byte>(bytes, i * 5, Math.Min(5, bytes.Length - i * 5)));

            var filter = new DeviceReceiveFilter();
            foreach (var request in Receive(filter, reads))
                Console.WriteLine($"key={request.Key} header={request.Header} body={request.Body}");
            Console.WriteLine($"state: {filter.State}");

            var badFilter = new DeviceReceiveFilter();
            Receive(badFilter, new[] { new ArraySegment<byte>(Encoding.ASCII.GetBytes("hello<<")) });
            Console.WriteLine($"state on bad data: {badFilter.State}");
        }
    }
}
