/*
 * Exposes a COM-visible object whose ProcessCommand passes each command string it receives on to
 * the handlers subscribed to OnProcessCommand.
 */
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace ZalbeLio.Components.MCWebBrowser
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
	public class ComCallerClass 
	{
        public delegate void ProcessCommandEvent(string aCommand);

        public event ProcessCommandEvent OnProcessCommand;
        public void ProcessCommand(string aCommand)
        {
            // With no subscribers the event is null, so the command is dropped without error.
            if (this.OnProcessCommand != null)
                this.OnProcessCommand(aCommand);
        }
    }
}
