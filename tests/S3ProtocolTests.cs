/*
 * Drives S3_Protocol directly with byte buffers and no socket, checking its answers and state
 * changes; it also checks the hex output of BytesToPrintableString. Process encodes and decodes
 * with Encoding.Default, as the protocol itself does.
 */
using System.Text;
using FENVITEC.Common.Text;
using PRIDALIN.KeeperCare.Comms;
using Xunit;

namespace PRIDALIN.KeeperCare.Tests
{
    public class S3ProtocolTests
    {
        private static string Process(S3_Protocol s3, string rx)
        {
            return Encoding.Default.GetString(s3.ProcessMessage(Encoding.Default.GetBytes(rx)));
        }

        [Fact]
        public void UnknownCommandIsAnswered400AndStaysIdle()
        {
            S3_Protocol s3 = new S3_Protocol("127.0.0.1");
            Assert.Equal("400*PING\r\n", Process(s3, "PING*1\r\n"));
            Assert.Same(s3.Idle, s3.State);
        }

        [Fact]
        public void SeveralLinesInOneBufferAreHandledLineByLine()
        {
            S3_Protocol s3 = new S3_Protocol("127.0.0.1");
            // The empty line from the lone CR LF is skipped. DXS*1 after AUDIT goes to the
            // ReadAudit state and answers nothing, so only two answers come back.
            Assert.Equal("400*PING\r\n200*AUDIT\r\n", Process(s3, "PING\n\r\nAUDIT\r\nDXS*1\r\n"));
            Assert.Same(s3.ReadAudit, s3.State);
        }

        [Fact]
        public void AuditEndsWithDxeAnsweredWithItsLineCount()
        {
            S3_Protocol s3 = new S3_Protocol("127.0.0.1");
            Process(s3, "AUDIT\r\nDXS*1\r\n");
            // The State setter calls Enter, and AUDIT in Idle sets ReadAudit again. That clears
            // the DXS*1 line that was gathered before.
            s3.State = s3.Idle;     // the machine disconnected mid-audit
            Assert.Equal("200*AUDIT\r\n", Process(s3, "AUDIT\r\n"));
            Assert.Equal(0, s3.ProcessMessage(Encoding.Default.GetBytes("DXS*2\r\nID1*SN1\r\n")).Length);
            // The count 3 is DXS*2, ID1*SN1 and DXE*1*1; the earlier DXS*1 was cleared on
            // re-entry.
            Assert.Equal("200*3\r\n", Process(s3, "DXE*1*1\r\n"));
            Assert.Same(s3.Idle, s3.State);
        }

        [Fact]
        public void BytesToPrintableStringShowsOtherBytesInHex()
        {
            Assert.Equal("AUDIT<0D><0A><10>", Utils.BytesToPrintableString(Encoding.ASCII.GetBytes("AUDIT\r\n\x10")));
        }
    }
}
