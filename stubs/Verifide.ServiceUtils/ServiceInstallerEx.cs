// Stand-in for Verifide.ServiceUtils, which no registry serves. The real ServiceInstallerEx registers the
// service and hands its failure actions and start-on-install to the Windows service control manager; this
// machine has none (Mono's ServiceInstaller.Install throws NotImplementedException), so this one only
// writes them to the install log.
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;

namespace Verifide.ServiceUtils
{
    public enum RecoverAction { Restart }

    public class FailureAction
    {
        public RecoverAction Type { get; private set; }

        /// <summary>Milliseconds to wait before the action.</summary>
        public int Delay { get; private set; }

        public FailureAction(RecoverAction type, int delay)
        {
            Type = type;
            Delay = delay;
        }
    }

    public class ServiceInstallerEx : ServiceInstaller
    {
        public List<FailureAction> FailureActions { get; private set; }

        /// <summary>Seconds without failure after which the failure count goes back to zero.</summary>
        public int FailCountResetTime { get; set; }

        public bool StartOnInstall { get; set; }

        public ServiceInstallerEx()
        {
            FailureActions = new List<FailureAction>();
        }

        public override void Install(IDictionary stateSaver)
        {
            foreach (FailureAction action in FailureActions)
            {
                Context.LogMessage(string.Format("{0}: on failure {1} after {2} ms", ServiceName, action.Type, action.Delay));
            }
            Context.LogMessage(string.Format("{0}: failure count reset after {1} s", ServiceName, FailCountResetTime));
            if (StartOnInstall) { Context.LogMessage(string.Format("{0}: to start on install", ServiceName)); }
        }
    }
}
