/*
 * The tests drive DeviceReceiveFilter through Program.Receive. Two packages must come out the same
 * whether cut into five-byte reads, read whole, or split at every single position. Bad input must
 * give no requests and leave the filter in Error, and changed marks must apply to the next
 * package. The Receive helper turns cut positions into reads and joins the requests with "|".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProtoBaseExample;
using SuperSocket.ProtoBase;
using Xunit;

public class ReceiveFilterTests
{
    /// <summary>
    /// The first body ends with '&gt;' just before the end mark, so the data holds "&gt;&gt;&gt;".
    /// The expected text keeps that '&gt;' in the body, so the package must not end at the first
    /// "&gt;&gt;".
    /// </summary>
    private const string Expected = "TEMP 00000002 21.5C >> 20C>|FEED 00000003 ok";
    private static readonly byte[] Two = Program.Encode("TEMP", "00000002", "21.5C >> 20C>").Concat(Program.Encode("FEED", "00000003", "ok")).ToArray();

    /// <summary>
    /// Cuts must be ascending and lie within bytes; each cut ends one read. For example, a cut at 3
    /// on 10 bytes gives the reads [0,3) and [3,10).
    /// </summary>
    private static string Receive(DeviceReceiveFilter filter, byte[] bytes, params int[] cuts)
    {
        var reads = new List<ArraySegment<byte>>();
        var start = 0;
        foreach (var cut in cuts.Append(bytes.Length))
        {
            reads.Add(new ArraySegment<byte>(bytes, start, cut - start));
            start = cut;
        }
        return string.Join("|", Program.Receive(filter, reads).Select(r => $"{r.Key} {r.Header} {r.Body}"));
    }

    [Fact]
    public void RequestsAreCutOutOfReadsOfFiveBytes()
    {
        // Two is 33 + 22 = 55 bytes, so (55 - 1) / 5 = 10 cuts at 5 through 50. The -1 keeps a cut
        // off the very end, which would add an empty read.
        var cuts = Enumerable.Range(1, (Two.Length - 1) / 5).Select(i => i * 5).ToArray();
        Assert.Equal(Expected, Receive(new DeviceReceiveFilter(), Two, cuts));
    }

    [Fact]
    public void BothRequestsComeWholeInOneReadAndFromEveryCutIntoTwo()
    {
        Assert.Equal(Expected, Receive(new DeviceReceiveFilter(), Two));
        // The cuts split the begin mark, the length field, the ">>" in the body and the end mark.
        for (var cut = 1; cut < Two.Length; cut++)
            Assert.Equal(Expected, Receive(new DeviceReceiveFilter(), Two, cut));
    }

    [Fact]
    public void BadDataLeavesTheFilterInError()
    {
        var negative = Program.Encode("TEMP", "00000002", "x");
        // This overwrites the length field, bytes 2 to 5 after "<<", with -5. The three bad inputs
        // are: no begin mark, one stray byte before the marks, and a negative length.
        BitConverter.GetBytes(-5).CopyTo(negative, 2);
        foreach (var bad in new[] { Encoding.ASCII.GetBytes("hello"), new byte[] { 1 }.Concat(Two).ToArray(), negative })
        {
            var filter = new DeviceReceiveFilter();
            Assert.Equal("", Receive(filter, bad));
            Assert.Equal(FilterState.Error, filter.State);
        }
    }

    [Fact]
    public void ChangedMarksTakeEffectForTheNextPackage()
    {
        var filter = new DeviceReceiveFilter();
        Assert.Equal(Expected, Receive(filter, Two));
        filter.ChangeBeginMark(Encoding.ASCII.GetBytes("[["));
        filter.ChangeEndMark(Encoding.ASCII.GetBytes("]]"));
        // Encode writes "<<" and ">>", which are then overwritten with the new marks. The old end
        // mark stays inside the body, and the cuts at 1 and at length - 1 split both new marks.
        var next = Program.Encode("FEED", "00000003", "ok >>");
        Encoding.ASCII.GetBytes("[[").CopyTo(next, 0);
        Encoding.ASCII.GetBytes("]]").CopyTo(next, next.Length - 2);
        Assert.Equal("FEED 00000003 ok >>", Receive(filter, next, 1, next.Length - 1));
    }
}
