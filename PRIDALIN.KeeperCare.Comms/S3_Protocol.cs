using System.Collections.Generic;
using System.Text;

using System.Reflection;
using log4net;

namespace PRIDALIN.KeeperCare.Comms
{
    /// <summary>
    /// The service's side of an S3 machine's line protocol. Lines end in LF, fields are separated by '*',
    /// and an answer starts with 200 (done) or 400 (not understood). What a line means depends on State.
    /// </summary>
    public class S3_Protocol
    {
        public readonly S3_State Idle;
        public readonly S3_State ReadAudit;

        private S3_State state;

        public S3_State State
        {
            get { return state; }
            set { state = value; state.Enter(); }
        }

        public string RemoteIP { get; private set; }

        public S3_Protocol(string remoteIP)
        {
            RemoteIP = remoteIP;
            Idle = new S3_IdleState(this);
            ReadAudit = new S3_ReadAuditState(this);
            State = Idle;
        }

        /// <summary>
        /// Hands each line of rx to the current state and returns the answers together.
        /// </summary>
        public byte[] ProcessMessage(byte[] rx)
        {
            StringBuilder tx = new StringBuilder();
            foreach (string line in Encoding.Default.GetString(rx).Split('\n'))
            {
                string msg = line.TrimEnd('\r');
                if (msg.Length > 0) { tx.Append(State.ProcessMessage(msg)); }
            }
            return Encoding.Default.GetBytes(tx.ToString());
        }
    }

    public abstract class S3_State
    {
        protected readonly S3_Protocol s3;

        protected S3_State(S3_Protocol s3) { this.s3 = s3; }

        public virtual void Enter() { }

        /// <summary>
        /// Handles one line and returns the answer text.
        /// </summary>
        public abstract string ProcessMessage(string line);
    }

    public class S3_IdleState : S3_State
    {
        public S3_IdleState(S3_Protocol s3) : base(s3) { }

        public override string ProcessMessage(string line)
        {
            string command = line.Split('*')[0];
            if (!"AUDIT".Equals(command)) { return string.Format("400*{0}\r\n", command); }

            s3.State = s3.ReadAudit;
            return "200*AUDIT\r\n";
        }
    }

    /// <summary>
    /// Collects the lines of a DEX audit up to its DXE line.
    /// </summary>
    public class S3_ReadAuditState : S3_State
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly List<string> audit = new List<string>();

        public S3_ReadAuditState(S3_Protocol s3) : base(s3) { }

        public override void Enter() { audit.Clear(); }

        public override string ProcessMessage(string line)
        {
            audit.Add(line);
            if (!"DXE".Equals(line.Split('*')[0])) { return string.Empty; }

            log.InfoFormat("[{0}] audit:\r\n{1}", s3.RemoteIP, string.Join("\r\n", audit));
            string answer = string.Format("200*{0}\r\n", audit.Count);
            s3.State = s3.Idle;
            return answer;
        }
    }
}
